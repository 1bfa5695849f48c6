// Remplaçant (stubs/) du style d'une case, d'une ligne ou d'une colonne de la grille.
namespace Syncfusion.WinForms.DataGrid.Styles;

/// <summary>
/// Couleurs, police et alignement d'une case ; une couleur vide garde celle de la grille.
/// </summary>
public sealed class GridCellStyle
{
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public Color TextColor { get; set; }
    public Color BackColor { get; set; }
    public GridCellFont Font { get; } = new();

    /// <summary>
    /// A copy lets the row and cell events change a cell's style without touching the column's.
    /// </summary>
    internal GridCellStyle Copie()
    {
        var c = new GridCellStyle { HorizontalAlignment = HorizontalAlignment, TextColor = TextColor, BackColor = BackColor };
        c.Font.Bold = Font.Bold;
        c.Font.Italic = Font.Italic;
        return c;
    }
}
