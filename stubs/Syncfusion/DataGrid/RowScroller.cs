// Remplaçant (stubs/) du défilement vertical de la grille.
namespace Syncfusion.WinForms.DataGrid;

/// <summary>Fait défiler la grille jusqu'à une ligne.</summary>
public sealed class RowScroller
{
    private readonly SfDataGrid _grille;

    internal RowScroller(SfDataGrid grille) => _grille = grille;

    /// <summary>Amène à l'écran la ligne de grille <paramref name="rowIndex"/> (en-têtes compris).</summary>
    public void ScrollInView(int rowIndex)
    {
        var table = _grille.TableControl;
        int ligne = rowIndex - _grille.LignesEntete;
        if (ligne >= 0 && ligne < table.Rows.Count && !table.Rows[ligne].Displayed)
            table.FirstDisplayedScrollingRowIndex = ligne;
    }
}
