// Remplaçant (stubs/) : case de texte de la grille qui relit les nombres saisis à la française.
using System.ComponentModel;
using System.Globalization;

namespace Syncfusion.WinForms.DataGrid;

/// <summary>
/// Case de texte dont la saisie d'un nombre accepte les séparateurs de milliers et les espaces
/// (« 1 234,50 ») et dont la saisie vide efface la valeur.
/// </summary>
internal sealed class CaseTexte : DataGridViewTextBoxCell
{
    // Overriding the cell's own reading works on every WinForms runtime, where a parsing event
    // is not raised by all of them.
    public override object ParseFormattedValue(object formattedValue, DataGridViewCellStyle cellStyle,
        TypeConverter formattedValueTypeConverter, TypeConverter valueTypeConverter)
    {
        var type = ((TableControl)DataGridView).TypeDonnee(OwningColumn);
        if (formattedValue is not string texte || type == typeof(string) || type == typeof(object))
            return base.ParseFormattedValue(formattedValue, cellStyle, formattedValueTypeConverter, valueTypeConverter);
        if (texte.Trim() == "") return DBNull.Value;
        if (type.IsPrimitive || type == typeof(decimal))
        {
            texte = texte.Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "");
            return Convert.ChangeType(decimal.Parse(texte, NumberStyles.Number, CultureInfo.CurrentCulture), type, CultureInfo.CurrentCulture);
        }
        return base.ParseFormattedValue(formattedValue, cellStyle, formattedValueTypeConverter, valueTypeConverter);
    }
}
