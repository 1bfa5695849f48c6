// Remplaçant (stubs/) des données d'un clic ou double-clic sur une case de la grille.
namespace Syncfusion.WinForms.DataGrid.Events;

/// <summary>Ligne et colonne de la case cliquée (ligne d'en-tête comprise).</summary>
public sealed class CellClickEventArgs(RowInfo dataRow, ColumnInfo dataColumn) : EventArgs
{
    public RowInfo DataRow { get; } = dataRow;
    public ColumnInfo DataColumn { get; } = dataColumn;
}
