using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;

namespace ZalriTix.Commun;

/// <summary>
/// Grille du mois de la fenêtre principale : une ligne par jour, les écritures en cartes dans les
/// colonnes Débit et Crédit, le solde en fin de journée, le total du mois. En haut, le mois et ses
/// flèches ; en bas, l'accès aux statistiques. Une écriture se sélectionne d'un clic, s'ouvre d'un
/// double-clic et se déplace en la glissant sur un autre jour ou dans l'autre colonne ; une
/// sous-famille glissée depuis l'arbre sur un jour crée une écriture. La grille ne modifie rien
/// elle-même : elle le demande à la fenêtre par ses évènements.
/// </summary>
public class GrilleTresorerie : Control
{
    /// <summary>Format glissé par l'arbre des familles (identifiant de la sous-famille).</summary>
    private const string FormatSousFamille = "SelviViaTresorerie.SousFamille";
    /// <summary>Format glissé par la grille elle-même (identifiant de l'écriture).</summary>
    private const string FormatOperation = "SelviViaTresorerie.Operation";

    private const int HBandeau = 32, HEntete = 26, HTotal = 30, HStats = 30;
    private const int LJour = 110, LSolde = 130, HJourVide = 30, HCarte = 38, LCarteMin = 150, Ecart = 4;

    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    private static readonly Color Negatif = Color.FromArgb(192, 0, 0);

    private sealed class Jour
    {
        public DateTime Date;
        public int Haut, Hauteur;
        public bool Mouvements;
        public decimal Solde;
        public readonly List<(Rectangle Zone, Tresorerie.Operation Op)> Cartes = new();
    }

    private readonly VScrollBar _defil = new() { Visible = false };
    private readonly List<Jour> _jours = new();
    private List<Tresorerie.Operation> _ops = new();
    private int _annee = DateTime.Today.Year, _mois = DateTime.Today.Month;
    private decimal _report, _totalDebits, _totalCredits;
    private long _idSelection;
    private Tresorerie.Operation _appui;
    private Point _pointAppui;
    private (DateTime, int)? _depot;
    private string _aide = "";
    private Font _gras;

    /// <summary>Ouverture d'une écriture (double-clic ou Entrée) : son identifiant.</summary>
    public event Action<long> OuvreOperation;
    /// <summary>Une écriture glissée sur un autre jour ou dans l'autre colonne : identifiant, jour, colonne (1 débit, 2 crédit).</summary>
    public event Action<long, DateTime, int> DeplaceOperation;
    /// <summary>Une sous-famille déposée sur un jour : identifiant de la sous-famille, jour, colonne (1 débit, 2 crédit).</summary>
    public event Action<long, DateTime, int> DeposeSousFamille;
    /// <summary>Mois précédent (-1) ou suivant (+1) demandé depuis la grille.</summary>
    public event Action<int> ChangeMois;
    /// <summary>Clic sur la zone des statistiques du mois.</summary>
    public event Action ClicStatistiques;
    /// <summary>Aide de ce qui est sous la souris, pour la barre d'état ("" : rien).</summary>
    public event Action<string> AideSurvol;
    /// <summary>La sélection a changé (voir <see cref="IdSelection"/>).</summary>
    public event Action SelectionModifiee;

