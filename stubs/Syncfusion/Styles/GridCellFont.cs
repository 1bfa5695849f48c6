// Remplaçant (stubs/) des options de police d'un style de case de la grille.
namespace Syncfusion.WinForms.DataGrid.Styles;

/// <summary>Gras et italique ajoutés à la police de la grille.</summary>
public sealed class GridCellFont
{
    public bool Bold { get; set; }
    public bool Italic { get; set; }
}
