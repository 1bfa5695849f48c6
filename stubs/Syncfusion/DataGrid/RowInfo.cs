// Remplaçant (stubs/) de la description d'une ligne de la grille dans ses événements.
using Syncfusion.WinForms.DataGrid.Enums;

namespace Syncfusion.WinForms.DataGrid;

/// <summary>Nature de la ligne et objet affiché (null pour l'en-tête).</summary>
public sealed class RowInfo(RowType rowType, object rowData)
{
    public RowType RowType { get; } = rowType;
    public object RowData { get; } = rowData;
}
