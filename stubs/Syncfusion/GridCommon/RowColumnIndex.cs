// Remplaçant (stubs/) de l'adresse d'une case de la grille (ligne, colonne).
namespace Syncfusion.WinForms.GridCommon.ScrollAxis;

/// <summary>
/// Adresse d'une case : ligne de grille (en-têtes compris) et colonne ; -1 hors des cases.
/// </summary>
public readonly struct RowColumnIndex(int rowIndex, int columnIndex)
{
    public int RowIndex { get; } = rowIndex;
    public int ColumnIndex { get; } = columnIndex;
}
