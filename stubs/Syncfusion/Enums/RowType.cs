// Remplaçant (stubs/) de la nature d'une ligne de la grille.
namespace Syncfusion.WinForms.DataGrid.Enums;

/// <summary>Ligne de données ou ligne d'en-tête.</summary>
public enum RowType
{
    DefaultRow,
    HeaderRow
}
