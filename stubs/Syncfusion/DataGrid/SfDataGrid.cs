// Remplaçant (stubs/) de la grille de données : un DataGridView piloté par colonnes, styles et événements.
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using Syncfusion.Windows.Forms;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using Syncfusion.WinForms.DataGrid.Styles;
using Syncfusion.WinForms.GridCommon.ScrollAxis;

namespace Syncfusion.WinForms.DataGrid;

/// <summary>
/// Grille affichant une table (DataTable, DataView) ou une liste d'objets, colonne par colonne,
/// avec tri, sélection, saisie et styles demandés ligne par ligne et case par case.
/// </summary>
public class SfDataGrid : Control, ISupportInitialize
{
    private readonly HashSet<GridColumnBase> _generees = new();
    private readonly Dictionary<(Font, FontStyle), Font> _polices = new();
    private readonly ContextMenuStrip _menuTri = new();
    private int _init;
    private object _ligneEditee;
    private PropertyDescriptor _proprieteEditee;
    private object _valeurAvant;

    public SfDataGrid()
    {
        SetStyle(ControlStyles.Selectable, false);
        Columns = new GridColumnCollection(this);
        TableControl = new TableControl(this);
        CurrentCell = new CurrentCellInfo(this);
        View = new RecordView(this);
        StackedHeaderRows.CollectionChanged += (s, e) => AppliqueEntetes();
        Controls.Add(TableControl);

        var t = TableControl;
        // Left button only: a right click opens a menu and must not, say, tick a box.
        t.CellMouseClick += (s, e) => { if (e.ColumnIndex >= 0 && e.Button == MouseButtons.Left) CellClick?.Invoke(this, new CellClickEventArgs(Ligne(e.RowIndex), new ColumnInfo(Colonne(e.ColumnIndex)))); };
        t.CellMouseDoubleClick += (s, e) => { if (e.ColumnIndex >= 0 && e.Button == MouseButtons.Left) CellDoubleClick?.Invoke(this, new CellClickEventArgs(Ligne(e.RowIndex), new ColumnInfo(Colonne(e.ColumnIndex)))); };
        t.CellFormatting += Formate;
        t.CellPainting += PeintEntete;
        t.CellPainting += PeintChoix;
        t.CellBeginEdit += (s, e) =>
        {
            var a = new CurrentCellBeginEditEventArgs(Ligne(e.RowIndex));
            CurrentCellBeginEdit?.Invoke(this, a);
            e.Cancel = a.Cancel;
            if (a.Cancel) return;
            // The record itself is kept: a sorted view may move it to another row once stored.
            _ligneEditee = Donnee(e.RowIndex);
            _proprieteEditee = ListBindingHelper.GetListItemProperties(t.DataSource).Find(t.Columns[e.ColumnIndex].DataPropertyName ?? "", true);
            _valeurAvant = _proprieteEditee?.GetValue(_ligneEditee);
        };
        // Reported once the value is in the data, and only when the edit changed it. Not every
        // runtime has stored it yet when it raises its own validated event.
        t.CellEndEdit += (s, e) =>
        {
            var ligne = _ligneEditee;
            _ligneEditee = null;
            if (ligne != null && e.ColumnIndex >= 0 && !Equals(_proprieteEditee?.GetValue(ligne), _valeurAvant))
                CurrentCellValidated?.Invoke(this, new CurrentCellValidatedEventArgs(Colonne(e.ColumnIndex), ligne));
        };
        // A value missing from a choice list, or a typing the column cannot read, leaves the cell
        // as it was instead of raising an error window.
        t.DataError += (s, e) => e.ThrowException = false;
        t.SelectionChanged += (s, e) => SelectionChanged?.Invoke(this, EventArgs.Empty);
        t.MouseDown += (s, e) => { if (e.Button == MouseButtons.Right) ChoisitMenu(e.Location); };
    }

