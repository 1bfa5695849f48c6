// Remplaçant (stubs/) d'une ligne de titres communs au-dessus des en-têtes de colonnes.
namespace Syncfusion.WinForms.DataGrid;

/// <summary>Ligne d'en-tête supplémentaire, faite de titres couvrant plusieurs colonnes.</summary>
public sealed class StackedHeaderRow
{
    public List<StackedColumn> StackedColumns { get; } = new();
}
