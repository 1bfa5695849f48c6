// Remplaçant (stubs/) de la liste des colonnes de la grille.
using System.Collections.ObjectModel;

namespace Syncfusion.WinForms.DataGrid;

/// <summary>Colonnes de la grille, dans l'ordre d'affichage.</summary>
public sealed class GridColumnCollection : Collection<GridColumnBase>
{
    private readonly SfDataGrid _grille;

    internal GridColumnCollection(SfDataGrid grille) => _grille = grille;

    /// <summary>Colonne liée à <paramref name="mappingName"/>, ou null.</summary>
    public GridColumnBase this[string mappingName] => this.FirstOrDefault(c => c.MappingName == mappingName);

    protected override void InsertItem(int index, GridColumnBase item) { base.InsertItem(index, item); _grille.Reconstruit(); }
    protected override void SetItem(int index, GridColumnBase item) { base.SetItem(index, item); _grille.Reconstruit(); }
    protected override void RemoveItem(int index) { base.RemoveItem(index); _grille.Reconstruit(); }
    protected override void ClearItems() { base.ClearItems(); _grille.Reconstruit(); }
}