    public GridColumnCollection Columns { get; }
    public ObservableCollection<StackedHeaderRow> StackedHeaderRows { get; } = new();
    public TableControl TableControl { get; }
    public CurrentCellInfo CurrentCell { get; }
    public RecordView View { get; }

    /// <summary>Crée une colonne par propriété des données absente de Columns, à chaque nouvelle source.</summary>
    public bool AutoGenerateColumns { get; set; } = true;
    /// <summary>Tri par clic sur l'en-tête et par son menu contextuel.</summary>
    public bool AllowSorting { get; set { field = value; foreach (var c in Columns) c.Applique(); } } = true;
    /// <summary>Kept for the callers: this grid offers no filter.</summary>
    public bool AllowFiltering { get; set; }
    public bool AllowEditing
    {
        get => !TableControl.ReadOnly;
        set { TableControl.ReadOnly = !value; foreach (var c in Columns) c.Applique(); }
    }
    public EditMode EditMode
    {
        get => TableControl.EditMode == DataGridViewEditMode.EditOnEnter ? EditMode.SingleClick : EditMode.DoubleClick;
        set => TableControl.EditMode = value == EditMode.SingleClick ? DataGridViewEditMode.EditOnEnter : DataGridViewEditMode.EditOnKeystrokeOrF2;
    }
    public GridSelectionMode SelectionMode
    {
        get => TableControl.MultiSelect ? GridSelectionMode.Extended : GridSelectionMode.Single;
        set => TableControl.MultiSelect = value == GridSelectionMode.Extended;
    }
    /// <summary>Nombre de colonnes de gauche qui restent en place au défilement horizontal.</summary>
    public int FrozenColumnCount { get; set { field = value; Reconstruit(); } }
    /// <summary>Hauteur d'une ligne d'en-tête ; 0 : d'après la police.</summary>
    public int HeaderRowHeight { get; set { field = value; AppliqueEntetes(); } }
    /// <summary>Menu du clic droit sur un enregistrement (sinon ContextMenuStrip).</summary>
    public ContextMenuStrip RecordContextMenu { get; set; }

    public object DataSource
    {
        get;
        set
        {
            field = value;
            (TableControl.DataSource as ListeGrille)?.Detache();
            if (AutoGenerateColumns)
            {
                TableControl.DataSource = null;
                GenereColonnes(value);
            }
            TableControl.DataSource = ListBindingHelper.GetList(value) is IBindingList liste ? new ListeGrille(liste) : value;
        }
    }

    /// <summary>Objet de la ligne sélectionnée (DataRowView pour une table), ou null.</summary>
    public object SelectedItem
    {
        get
        {
            var t = TableControl;
            if (t.CurrentRow is { Selected: true } courante) return courante.DataBoundItem;
            return t.SelectedRows.Count > 0 ? t.SelectedRows[0].DataBoundItem : null;
        }
        set => Selectionne(IndexDe(value));
    }

