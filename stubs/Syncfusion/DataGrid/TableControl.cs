// Remplaçant (stubs/) de la zone des cases de la grille : le DataGridView qui affiche les données.
using Syncfusion.WinForms.GridCommon.ScrollAxis;

namespace Syncfusion.WinForms.DataGrid;

/// <summary>
/// Zone des cases de la grille. Les lignes de grille comptent d'abord les lignes d'en-tête,
/// puis les enregistrements ; les colonnes suivent <see cref="SfDataGrid.Columns"/>.
/// </summary>
public sealed class TableControl : DataGridView
{
    internal TableControl(SfDataGrid grille)
    {
        Grille = grille;
        ScrollRows = new RowScroller(grille);
        Dock = DockStyle.Fill;
        AutoGenerateColumns = false;
        AllowUserToAddRows = false;
        AllowUserToDeleteRows = false;
        AllowUserToResizeRows = false;
        RowHeadersVisible = false;
        SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        MultiSelect = false;
        ReadOnly = true;
        ShowCellToolTips = false;
        BackgroundColor = SystemColors.Window;
        BorderStyle = BorderStyle.FixedSingle;
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
    }

    public RowScroller ScrollRows { get; }
    internal SfDataGrid Grille { get; }

    // Sorting follows the left button only; some runtimes sort on any button.
    protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) base.OnColumnHeaderMouseClick(e);
    }

    /// <summary>
    /// Type des données de la colonne (sans Nullable), lu dans la source : toutes les versions
    /// de la grille affichée ne le donnent pas aux cases.
    /// </summary>
    internal Type TypeDonnee(DataGridViewColumn colonne)
    {
        var p = ListBindingHelper.GetListItemProperties(DataSource).Find(colonne.DataPropertyName ?? "", true);
        var type = p?.PropertyType ?? typeof(object);
        return Nullable.GetUnderlyingType(type) ?? type;
    }

    /// <summary>
    /// Case sous <paramref name="point"/> (coordonnées de cette zone) ; -1, -1 hors des cases.
    /// The flag is accepted for the callers and changes nothing here.
    /// </summary>
    public RowColumnIndex PointToCellRowColumnIndex(Point point, bool allowOutside)
    {
        var h = HitTest(point.X, point.Y);
        int entete = Grille.LignesEntete;
        int ligne = h.Type switch
        {
            DataGridViewHitTestType.Cell => h.RowIndex + entete,
            // The header band is split evenly between the stacked rows and the column header row.
            DataGridViewHitTestType.ColumnHeader => Math.Min(entete - 1, Math.Max(0, point.Y * entete / Math.Max(1, ColumnHeadersHeight))),
            _ => -1
        };
        return ligne < 0 ? new RowColumnIndex(-1, -1) : new RowColumnIndex(ligne, h.ColumnIndex);
    }
}
