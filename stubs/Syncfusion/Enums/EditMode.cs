// Remplaçant (stubs/) du déclenchement de la saisie dans une case de la grille.
namespace Syncfusion.WinForms.DataGrid.Enums;

/// <summary>
/// DoubleClick: typing, F2 or a click on the current cell starts the edit. SingleClick: the edit
/// starts as soon as a cell becomes current.
/// </summary>
public enum EditMode
{
    DoubleClick,
    SingleClick
}
