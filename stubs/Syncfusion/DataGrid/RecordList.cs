// Remplaçant (stubs/) de la liste des enregistrements affichés par la grille.
namespace Syncfusion.WinForms.DataGrid;

/// <summary>Enregistrements dans l'ordre affiché (tri et filtre compris).</summary>
public sealed class RecordList
{
    private readonly SfDataGrid _grille;

    internal RecordList(SfDataGrid grille) => _grille = grille;

    public int Count => _grille.TableControl.Rows.Count;
    public Record this[int index] => new(_grille.Donnee(index));
}
