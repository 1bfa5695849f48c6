// Remplaçant (stubs/) de la colonne de dates de la grille.
namespace Syncfusion.WinForms.DataGrid;

/// <summary>Colonne de dates, en date courte sans autre format.</summary>
public class GridDateTimeColumn : GridColumnBase
{
    public GridDateTimeColumn() => Format = "d";
}
