// Remplaçant (stubs/) de la case courante de la grille et de sa saisie.
namespace Syncfusion.WinForms.DataGrid;

/// <summary>Case courante de la grille : sa colonne, sa ligne, et le pilotage de la saisie.</summary>
public sealed class CurrentCellInfo
{
    private readonly SfDataGrid _grille;

    internal CurrentCellInfo(SfDataGrid grille) => _grille = grille;

    private TableControl Table => _grille.TableControl;

    /// <summary>Colonne de la case courante, ou null s'il n'y en a pas.</summary>
    public GridColumnBase Column => Table.CurrentCell is { } c ? (GridColumnBase)Table.Columns[c.ColumnIndex].Tag : null;
    /// <summary>Ligne de grille (en-têtes compris) de la case courante, ou -1.</summary>
    public int RowIndex => Table.CurrentCell is { } c ? c.RowIndex + _grille.LignesEntete : -1;

    public bool BeginEdit() => Table.BeginEdit(true);

    /// <summary>Termine la saisie en cours, en l'enregistrant ou, si canCommit est faux, en l'abandonnant.</summary>
    public bool EndEdit(bool canCommit = true)
    {
        if (!canCommit) Table.CancelEdit();
        return Table.EndEdit();
    }

    /// <summary>
    /// The shown grid restores the old value on cancel and may stay in edit; EndEdit then leaves
    /// the cell with that old value.
    /// </summary>
    public void CancelEdit()
    {
        Table.CancelEdit();
        Table.EndEdit();
    }
}
