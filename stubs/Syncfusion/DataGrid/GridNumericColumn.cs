// Remplaçant (stubs/) de la colonne de nombres de la grille.
namespace Syncfusion.WinForms.DataGrid;

/// <summary>Colonne de nombres ; la saisie accepte les séparateurs de milliers.</summary>
public class GridNumericColumn : GridColumnBase;
