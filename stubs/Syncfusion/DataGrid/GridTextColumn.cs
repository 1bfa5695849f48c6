// Remplaçant (stubs/) de la colonne de texte de la grille.
namespace Syncfusion.WinForms.DataGrid;

/// <summary>Colonne affichant la valeur en texte.</summary>
public class GridTextColumn : GridColumnBase;
