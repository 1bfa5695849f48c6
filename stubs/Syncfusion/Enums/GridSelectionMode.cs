// Remplaçant (stubs/) du mode de sélection des lignes de la grille.
namespace Syncfusion.WinForms.DataGrid.Enums;

/// <summary>Une ligne à la fois, ou plusieurs avec Ctrl et Maj.</summary>
public enum GridSelectionMode
{
    Single,
    Extended
}
