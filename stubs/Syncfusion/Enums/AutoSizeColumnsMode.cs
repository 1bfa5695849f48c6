// Remplaçant (stubs/) du mode de largeur automatique d'une colonne de la grille.
namespace Syncfusion.WinForms.DataGrid.Enums;

/// <summary>Largeur fixe, ou colonne qui prend la place restante.</summary>
public enum AutoSizeColumnsMode
{
    None,
    Fill
}