    /// <summary>Objets des lignes sélectionnées, dans l'ordre affiché.</summary>
    public List<object> SelectedItems
        => TableControl.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).Select(r => r.DataBoundItem).ToList();

    /// <summary>Enregistrement sélectionné, ou -1.</summary>
    public int SelectedIndex
    {
        get => SelectedItem == null ? -1 : IndexDe(SelectedItem);
        set => Selectionne(value);
    }

    public event EventHandler<CellClickEventArgs> CellClick;
    public event EventHandler<CellClickEventArgs> CellDoubleClick;
    public event EventHandler<QueryCellStyleEventArgs> QueryCellStyle;
    public event EventHandler<QueryRowStyleEventArgs> QueryRowStyle;
    public event EventHandler<CurrentCellBeginEditEventArgs> CurrentCellBeginEdit;
    public event EventHandler<CurrentCellValidatedEventArgs> CurrentCellValidated;
    public event EventHandler SelectionChanged;

    /// <summary>Suspend la mise en place des colonnes jusqu'à <see cref="EndInit"/>.</summary>
    public void BeginInit() => _init++;

    public void EndInit()
    {
        _init--;
        Reconstruit();
    }

    /// <summary>Rend courante la case (ligne de grille, colonne) et l'amène à l'écran.</summary>
    public void MoveToCurrentCell(RowColumnIndex rowColumnIndex)
    {
        int ligne = rowColumnIndex.RowIndex - LignesEntete;
        if (ligne >= 0 && ligne < TableControl.Rows.Count && rowColumnIndex.ColumnIndex >= 0 && rowColumnIndex.ColumnIndex < TableControl.Columns.Count)
            TableControl.CurrentCell = TableControl[rowColumnIndex.ColumnIndex, ligne];
    }

    /// <summary>Lignes d'en-tête : les titres communs puis les en-têtes de colonnes.</summary>
    internal int LignesEntete => StackedHeaderRows.Count + 1;

    /// <summary>Objet affiché sur l'enregistrement <paramref name="index"/>.</summary>
    internal object Donnee(int index) => TableControl.Rows[index].DataBoundItem;

    /// <summary>Remplace les colonnes affichées par celles de Columns (sauf entre BeginInit et EndInit).</summary>
    internal void Reconstruit()
    {
        if (_init > 0) return;
        var t = TableControl;
        t.Columns.Clear();
        foreach (var c in Columns)
        {
            c.Grille = this;
            c.Colonne = c.Cree();
            c.Colonne.Tag = c;
            c.Applique();
            t.Columns.Add(c.Colonne);
        }
        for (int i = 0; i < t.Columns.Count; i++) t.Columns[i].Frozen = i < FrozenColumnCount;
        AppliqueEntetes();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        AppliqueEntetes();
    }

    // Invalidate on the grid itself must also repaint the cells, which belong to the inner table.
    protected override void OnInvalidated(InvalidateEventArgs e)
    {
        base.OnInvalidated(e);
        TableControl?.Invalidate();
    }

    protected override void OnContextMenuStripChanged(EventArgs e)
    {
        base.OnContextMenuStripChanged(e);
        TableControl.ContextMenuStrip = ContextMenuStrip;
    }

    private void AppliqueEntetes()
    {
        int hauteur = HeaderRowHeight > 0 ? HeaderRowHeight : Font.Height + 12;
        TableControl.ColumnHeadersHeight = hauteur * LignesEntete;
        TableControl.Invalidate();
    }

    private GridColumnBase Colonne(int index) => (GridColumnBase)TableControl.Columns[index].Tag;

    private RowInfo Ligne(int index)
        => index < 0 ? new RowInfo(RowType.HeaderRow, null) : new RowInfo(RowType.DefaultRow, Donnee(index));

    /// <summary>
    /// Finds the row by identity, or for a DataRowView by its DataRow, since callers may pass a
    /// view item taken from another view of the same table.
    /// </summary>
    private int IndexDe(object element)
    {
        if (element == null || ListBindingHelper.GetList(DataSource) is not IList liste) return -1;
        for (int i = 0; i < liste.Count && i < TableControl.Rows.Count; i++)
            if (Equals(liste[i], element) || (liste[i] is DataRowView a && element is DataRowView b && a.Row == b.Row)) return i;
        return -1;
    }

    private void Selectionne(int index)
    {
        var t = TableControl;
        if (index >= 0 && index < t.Rows.Count)
        {
            var premiere = t.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.Visible);
            if (premiere != null) t.CurrentCell = t[premiere.Index, index];
        }
        t.ClearSelection();
        if (index >= 0 && index < t.Rows.Count) t.Rows[index].Selected = true;
    }

    private void GenereColonnes(object source)
    {
        _init++;
        foreach (var c in _generees) Columns.Remove(c);
        _generees.Clear();
        if (source != null)
        {
            foreach (PropertyDescriptor p in ListBindingHelper.GetListItemProperties(source))
            {
                if (Columns[p.Name] != null) continue;
                var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                GridColumnBase c = type == typeof(bool) ? new GridCheckBoxColumn()
                    : type == typeof(DateTime) ? new GridDateTimeColumn()
                    : type.IsPrimitive || type == typeof(decimal) ? new GridNumericColumn()
                    : new GridTextColumn();
                c.MappingName = p.Name;
                c.HeaderText = p.DisplayName;
                _generees.Add(c);
                Columns.Add(c);
            }
        }
        _init--;
        Reconstruit();
    }

    /// <summary>Applique le style de la colonne, puis celui demandé pour la ligne, puis pour la case.</summary>
    private void Formate(object sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        var colonne = Colonne(e.ColumnIndex);
        var donnee = Donnee(e.RowIndex);
        var style = colonne.CellStyle.Copie();
        QueryRowStyle?.Invoke(this, new QueryRowStyleEventArgs(RowType.DefaultRow, donnee, style));
        QueryCellStyle?.Invoke(this, new QueryCellStyleEventArgs(colonne, new RowInfo(RowType.DefaultRow, donnee), style));

        var cs = e.CellStyle;
        // Check boxes keep their centred place.
        if (colonne is not GridCheckBoxColumn)
            cs.Alignment = style.HorizontalAlignment switch
            {
                HorizontalAlignment.Right => DataGridViewContentAlignment.MiddleRight,
                HorizontalAlignment.Center => DataGridViewContentAlignment.MiddleCenter,
                _ => DataGridViewContentAlignment.MiddleLeft
            };
        if (!style.TextColor.IsEmpty) cs.ForeColor = style.TextColor;
        if (!style.BackColor.IsEmpty) cs.BackColor = style.BackColor;
        var genre = (style.Font.Bold ? FontStyle.Bold : 0) | (style.Font.Italic ? FontStyle.Italic : 0);
        if (genre != 0) cs.Font = Police(cs.Font ?? Font, genre);
        if (colonne is GridComboBoxColumn choix)
        {
            e.Value = choix.Libelle(e.Value);
            e.FormattingApplied = true;
        }
        else if (colonne.Format != null) cs.Format = colonne.Format;
    }

    // Fonts are shared between cells so that painting does not create one per cell.
    private Font Police(Font base_, FontStyle genre)
    {
        if (!_polices.TryGetValue((base_, genre), out var f))
            _polices[(base_, genre)] = f = new Font(base_, base_.Style | genre);
        return f;
    }

    /// <summary>
    /// Draws the header band split in rows: each stacked title spans its child columns, and the
    /// column's own header goes in the bottom row. Each cell draws its slice of a spanning title.
    /// </summary>
    private void PeintEntete(object sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.RowIndex != -1 || e.ColumnIndex < 0 || StackedHeaderRows.Count == 0) return;
        var t = TableControl;
        var r = e.CellBounds;
        int h = r.Height / LignesEntete;
        var colonne = Colonne(e.ColumnIndex);
        var g = e.Graphics;
        var etat = g.Save();
        g.SetClip(r, System.Drawing.Drawing2D.CombineMode.Intersect);
        using (var fond = new SolidBrush(e.CellStyle.BackColor))
        using (var trait = new Pen(t.GridColor))
        {
            g.FillRectangle(fond, r);
            for (int i = 0; i < LignesEntete; i++)
            {
                var bande = new Rectangle(r.X, r.Y + i * h, r.Width, i == LignesEntete - 1 ? r.Bottom - (r.Y + i * h) : h);
                var zone = bande;
                string texte = colonne.HeaderText ?? colonne.MappingName;
                bool bord = true;
                if (i < StackedHeaderRows.Count)
                {
                    var titre = StackedHeaderRows[i].StackedColumns.FirstOrDefault(s => s.Couvre(colonne.MappingName));
                    texte = titre?.HeaderText ?? "";
                    if (titre != null)
                    {
                        var groupe = t.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible && titre.Couvre(((GridColumnBase)c.Tag).MappingName)).ToList();
                        int avant = groupe.Where(c => c.DisplayIndex < t.Columns[e.ColumnIndex].DisplayIndex).Sum(c => c.Width);
                        zone = new Rectangle(r.X - avant, bande.Y, groupe.Sum(c => c.Width), bande.Height);
                        bord = groupe.Max(c => c.DisplayIndex) == t.Columns[e.ColumnIndex].DisplayIndex;
                    }
                }
                TextRenderer.DrawText(g, texte, e.CellStyle.Font, zone, e.CellStyle.ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                g.DrawLine(trait, bande.Left, bande.Bottom - 1, bande.Right - 1, bande.Bottom - 1);
                if (bord) g.DrawLine(trait, bande.Right - 1, bande.Top, bande.Right - 1, bande.Bottom - 1);
            }
        }
        g.Restore(etat);
        e.Handled = true;
    }

    /// <summary>
    /// Draws a choice cell that is not being edited as plain text, without its drop-down
    /// button, which not every runtime leaves out by itself.
    /// </summary>
    private void PeintChoix(object sender, DataGridViewCellPaintingEventArgs e)
    {
        var t = TableControl;
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || Colonne(e.ColumnIndex) is not GridComboBoxColumn
            || (t.IsCurrentCellInEditMode && t.CurrentCell.RowIndex == e.RowIndex && t.CurrentCell.ColumnIndex == e.ColumnIndex)) return;
        e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
        bool choisie = (e.State & DataGridViewElementStates.Selected) != 0;
        TextRenderer.DrawText(e.Graphics, Convert.ToString(e.FormattedValue), e.CellStyle.Font, Rectangle.Inflate(e.CellBounds, -2, 0),
            choisie ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        e.Handled = true;
    }

    /// <summary>
    /// Picks the menu of the coming right click: the record menu over a record (whose row gets
    /// selected), the sort menu over a column header, otherwise the grid's own menu.
    /// </summary>
    private void ChoisitMenu(Point point)
    {
        var t = TableControl;
        var h = t.HitTest(point.X, point.Y);
        if (h.Type == DataGridViewHitTestType.Cell && h.RowIndex >= 0)
        {
            if (!t.Rows[h.RowIndex].Selected)
            {
                t.ClearSelection();
                t.Rows[h.RowIndex].Selected = true;
            }
            t.ContextMenuStrip = RecordContextMenu ?? ContextMenuStrip;
        }
        else if (h.Type == DataGridViewHitTestType.ColumnHeader && h.ColumnIndex >= 0 && AllowSorting
                 && ListBindingHelper.GetList(DataSource) is IBindingList { SupportsSorting: true })
            t.ContextMenuStrip = MenuTri(t.Columns[h.ColumnIndex]);
        else
            t.ContextMenuStrip = ContextMenuStrip;
    }

    private ContextMenuStrip MenuTri(DataGridViewColumn colonne)
    {
        var (genre, croissant, decroissant) = Colonne(colonne.Index) switch
        {
            GridNumericColumn => ("Number", "Sort Smallest to Largest", "Sort Largest to Smallest"),
            GridDateTimeColumn => ("Date", "Sort Oldest to Newest", "Sort Newest to Oldest"),
            _ => ("Text", "Sort A to Z", "Sort Z to A")
        };
        _menuTri.Items.Clear();
        _menuTri.Items.Add(LocalizationProvider.Texte("FilterControl_" + genre + "SortAscending", croissant, this), null,
            (s, e) => TableControl.Sort(colonne, ListSortDirection.Ascending));
        _menuTri.Items.Add(LocalizationProvider.Texte("FilterControl_" + genre + "SortDescending", decroissant, this), null,
            (s, e) => TableControl.Sort(colonne, ListSortDirection.Descending));
        return _menuTri;
    }
}
