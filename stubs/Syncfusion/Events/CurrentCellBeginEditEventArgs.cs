// Remplaçant (stubs/) des données du début de saisie dans une case de la grille.
using System.ComponentModel;

namespace Syncfusion.WinForms.DataGrid.Events;

/// <summary>Ligne de la case qui passe en saisie ; Cancel l'en empêche.</summary>
public sealed class CurrentCellBeginEditEventArgs(RowInfo dataRow) : CancelEventArgs
{
    public RowInfo DataRow { get; } = dataRow;
}
