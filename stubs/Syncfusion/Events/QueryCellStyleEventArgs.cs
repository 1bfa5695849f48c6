// Remplaçant (stubs/) des données de la demande de style d'une case de la grille.
using Syncfusion.WinForms.DataGrid.Styles;

namespace Syncfusion.WinForms.DataGrid.Events;

/// <summary>Case de données à dessiner ; le gestionnaire modifie <see cref="Style"/>.</summary>
public sealed class QueryCellStyleEventArgs(GridColumnBase column, RowInfo dataRow, GridCellStyle style) : EventArgs
{
    public GridColumnBase Column { get; } = column;
    public RowInfo DataRow { get; } = dataRow;
    public GridCellStyle Style { get; } = style;
}
