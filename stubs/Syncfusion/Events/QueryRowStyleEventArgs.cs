// Remplaçant (stubs/) des données de la demande de style d'une ligne de la grille.
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Styles;

namespace Syncfusion.WinForms.DataGrid.Events;

/// <summary>Ligne à dessiner ; le gestionnaire modifie <see cref="Style"/>, valable pour toutes ses cases.</summary>
public sealed class QueryRowStyleEventArgs(RowType rowType, object rowData, GridCellStyle style) : EventArgs
{
    public RowType RowType { get; } = rowType;
    public object RowData { get; } = rowData;
    public GridCellStyle Style { get; } = style;
}
