// Remplaçant (stubs/) de la colonne de cases à cocher de la grille.
namespace Syncfusion.WinForms.DataGrid;

/// <summary>Colonne de booléens affichés en cases à cocher.</summary>
public class GridCheckBoxColumn : GridColumnBase
{
    internal override DataGridViewColumn Cree() => new DataGridViewCheckBoxColumn();
}