    public GrilleTresorerie()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        AllowDrop = true;
        Controls.Add(_defil);
        _defil.ValueChanged += (_, _) => Invalidate();
    }

    /// <summary>Repères sur les écritures (pointée, simulation, abonnement, import, documents, note).</summary>
    public bool Reperes { get; set; } = true;

    /// <summary>Identifiant de l'écriture sélectionnée, 0 sans sélection.</summary>
    public long IdSelection => _idSelection;

    /// <summary>Les écritures affichées (celles du dernier <see cref="Affiche"/>).</summary>
    public IEnumerable<Tresorerie.Operation> Operations => _ops;

    /// <summary>
    /// Affiche un mois : ses écritures (triées par date, sens, identifiant), le solde initial du
    /// compte et les cumuls des dépenses et recettes antérieures au mois, qui donnent le report.
    /// <paramref name="garderPosition"/> garde le défilement et la sélection (rechargement
    /// après une modification).
    /// </summary>
    public void Affiche(int annee, int mois, List<Tresorerie.Operation> operations, decimal soldeInitial, decimal depensesAvant, decimal recettesAvant, bool garderPosition)
    {
        _annee = annee; _mois = mois; _ops = operations;
        _report = soldeInitial - depensesAvant + recettesAvant;
        _totalDebits = operations.Where(o => o.DC != 2).Sum(o => o.Montant);
        _totalCredits = operations.Where(o => o.DC == 2).Sum(o => o.Montant);
        Disposition();
        if (!garderPosition)
        {
            // A new month opens at today's row when today is in it, otherwise at the first day.
            var aujourdhui = _jours.FirstOrDefault(j => j.Date == DateTime.Today);
            Defile(aujourdhui == null ? 0 : aujourdhui.Haut - 2 * HJourVide);
        }
        if (_idSelection != 0 && (!garderPosition || !operations.Any(o => o.Id == _idSelection))) ChangeSelection(0);
        Invalidate();
    }

    /// <summary>Sélectionne une écriture et la fait défiler à l'écran, si elle est affichée.</summary>
    public void Selectionne(long id)
    {
        var jour = _jours.FirstOrDefault(j => j.Cartes.Any(c => c.Op.Id == id));
        ChangeSelection(jour == null ? 0 : id);
        if (jour == null) return;
        var carte = jour.Cartes.First(c => c.Op.Id == id).Zone;
        if (carte.Top < _defil.Value || carte.Bottom > _defil.Value + HauteurCorps) Defile(carte.Top - HauteurCorps / 3);
        Invalidate();
    }

    /// <summary>Retire la sélection.</summary>
    public void AnnuleSelection() { ChangeSelection(0); Invalidate(); }

    /// <summary>Jour et colonne (1 débit, 2 crédit) sous la souris, null hors des cases des jours.</summary>
    public (DateTime, int)? CaseSousSouris() => Case(PointToClient(MousePosition));

    // ------------------------------------------------------------ disposition

    private int HautCorps => HBandeau + HEntete;
    private int HauteurCorps => Math.Max(0, ClientSize.Height - HautCorps - HTotal - HStats);
    private int LargeurUtile => ClientSize.Width - _defil.Width;
    private int LColonne => Math.Max(LCarteMin + 2 * Ecart, (LargeurUtile - LJour - LSolde) / 2);
    private int XColonne(int dc) => LJour + (dc == 2 ? LColonne : 0);
    private int XSolde => LJour + 2 * LColonne;

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Disposition();
    }

    /// <summary>
    /// Place les jours l'un sous l'autre et les écritures de chaque jour en cartes qui remplissent leur
    /// colonne, à la ligne quand la colonne est pleine. Calcule aussi les soldes.
    /// </summary>
    private void Disposition()
    {
        _jours.Clear();
        int parLigne = Math.Max(1, (LColonne - Ecart) / (LCarteMin + Ecart));
        int lCarte = (LColonne - Ecart) / parLigne - Ecart;
        int y = 0;
        decimal solde = _report;
        for (int d = 1; d <= DateTime.DaysInMonth(_annee, _mois); d++)
        {
            var jour = new Jour { Date = new DateTime(_annee, _mois, d), Haut = y };
            int lignes = 0;
            for (int dc = 1; dc <= 2; dc++)
            {
                var ops = _ops.Where(o => o.Date.Date == jour.Date && (o.DC == 2) == (dc == 2)).ToList();
                for (int i = 0; i < ops.Count; i++)
                {
                    jour.Cartes.Add((new Rectangle(XColonne(dc) + Ecart + i % parLigne * (lCarte + Ecart), y + Ecart + i / parLigne * (HCarte + Ecart), lCarte, HCarte), ops[i]));
                    solde += dc == 2 ? ops[i].Montant : -ops[i].Montant;
                }
                lignes = Math.Max(lignes, (ops.Count + parLigne - 1) / parLigne);
            }
            jour.Mouvements = lignes > 0;
            jour.Hauteur = lignes == 0 ? HJourVide : lignes * (HCarte + Ecart) + Ecart;
            jour.Solde = solde;
            _jours.Add(jour);
            y += jour.Hauteur;
        }
        _defil.SetBounds(ClientSize.Width - _defil.Width, HautCorps, _defil.Width, HauteurCorps);
        _defil.Maximum = Math.Max(0, y - 1);
        _defil.LargeChange = Math.Max(1, HauteurCorps);
        _defil.SmallChange = HJourVide;
        _defil.Visible = y > HauteurCorps;
        Defile(_defil.Value);
    }

    private void Defile(int valeur) => _defil.Value = Math.Max(0, Math.Min(valeur, _defil.Maximum - _defil.LargeChange + 1));

    // ------------------------------------------------------------ repérage

    private int YContenu(Point p) => p.Y - HautCorps + _defil.Value;

    private bool DansCorps(Point p) => p.X >= 0 && p.X < LargeurUtile && p.Y >= HautCorps && p.Y < HautCorps + HauteurCorps;

    private Jour JourEn(Point p)
    {
        if (!DansCorps(p)) return null;
        int y = YContenu(p);
        return _jours.FirstOrDefault(j => y >= j.Haut && y < j.Haut + j.Hauteur);
    }

    private (DateTime, int)? Case(Point p)
    {
        var jour = JourEn(p);
        if (jour == null || p.X < LJour || p.X >= XSolde) return null;
        return (jour.Date, p.X < XColonne(2) ? 1 : 2);
    }

    private Tresorerie.Operation CarteEn(Point p)
    {
        var jour = JourEn(p);
        if (jour == null) return null;
        var pc = new Point(p.X, YContenu(p));
        return jour.Cartes.FirstOrDefault(c => c.Zone.Contains(pc)).Op;
    }

    private Rectangle FlechePrecedent => new(4, 0, 32, HBandeau);
    private Rectangle FlecheSuivant => new(4 + 32 + 170, 0, 32, HBandeau);
    private Rectangle ZoneStats => new(0, ClientSize.Height - HStats, ClientSize.Width, HStats);

    // ------------------------------------------------------------ souris, clavier, glisser-déposer

    private void ChangeSelection(long id)
    {
        if (id == _idSelection) return;
        _idSelection = id;
        SelectionModifiee?.Invoke();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (!DansCorps(e.Location)) return;
        // The right button selects too, so that the context menu acts on the entry under the
        // mouse rather than on the previous selection.
        var op = CarteEn(e.Location);
        ChangeSelection(op?.Id ?? 0);
        if (e.Button == MouseButtons.Left) { _appui = op; _pointAppui = e.Location; }
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _appui = null; }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        if (FlechePrecedent.Contains(e.Location)) ChangeMois?.Invoke(-1);
        else if (FlecheSuivant.Contains(e.Location)) ChangeMois?.Invoke(1);
        else if (ZoneStats.Contains(e.Location)) ClicStatistiques?.Invoke();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        var op = e.Button == MouseButtons.Left ? CarteEn(e.Location) : null;
        if (op != null) OuvreOperation?.Invoke(op.Id);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_appui != null && e.Button == MouseButtons.Left)
        {
            var seuil = SystemInformation.DragSize;
            if (Math.Abs(e.X - _pointAppui.X) > seuil.Width / 2 || Math.Abs(e.Y - _pointAppui.Y) > seuil.Height / 2)
            {
                long id = _appui.Id;
                _appui = null;
                var donnees = new DataObject();
                donnees.SetData(FormatOperation, id);
                DoDragDrop(donnees, DragDropEffects.Move);
            }
            return;
        }
        bool cliquable = FlechePrecedent.Contains(e.Location) || FlecheSuivant.Contains(e.Location) || ZoneStats.Contains(e.Location);
        Cursor = cliquable ? Cursors.Hand : Cursors.Default;
        var op = CarteEn(e.Location);
        Aide(op != null ? AideOperation(op)
            : FlechePrecedent.Contains(e.Location) ? "Mois précédent"
            : FlecheSuivant.Contains(e.Location) ? "Mois suivant"
            : ZoneStats.Contains(e.Location) ? "Statistiques par sous-familles du mois affiché"
            : "");
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Aide(""); }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Defile(_defil.Value - e.Delta / 120 * 3 * HJourVide);
    }

    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Enter or Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Enter: if (_idSelection != 0) OuvreOperation?.Invoke(_idSelection); break;
            case Keys.Up: Defile(_defil.Value - HJourVide); break;
            case Keys.Down: Defile(_defil.Value + HJourVide); break;
            case Keys.PageUp: Defile(_defil.Value - HauteurCorps); break;
            case Keys.PageDown: Defile(_defil.Value + HauteurCorps); break;
        }
    }

    private void Aide(string texte)
    {
        if (texte == _aide) return;
        _aide = texte;
        AideSurvol?.Invoke(texte);
    }

    private static string AideOperation(Tresorerie.Operation o)
    {
        var morceaux = new List<string> { o.Libelle, Tresorerie.Montant(o.Montant) };
        if (o.SousFamille != "" && o.SousFamille != o.Libelle) morceaux.Add(o.SousFamille);
        if (o.ModePaiement != "") morceaux.Add(o.ModePaiement);
        if (o.Pointee) morceaux.Add("pointée");
        if (o.Simulation) morceaux.Add("simulation « " + o.NomSimulation + " »");
        if (o.IdAbonnement != 0) morceaux.Add("abonnement « " + o.NomAbonnement + " »");
        if (o.OpImport) morceaux.Add("importée");
        if (o.NbDocuments > 0) morceaux.Add(o.NbDocuments + (o.NbDocuments > 1 ? " documents" : " document"));
        if (o.Note != "") morceaux.Add("Note : " + o.Note.Replace("\r", " ").Replace("\n", " "));
        return string.Join(" - ", morceaux);
    }

    /// <summary>Les données que cette grille accepte : une de ses écritures (déplacement) ou une sous-famille de l'arbre (copie).</summary>
    private DragDropEffects Effet(DragEventArgs e) =>
        e.Data.GetDataPresent(FormatOperation) ? DragDropEffects.Move
        : e.Data.GetDataPresent(FormatSousFamille) ? DragDropEffects.Copy : DragDropEffects.None;

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        var p = PointToClient(new Point(e.X, e.Y));
        // Near the top or bottom edge the days scroll, so that any day of the month can be reached
        // during a drag.
        if (p.Y >= HautCorps && p.Y < HautCorps + 20) Defile(_defil.Value - 10);
        else if (p.Y >= HautCorps + HauteurCorps - 20 && p.Y < HautCorps + HauteurCorps) Defile(_defil.Value + 10);
        var cible = Case(p);
        e.Effect = cible == null ? DragDropEffects.None : Effet(e);
        if (e.Effect == DragDropEffects.None) cible = null;
        if (!Equals(cible, _depot)) { _depot = cible; Invalidate(); }
    }

    protected override void OnDragLeave(EventArgs e)
    {
        base.OnDragLeave(e);
        _depot = null;
        Invalidate();
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        _depot = null;
        Invalidate();
        if (Case(PointToClient(new Point(e.X, e.Y))) is not var (jour, dc)) return;
        if (e.Data.GetDataPresent(FormatOperation))
        {
            long id = Convert.ToInt64(e.Data.GetData(FormatOperation));
            var op = _ops.FirstOrDefault(o => o.Id == id);
            // Dropped back on its own cell: nothing to move.
            if (op != null && op.Date.Date == jour && (op.DC == 2 ? 2 : 1) == dc) return;
            DeplaceOperation?.Invoke(id, jour, dc);
        }
        else if (e.Data.GetDataPresent(FormatSousFamille))
            DeposeSousFamille?.Invoke(Convert.ToInt64(e.Data.GetData(FormatSousFamille)), jour, dc);
    }

    // ------------------------------------------------------------ dessin

    protected override void Dispose(bool disposing)
    {
        if (disposing) _gras?.Dispose();
        base.Dispose(disposing);
    }

    private static string Montant(decimal m) => Tresorerie.Montant(m);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        _gras ??= new Font(Theme.Police, FontStyle.Bold);
        int l = LargeurUtile;
        using var trait = new Pen(Look.Cadre);
        const TextFormatFlags centre = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        const TextFormatFlags droite = TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix;

        // Band: ‹ month › on the left, balance brought forward on the right.
        using (var fond = new SolidBrush(Look.FondTitre)) g.FillRectangle(fond, 0, 0, ClientSize.Width, HBandeau);
        string mois = new DateTime(_annee, _mois, 1).ToString("MMMM yyyy", Fr);
        TextRenderer.DrawText(g, "‹", Theme.PoliceTitre, FlechePrecedent, Look.TexteTitre, centre);
        TextRenderer.DrawText(g, char.ToUpper(mois[0]) + mois.Substring(1), Theme.PoliceTitre, new Rectangle(FlechePrecedent.Right, 0, FlecheSuivant.Left - FlechePrecedent.Right, HBandeau), Look.TexteTitre, centre);
        TextRenderer.DrawText(g, "›", Theme.PoliceTitre, FlecheSuivant, Look.TexteTitre, centre);
        TextRenderer.DrawText(g, "Solde reporté au 1er : " + Montant(_report), _gras, new Rectangle(FlecheSuivant.Right, 0, l - FlecheSuivant.Right - 8, HBandeau), _report < 0 ? Negatif : Look.TexteTitre, droite);

        // Column headers.
        var entete = new Rectangle(0, HBandeau, ClientSize.Width, HEntete);
        using (var fond = new SolidBrush(Look.Fond)) g.FillRectangle(fond, entete);
        TextRenderer.DrawText(g, "Jour", _gras, new Rectangle(0, HBandeau, LJour, HEntete), Theme.Texte, centre);
        TextRenderer.DrawText(g, "Débit", _gras, new Rectangle(XColonne(1), HBandeau, LColonne, HEntete), Theme.Texte, centre);
        TextRenderer.DrawText(g, "Crédit", _gras, new Rectangle(XColonne(2), HBandeau, LColonne, HEntete), Theme.Texte, centre);
        TextRenderer.DrawText(g, "Solde", _gras, new Rectangle(XSolde, HBandeau, l - XSolde, HEntete), Theme.Texte, centre);
        g.DrawLine(trait, 0, entete.Bottom - 1, ClientSize.Width, entete.Bottom - 1);

        // Days, clipped to the scrolling area.
        var corps = new Rectangle(0, HautCorps, l, HauteurCorps);
        var etat = g.Save();
        g.SetClip(corps);
        g.TranslateTransform(0, HautCorps - _defil.Value);
        foreach (var j in _jours)
        {
            if (j.Haut + j.Hauteur < _defil.Value || j.Haut > _defil.Value + HauteurCorps) continue;
            var ligne = new Rectangle(0, j.Haut, l, j.Hauteur);
            Color fondJour = j.Date == DateTime.Today ? Color.FromArgb(255, 248, 220)
                : j.Date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday ? Color.FromArgb(246, 248, 250) : Color.White;
            using (var fond = new SolidBrush(fondJour)) g.FillRectangle(fond, ligne);
            if (_depot is (DateTime dj, int dcDepot) && dj == j.Date)
                using (var fond = new SolidBrush(Color.FromArgb(214, 232, 252))) g.FillRectangle(fond, XColonne(dcDepot), j.Haut, LColonne, j.Hauteur);
            string libJour = j.Date.ToString("ddd d", Fr);
            TextRenderer.DrawText(g, libJour, j.Date == DateTime.Today ? _gras : Theme.Police, new Rectangle(8, j.Haut, LJour - 8, Math.Min(j.Hauteur, HJourVide + 8)), Theme.Texte,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, Montant(j.Solde), j.Mouvements ? _gras : Theme.Police, new Rectangle(XSolde, j.Haut, l - XSolde - 8, Math.Min(j.Hauteur, HJourVide + 8)),
                j.Solde < 0 ? Negatif : j.Mouvements ? Theme.Texte : Theme.Gris, droite);
            foreach (var (zone, op) in j.Cartes) DessineCarte(g, zone, op);
            g.DrawLine(trait, 0, ligne.Bottom - 1, l, ligne.Bottom - 1);
        }
        g.Restore(etat);
        foreach (int x in new[] { LJour, XColonne(2), XSolde })
            g.DrawLine(trait, x, HBandeau, x, ClientSize.Height - HStats);

        // Month totals and the closing balance.
        int yTotal = ClientSize.Height - HTotal - HStats;
        using (var fond = new SolidBrush(Look.FondTitre)) g.FillRectangle(fond, 0, yTotal, ClientSize.Width, HTotal);
        g.DrawLine(trait, 0, yTotal, ClientSize.Width, yTotal);
        decimal soldeFinal = _report - _totalDebits + _totalCredits;
        TextRenderer.DrawText(g, "Total du mois", _gras, new Rectangle(0, yTotal, LJour, HTotal), Look.TexteTitre, centre);
        TextRenderer.DrawText(g, Montant(_totalDebits), _gras, new Rectangle(XColonne(1), yTotal, LColonne, HTotal), Look.TexteTitre, centre);
        TextRenderer.DrawText(g, Montant(_totalCredits), _gras, new Rectangle(XColonne(2), yTotal, LColonne, HTotal), Look.TexteTitre, centre);
        TextRenderer.DrawText(g, Montant(soldeFinal), _gras, new Rectangle(XSolde, yTotal, l - XSolde - 8, HTotal), soldeFinal < 0 ? Negatif : Look.TexteTitre, droite);

        // Link to the month's statistics.
        using (var fond = new SolidBrush(Color.White)) g.FillRectangle(fond, ZoneStats);
        g.DrawLine(trait, 0, ZoneStats.Top, ClientSize.Width, ZoneStats.Top);
        TextRenderer.DrawText(g, "▼   Voir les statistiques par sous-familles pour le mois en cours   ▼", _gras, ZoneStats, Look.TexteTitre, centre);
    }

    /// <summary>Une écriture en carte arrondie aux couleurs de sa sous-famille : montant en haut, libellé en bas, repères à droite.</summary>
    private void DessineCarte(Graphics g, Rectangle z, Tresorerie.Operation op)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var chemin = Theme.Arrondi(z, 12))
        {
            using var brosse = new SolidBrush(Tresorerie.Fond(op.CoulType));
            g.FillPath(brosse, chemin);
            bool choisie = op.Id == _idSelection;
            using var stylo = new Pen(choisie ? Look.TexteTitre : Tresorerie.Bord(op.CoulType), choisie ? 2.5f : 1f);
            if (op.Simulation) stylo.DashStyle = DashStyle.Dash;
            g.DrawPath(stylo, chemin);
        }
        g.SmoothingMode = SmoothingMode.Default;
        string reperes = "";
        if (Reperes)
        {
            if (op.Pointee) reperes += "✓";
            if (op.Simulation) reperes += "◇";
            if (op.IdAbonnement != 0) reperes += "↻";
            if (op.OpImport) reperes += "⇩";
            if (op.NbDocuments > 0) reperes += "✉";
            if (op.Note != "") reperes += "✎";
        }
        int lReperes = reperes == "" ? 0 : TextRenderer.MeasureText(g, reperes, Theme.Police).Width;
        TextRenderer.DrawText(g, Montant(op.Montant), Theme.PoliceTitre, new Rectangle(z.Left + 6, z.Top + 2, z.Width - 10 - lReperes, 18),
            Tresorerie.Texte(op.CoulLib, Theme.Texte), TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        if (reperes != "")
            TextRenderer.DrawText(g, reperes, Theme.Police, new Rectangle(z.Right - 4 - lReperes, z.Top + 2, lReperes, 18), Look.TexteTitre, TextFormatFlags.Right | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, op.Libelle, Theme.Police, new Rectangle(z.Left + 6, z.Top + 19, z.Width - 10, 17),
            Tresorerie.Texte(op.CoulLib, Color.FromArgb(74, 90, 107)), TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
