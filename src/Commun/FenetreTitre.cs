using Syncfusion.WinForms.DataGrid;

namespace ZalriTix.Commun;

/// <summary>
/// Fenêtre de la maison : sans cadre Windows, avec son bandeau de titre bordeaux (<see cref="RADTITRE"/>) qui la
/// déplace et porte ses boutons (fermer, et au choix réduire et agrandir : <see cref="BoutonsTitre"/>), un trait gris
/// pour bordure, et des aides pour poser libellés, boutons d'action et tables. Le contenu commence sous le bandeau
/// (y ≥ 36).
/// </summary>
public class FenetreTitre : Form
{
    private const int HauteurTitre = 32;
    private const int Prise = 6;

    private readonly bool _redimensionnable;
    private Point _depart;
    private Size _tailleDepart;
    private int _bordTire;
    private bool _curseurBord;
    private Label? _agrandir;

    /// <summary>Le bandeau de titre ; son texte est le titre affiché.</summary>
    protected Label RADTITRE { get; }

    /// <summary>
    /// <paramref name="redimensionnable"/> : la fenêtre s'agrandit en tirant son bord droit ou bas.
    /// </summary>
    public FenetreTitre(string titre, int largeur, int hauteur, bool redimensionnable = false)
    {
        _redimensionnable = redimensionnable;
        Text = titre;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.White;
        ForeColor = Theme.Texte;
        Font = Theme.Police;
        Padding = new Padding(1);
        ClientSize = new Size(largeur, hauteur);
        SetStyle(ControlStyles.ResizeRedraw, true);

        RADTITRE = new Label
        {
            Name = "RADTITRE", Text = "  " + titre, Dock = DockStyle.Top, Height = HauteurTitre, UseMnemonic = false,
            BackColor = Theme.Bordeaux, ForeColor = Color.White, Font = Theme.PoliceTitre, TextAlign = ContentAlignment.MiddleLeft,
        };
        RADTITRE.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) _depart = e.Location; };
        RADTITRE.MouseMove += (_, e) =>
        {
            if (e.Button == MouseButtons.Left && WindowState == FormWindowState.Normal)
                Location = new Point(Left + e.X - _depart.X, Top + e.Y - _depart.Y);
        };
        RADTITRE.DoubleClick += (_, _) => { if (_agrandir != null) Agrandit(); };
        Controls.Add(RADTITRE);
        BoutonTitre("✕", "Fermer", () => { if (ControlBox) Close(); });
        Load += (_, _) => EchelleEcran.Applique(this);
    }

    /// <summary>
    /// Ajoute au bandeau les boutons réduire (<paramref name="minimiser"/>) et agrandir (<paramref name="plein"/>).
    /// </summary>
    protected void BoutonsTitre(bool minimiser = false, bool plein = false)
    {
        if (plein)
            _agrandir = BoutonTitre("□", "Agrandir", Agrandit);
        if (minimiser)
            BoutonTitre("–", "Réduire", () => WindowState = FormWindowState.Minimized);
    }

    private Label BoutonTitre(string glyphe, string aide, Action action)
    {
        var b = new Label
        {
            Text = glyphe, Dock = DockStyle.Right, Width = 40, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White, BackColor = Theme.Bordeaux, Font = new Font("Segoe UI Symbol", 11f), Cursor = Cursors.Hand,
        };
        new ToolTip().SetToolTip(b, aide);
        b.MouseEnter += (_, _) => b.BackColor = ControlPaint.Light(Theme.Bordeaux, 0.4f);
        b.MouseLeave += (_, _) => b.BackColor = Theme.Bordeaux;
        b.Click += (_, _) => action();
        RADTITRE.Controls.Add(b);
        // Docking lays out the last child first, so each new button settles to the left of the earlier ones.
        b.BringToFront();
        return b;
    }

    private void Agrandit()
    {
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        _agrandir!.Text = WindowState == FormWindowState.Maximized ? "❐" : "□";
    }

    /// <summary>Libellé posé sur la fenêtre (police et couleur du texte courant si elles ne sont pas données).</summary>
    protected Label Libelle(string texte, int x, int y, int largeur, int hauteur,
        ContentAlignment alignement = ContentAlignment.MiddleLeft, Font? police = null, Color? couleur = null)
    {
        var l = new Label
        {
            Text = texte, Location = new Point(x, y), Size = new Size(largeur, hauteur), TextAlign = alignement,
            Font = police ?? Theme.Police, ForeColor = couleur ?? Theme.Texte, UseMnemonic = false,
        };
        Controls.Add(l);
        return l;
    }

    /// <summary>Bouton d'action (image au-dessus du texte) posé sur la fenêtre.</summary>
    protected Button BoutonAction(string texte, string image, int x, int y, int largeur, int hauteur)
    {
        var b = new Button { Text = texte, Location = new Point(x, y), Size = new Size(largeur, hauteur) };
        Theme.StyleBoutonAction(b, image, 8);
        Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Table à lire posée sur la fenêtre. Chaque colonne : nom dans la source, titre, largeur (0 : colonne cachée,
    /// une clé par exemple), format (« date » pour jj/mm/aaaa, sinon texte) et cadrage.
    /// </summary>
    protected SfDataGrid Table(string nom, int x, int y, int largeur, int hauteur,
        params (string colonne, string titre, int largeur, string format, HorizontalAlignment alignement)[] colonnes)
    {
        var t = new SfDataGrid { Name = nom, Location = new Point(x, y), Size = new Size(largeur, hauteur), AutoGenerateColumns = false };
        t.BeginInit();
        foreach (var c in colonnes)
        {
            GridColumnBase colonne = c.format == "date"
                ? new GridDateTimeColumn { Format = "dd/MM/yyyy" }
                : new GridTextColumn();
            colonne.MappingName = c.colonne;
            colonne.HeaderText = c.titre;
            colonne.Width = c.largeur;
            colonne.CellStyle.HorizontalAlignment = c.alignement;
            t.Columns.Add(colonne);
        }
        t.EndInit();
        Theme.StyleTable(t);
        Controls.Add(t);
        return t;
    }

    /// <summary>Le bandeau suit le titre, même changé après l'ouverture (« Gestion de : … »).</summary>
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // The base constructor sets Text before the band exists.
        if (RADTITRE != null) RADTITRE.Text = "  " + Text;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var bord = new Pen(Theme.Bordure);
        e.Graphics.DrawRectangle(bord, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    /// <summary>1 : bord droit, 2 : bord bas, 3 : coin ; 0 ailleurs ou si la fenêtre ne se redimensionne pas.</summary>
    private int Bord(Point p) => !_redimensionnable || WindowState != FormWindowState.Normal ? 0
        : (p.X >= ClientSize.Width - Prise ? 1 : 0) | (p.Y >= ClientSize.Height - Prise ? 2 : 0);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        _bordTire = e.Button == MouseButtons.Left ? Bord(e.Location) : 0;
        _depart = Cursor.Position;
        _tailleDepart = Size;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_bordTire == 0)
        {
            // The cursor is only touched on the edges, so a wait cursor set by the window is left alone elsewhere.
            int bord = Bord(e.Location);
            if (bord != 0 || _curseurBord)
                Cursor = bord switch { 1 => Cursors.SizeWE, 2 => Cursors.SizeNS, 3 => Cursors.SizeNWSE, _ => Cursors.Default };
            _curseurBord = bord != 0;
            return;
        }
        var p = Cursor.Position;
        Size = new Size(
            (_bordTire & 1) != 0 ? Math.Max(200, _tailleDepart.Width + p.X - _depart.X) : Width,
            (_bordTire & 2) != 0 ? Math.Max(100, _tailleDepart.Height + p.Y - _depart.Y) : Height);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _bordTire = 0;
    }
}
