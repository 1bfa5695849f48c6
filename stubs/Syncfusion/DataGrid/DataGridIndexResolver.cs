// Remplaçant (stubs/) des conversions entre lignes de grille, enregistrements et colonnes.
namespace Syncfusion.WinForms.DataGrid;

/// <summary>
/// Conversions d'indices : une ligne de grille compte les lignes d'en-tête avant les
/// enregistrements ; les colonnes de grille sont celles de <see cref="SfDataGrid.Columns"/>.
/// </summary>
public static class DataGridIndexResolver
{
    /// <summary>Enregistrement de la ligne de grille, ou -1 pour une ligne d'en-tête.</summary>
    public static int ResolveToRecordIndex(TableControl table, int rowIndex)
        => rowIndex >= table.Grille.LignesEntete ? rowIndex - table.Grille.LignesEntete : -1;

    /// <summary>Ligne de grille de l'enregistrement.</summary>
    public static int ResolveToRowIndex(TableControl table, int recordIndex)
        => recordIndex + table.Grille.LignesEntete;

    /// <summary>Indice dans Columns de la colonne de grille (les deux se confondent ici).</summary>
    public static int ResolveToGridVisibleColumnIndex(TableControl table, int columnIndex) => columnIndex;

    /// <summary>Colonne de grille de l'indice dans Columns (les deux se confondent ici).</summary>
    public static int ResolveToScrollColumnIndex(TableControl table, int gridColumnIndex) => gridColumnIndex;
}
