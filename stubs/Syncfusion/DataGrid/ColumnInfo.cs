// Remplaçant (stubs/) de la description d'une colonne de la grille dans ses événements.
namespace Syncfusion.WinForms.DataGrid;

/// <summary>Colonne de la case concernée.</summary>
public sealed class ColumnInfo(GridColumnBase gridColumn)
{
    public GridColumnBase GridColumn { get; } = gridColumn;
}
