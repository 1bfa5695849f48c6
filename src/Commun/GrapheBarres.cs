using System.Linq;

namespace ZalriTix.Commun;

/// <summary>
/// Diagramme en barres : un titre, un sous-titre, des catégories et une ou plusieurs séries de
/// montants (une barre par série et par catégorie). Barres horizontales (une ligne par catégorie)
/// ou verticales (une colonne par catégorie). On le vide, on le remplit, puis on appelle
/// <see cref="Affiche"/>.
/// </summary>
public class GrapheBarres : ScrollableControl
{
    /// <summary>True : une ligne par catégorie, barres vers la droite ; false : barres verticales.</summary>
    public bool Horizontal { get; set; } = true;

    /// <summary>Titre du diagramme (en gras).</summary>
    public string Titre { get; set; } = "";

    /// <summary>Sous-titre (période, compte...).</summary>
    public string SousTitre { get; set; } = "";

    /// <summary>Texte affiché à la place des barres quand il n'y a aucun montant.</summary>
    public string MessageVide { get; set; } = "";

    /// <summary>Libellés des catégories, dans l'ordre des montants des séries.</summary>
    public List<string> Categories { get; } = new();

    /// <summary>Couleur propre à chaque catégorie (null : couleur de la série).</summary>
    public List<Color?> CouleursCategories { get; } = new();

    /// <summary>Séries : nom (légende), couleur, un montant par catégorie.</summary>
    public List<(string Nom, Color Couleur, decimal[] Montants)> Series { get; } = new();

    private const int Marge = 10;
    private const int LigneMin = 18;

