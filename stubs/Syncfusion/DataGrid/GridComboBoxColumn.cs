// Remplaçant (stubs/) de la colonne à liste de choix de la grille.
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using Syncfusion.WinForms.ListView.Enums;

namespace Syncfusion.WinForms.DataGrid;

/// <summary>
/// Colonne dont la valeur est choisie dans une liste : la case garde <see cref="ValueMember"/>
/// et affiche <see cref="DisplayMember"/>.
/// </summary>
public class GridComboBoxColumn : GridColumnBase
{
    public object DataSource { get; set; }
    public string DisplayMember { get; set; }
    public string ValueMember { get; set; }
    /// <summary>The shown list never takes free text, so both styles act as a list.</summary>
    public DropDownStyle DropDownStyle { get; set; }

    // Display style Nothing draws the chosen text like a plain cell until the cell is edited.
    internal override DataGridViewColumn Cree() => new DataGridViewComboBoxColumn
    {
        CellTemplate = new CaseChoix(),
        DataSource = DataSource, DisplayMember = DisplayMember, ValueMember = ValueMember,
        DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing
    };

    /// <summary>Libellé de la valeur, ou chaîne vide si la liste ne la contient pas.</summary>
    internal string Libelle(object valeur)
    {
        foreach (var (v, libelle) in Elements())
            if (Equals(v, valeur) || (v is IConvertible && valeur is IConvertible && v is not DBNull && valeur is not DBNull
                && Convert.ToString(v, CultureInfo.InvariantCulture) == Convert.ToString(valeur, CultureInfo.InvariantCulture)))
                return libelle;
        return "";
    }

    /// <summary>Valeur du libellé, convertie au type de la case ; DBNull si la liste ne l'a pas.</summary>
    internal object Valeur(string libelle, Type type)
    {
        foreach (var (v, l) in Elements())
            if (l == libelle)
                // Ids often come back as another integer type than the bound column's.
                return v is DBNull || type == typeof(object) ? v : Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
        return DBNull.Value;
    }

    private IEnumerable<(object Valeur, string Libelle)> Elements()
    {
        var proprietes = ListBindingHelper.GetListItemProperties(DataSource);
        var pv = string.IsNullOrEmpty(ValueMember) ? null : proprietes.Find(ValueMember, true);
        var pl = string.IsNullOrEmpty(DisplayMember) ? null : proprietes.Find(DisplayMember, true);
        if (ListBindingHelper.GetList(DataSource) is not IEnumerable liste) yield break;
        foreach (var e in liste)
            yield return (pv?.GetValue(e) ?? e, Convert.ToString(pl?.GetValue(e) ?? e));
    }
}
