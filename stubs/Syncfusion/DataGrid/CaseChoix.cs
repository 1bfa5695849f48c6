// Remplaçant (stubs/) : case à liste de choix de la grille, qui montre le libellé et garde la valeur.
using System.ComponentModel;

namespace Syncfusion.WinForms.DataGrid;

/// <summary>
/// Case d'une <see cref="GridComboBoxColumn"/> : la saisie d'un libellé enregistre la valeur
/// correspondante de la liste.
/// </summary>
internal sealed class CaseChoix : DataGridViewComboBoxCell
{
    private GridComboBoxColumn Colonne => (GridComboBoxColumn)OwningColumn.Tag;

    // The edited text is the chosen label; it is turned back into the list's value.
    public override object ParseFormattedValue(object formattedValue, DataGridViewCellStyle cellStyle,
        TypeConverter formattedValueTypeConverter, TypeConverter valueTypeConverter)
        => Colonne.Valeur(Convert.ToString(formattedValue), ((TableControl)DataGridView).TypeDonnee(OwningColumn));

    // The list is given again and the current label picked, since not every runtime finds a
    // label among bound items by itself.
    public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
    {
        base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
        if (DataGridView.EditingControl is not ComboBox liste) return;
        var c = Colonne;
        liste.DropDownStyle = ComboBoxStyle.DropDownList;
        liste.DataSource = c.DataSource;
        liste.DisplayMember = c.DisplayMember;
        liste.ValueMember = c.ValueMember;
        liste.SelectedIndex = liste.FindStringExact(Convert.ToString(initialFormattedValue));
    }
}