    public GrapheBarres()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        ForeColor = Theme.Texte;
        AutoScroll = true;
    }

    /// <summary>Efface titres, catégories et séries.</summary>
    public void Vide()
    {
        Titre = SousTitre = MessageVide = "";
        Categories.Clear();
        CouleursCategories.Clear();
        Series.Clear();
    }

    /// <summary>Redessine le diagramme avec les valeurs courantes.</summary>
    public void Affiche()
    {
        AutoScrollPosition = Point.Empty;
        AjusteDefilement();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        AjusteDefilement();
    }

    private bool SansDonnees => Categories.Count == 0 || Series.All(s => s.Montants.All(m => m == 0));

    private int HautEntete => Marge + Theme.PoliceTitre.Height + (SousTitre == "" ? 0 : Theme.Police.Height) + HautLegende + 8;

    private int HautLegende => Series.Count > 1 ? Legende().Max(p => p.Y) + Theme.Police.Height + 4 : 0;

    /// <summary>Position de l'entrée de légende de chaque série (pastille puis nom), à la ligne quand la largeur l'exige.</summary>
    private List<Point> Legende()
    {
        var positions = new List<Point>();
        int x = 0, y = 0, largeur = ClientSize.Width - 2 * Marge;
        foreach (var s in Series)
        {
            int l = 13 + TextRenderer.MeasureText(s.Nom, Theme.Police).Width + 12;
            if (x > 0 && x + l > largeur) { x = 0; y += Theme.Police.Height; }
            positions.Add(new Point(x, y));
            x += l;
        }
        return positions;
    }

    /// <summary>
    /// Les barres horizontales demandent au moins <see cref="LigneMin"/> pixels chacune : au-delà de ce que
    /// la hauteur contient, le graphique défile au lieu de tasser les libellés les uns sur les autres.
    /// </summary>
    private void AjusteDefilement()
    {
        if (!Horizontal || SansDonnees) { AutoScrollMinSize = Size.Empty; return; }
        int besoin = HautEntete + Categories.Count * (Math.Max(1, Series.Count) * LigneMin + 4) + Marge;
        AutoScrollMinSize = besoin > ClientSize.Height ? new Size(0, besoin) : Size.Empty;
    }

    private Color CouleurBarre(int serie, int categorie) =>
        categorie < CouleursCategories.Count && CouleursCategories[categorie] is Color c ? c : Series[serie].Couleur;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        int l = ClientSize.Width;
        int y = Marge;
        TextRenderer.DrawText(g, Titre, Theme.PoliceTitre, new Rectangle(Marge, y, l - 2 * Marge, Theme.PoliceTitre.Height), Look.TexteTitre, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        y += Theme.PoliceTitre.Height;
        if (SousTitre != "")
        {
            TextRenderer.DrawText(g, SousTitre, Theme.Police, new Rectangle(Marge, y, l - 2 * Marge, Theme.Police.Height), Theme.Gris, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            y += Theme.Police.Height;
        }
        if (SansDonnees)
        {
            TextRenderer.DrawText(g, MessageVide, Theme.Police, new Rectangle(Marge, y, l - 2 * Marge, ClientSize.Height - y - Marge), Theme.Gris,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            return;
        }
        if (Series.Count > 1)
        {
            var positions = Legende();
            for (int i = 0; i < Series.Count; i++)
            {
                var p = new Point(Marge + positions[i].X, y + 4 + positions[i].Y);
                using (var b = new SolidBrush(Series[i].Couleur)) g.FillRectangle(b, p.X, p.Y + 3, 10, 10);
                TextRenderer.DrawText(g, Series[i].Nom, Theme.Police, new Point(p.X + 13, p.Y), ForeColor, TextFormatFlags.NoPrefix);
            }
            y += HautLegende;
        }
        y += 8;
        decimal max = Series.SelectMany(s => s.Montants).DefaultIfEmpty(0).Max();
        if (max <= 0) max = 1;
        var zone = new Rectangle(Marge, y, l - 2 * Marge, Math.Max(AutoScrollMinSize.Height, ClientSize.Height) - y - Marge);
        if (Horizontal) Horizontales(g, zone, max); else Verticales(g, zone, max);
    }

    private void Horizontales(Graphics g, Rectangle zone, decimal max)
    {
        int n = Categories.Count, ns = Series.Count;
        int hCat = Math.Max(ns * LigneMin + 4, Math.Min(zone.Height / n, ns * 28 + 6));
        int hBarre = (hCat - 4) / ns;
        // The label column takes the widest label, but never more than 40 % of the width.
        int lLib = Math.Min(zone.Width * 2 / 5, Categories.Max(c => TextRenderer.MeasureText(g, c, Theme.Police).Width) + 8);
        int lMontant = TextRenderer.MeasureText(g, Tresorerie.Montant(max), Theme.Police).Width + 6;
        int lBarres = Math.Max(10, zone.Width - lLib - lMontant);
        using var axe = new Pen(Look.Cadre);
        g.DrawLine(axe, zone.Left + lLib, zone.Top, zone.Left + lLib, zone.Top + n * hCat);
        for (int i = 0; i < n; i++)
        {
            int yc = zone.Top + i * hCat;
            TextRenderer.DrawText(g, Categories[i], Theme.Police, new Rectangle(zone.Left, yc, lLib - 6, hCat), ForeColor,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            for (int s = 0; s < ns; s++)
            {
                decimal m = i < Series[s].Montants.Length ? Series[s].Montants[i] : 0;
                int lb = m <= 0 ? 0 : Math.Max(1, (int)(lBarres * (m / max)));
                var barre = new Rectangle(zone.Left + lLib + 1, yc + 2 + s * hBarre, lb, hBarre - 2);
                using (var b = new SolidBrush(CouleurBarre(s, i))) g.FillRectangle(b, barre);
                TextRenderer.DrawText(g, Tresorerie.Montant(m), Theme.Police, new Rectangle(barre.Right + 4, barre.Top, lMontant, barre.Height), ForeColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
        }
    }

    private void Verticales(Graphics g, Rectangle zone, decimal max)
    {
        int n = Categories.Count, ns = Series.Count;
        float lCat = (float)zone.Width / n;
        // Category labels that are wider than their column (12 months side by side) are written
        // smaller rather than cut.
        float lLibMax = Categories.Max(c => TextRenderer.MeasureText(g, c, Theme.Police).Width);
        using var police = new Font(Theme.Police.FontFamily, Math.Max(6.5f, Theme.Police.Size * Math.Min(1f, (lCat - 2) / lLibMax)));
        int hLib = police.Height + 4, hMontant = Theme.Police.Height + 2;
        int bas = zone.Bottom - hLib;
        int hBarres = Math.Max(10, bas - zone.Top - hMontant);
        float lBarre = Math.Max(2f, (lCat * 0.7f) / ns);
        // Amounts above the bars are rounded to the euro, and written only when they fit in the
        // column width (12 months side by side leave little room).
        var fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        bool montants = Series.SelectMany(s => s.Montants).All(m => TextRenderer.MeasureText(g, m.ToString("N0", fr), Theme.Police).Width <= lCat / ns);
        using var axe = new Pen(Look.Cadre);
        g.DrawLine(axe, zone.Left, bas, zone.Right, bas);
        for (int i = 0; i < n; i++)
        {
            float xc = zone.Left + i * lCat;
            TextRenderer.DrawText(g, Categories[i], police, new Rectangle((int)xc, bas + 2, (int)lCat, hLib), ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            float x0 = xc + (lCat - lBarre * ns) / 2;
            for (int s = 0; s < ns; s++)
            {
                decimal m = i < Series[s].Montants.Length ? Series[s].Montants[i] : 0;
                int hb = m <= 0 ? 0 : Math.Max(1, (int)(hBarres * (m / max)));
                var barre = new RectangleF(x0 + s * lBarre, bas - hb, lBarre - 1, hb);
                using (var b = new SolidBrush(CouleurBarre(s, i))) g.FillRectangle(b, barre);
                if (montants && m != 0)
                    TextRenderer.DrawText(g, m.ToString("N0", fr), Theme.Police, new Rectangle((int)(barre.Left + barre.Width / 2) - 60, (int)barre.Top - hMontant, 120, hMontant), ForeColor,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom | TextFormatFlags.NoPrefix);
            }
        }
    }
}
