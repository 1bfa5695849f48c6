// Remplaçant (stubs/) des données d'une saisie validée dans une case de la grille.
namespace Syncfusion.WinForms.DataGrid.Events;

/// <summary>Colonne et donnée de la ligne dont une case vient d'être modifiée.</summary>
public sealed class CurrentCellValidatedEventArgs(GridColumnBase column, object rowData) : EventArgs
{
    public GridColumnBase Column { get; } = column;
    public object RowData { get; } = rowData;
}
