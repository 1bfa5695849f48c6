/*
 * Draws a vertical bar chart into a new 24-bit bitmap with GDI+. Callers either add label/value
 * pairs through Ajoute for the single-series chart, or fill Categories and Series for grouped
 * bars. Dessine switches to the grouped drawing as soon as Series holds anything, and Donnees is
 * then ignored. Both paths get a round step from Pas and stretch the scale to multiples of it that
 * include zero. They then carve a plot zone out of the space left by the title, the scale labels
 * and the category labels, and draw gridlines, the zero axis, the bars and the text. All rectangle
 * text goes through Texte, which turns TextFormatFlags into a StringFormat for
 * Graphics.DrawString.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>Histogramme à barres verticales dessiné en GDI+ : une barre par libellé, la valeur au-dessus,
/// l'échelle à gauche ; ou plusieurs séries par catégorie, avec une légende à droite.</summary>
public class Histogramme
{
    /// <summary>
    /// In the single-series chart the title row is reserved even when this is empty; the grouped
    /// chart keeps only 4 pixels then.
    /// </summary>
    public string Titre = "";
    /// <summary>La police du titre.</summary>
    public Font PoliceTitre = Globales.policegraph;
    /// <summary>
    /// Fill colour of the single-series bars only; grouped bars take each series' own colour.
    /// </summary>
    public Color Couleur = System.Drawing.Color.FromArgb(173, 29, 58);
    public readonly List<(string Etiquette, decimal Valeur)> Donnees = new();
    public bool AfficheValeurs = true;

    /// <summary>
    /// Appends without merging, so a repeated label gets a second bar; list order is left-to-right
    /// bar order.
    /// </summary>
    public void Ajoute(string etiquette, decimal valeur) => Donnees.Add((etiquette, valeur));

    /// <summary>Le format des chiffres de l'échelle, arrondis à deux décimales.</summary>
    private static string Format(decimal v) => Outils.Texte(Math.Round(v, 2));

    /// <summary>Du texte dans un rectangle, aligné selon les drapeaux.</summary>
    private static void Texte(Graphics g, string t, Font f, Rectangle r, Color c, TextFormatFlags fl)
    {
        // The hint is set on the caller's Graphics and stays in effect for everything drawn after
        // it.
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // HorizontalCenter is tested before Right, so both flags together give centred text;
        // NoWrap keeps labels on one line, and ellipsis trimming applies only when EndEllipsis is
        // passed.
        using var fmt = new StringFormat(StringFormatFlags.NoWrap)
        {
            Alignment = (fl & TextFormatFlags.HorizontalCenter) != 0 ? StringAlignment.Center
                      : (fl & TextFormatFlags.Right) != 0 ? StringAlignment.Far : StringAlignment.Near,
            LineAlignment = (fl & TextFormatFlags.VerticalCenter) != 0 ? StringAlignment.Center : StringAlignment.Near,
            Trimming = (fl & TextFormatFlags.EndEllipsis) != 0 ? StringTrimming.EllipsisCharacter : StringTrimming.None,
            HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None
        };
        using var pinceau = new SolidBrush(c);
        g.DrawString(t ?? "", f, pinceau, r, fmt);
    }

    /// <summary>
    /// This overload ignores the flags and draws from the top-left point with GenericTypographic;
    /// the legend uses it.
    /// </summary>
    private static void Texte(Graphics g, string t, Font f, Point p, Color c, TextFormatFlags fl)
    {
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using var pinceau = new SolidBrush(c);
        g.DrawString(t ?? "", f, pinceau, p, StringFormat.GenericTypographic);
    }

    public Func<decimal, string> FormatValeur;   // le texte de la valeur d'une barre (sinon le format de l'échelle)
    /// <summary>
    /// With FormatValeur unset, a value of 3.456 is shown through Format, so it is rounded to 3.46
    /// first.
    /// </summary>
    private string TexteValeur(decimal v) => FormatValeur?.Invoke(v) ?? Format(v);

    // --- à plusieurs séries -------------------------------------------------------------------
    // Les séries partagent les mêmes étiquettes de catégorie — chaque catégorie a une barre par
    // série, côte à côte, et une légende à droite.
    public readonly List<string> Categories = new();
    /// <summary>
    /// Valeurs[i] belongs to Categories[i]; a list shorter than Categories leaves the missing bars
    /// out.
    /// </summary>
    public readonly List<(string NomSerie, Color Couleur, List<decimal> Valeurs)> Series = new();
    public bool Legende;

    /// <summary>
    /// Returns null for a non-positive size, otherwise a new Bitmap that the caller owns and must
    /// dispose.
    /// </summary>
    public Bitmap Dessine(int largeur, int hauteur)
    {
        if (largeur <= 0 || hauteur <= 0) return null;
        if (Series.Count > 0) return DessineSeries(largeur, hauteur);
        var bmp = new Bitmap(largeur, hauteur, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(System.Drawing.Color.White);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var police = new Font("Segoe UI", 8f);
        var gris = System.Drawing.Color.FromArgb(93, 94, 94);
        int hTitre = PoliceTitre.Height + 6;
        Texte(g, Titre, PoliceTitre, new Rectangle(0, 2, largeur, hTitre), gris, TextFormatFlags.Top | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        // The maximum and minimum are capped at zero, so the scale always includes the zero line
        // the bars grow from.
        decimal max = Donnees.Count == 0 ? 0 : Math.Max(0, Donnees.Max(d => d.Valeur));
        // Example: values 3, 47 and -12 give max 47 and min -12, so Pas(59) yields 20.
        decimal min = Donnees.Count == 0 ? 0 : Math.Min(0, Donnees.Min(d => d.Valeur));
        decimal pas = Pas(max - min);
        // L'échelle va d'un multiple du pas sous le minimum à un multiple du pas au-dessus du maximum.
        decimal haut = pas == 0 ? 1 : Math.Ceiling(max / pas) * pas;
        // Continuing the example: haut is ceil(47/20)*20 = 60 and bas is floor(-12/20)*20 = -20,
        // so the gridlines are at -20, 0, 20, 40 and 60.
        decimal bas = pas == 0 ? 0 : Math.Floor(min / pas) * pas;
        // With no data, max and min are 0, Pas gives 1, and haut and bas both come out 0; widening
        // to 1 keeps the division in Y from being by zero.
        if (haut == bas) haut = bas + 1;
        // Only the top and bottom labels are measured; the 8 pixels leave room for the 4-pixel gap
        // before the zone.
        int largLabel = Math.Max(TextRenderer.MeasureText(Format(haut), police).Width,
                                  TextRenderer.MeasureText(Format(bas), police).Width) + 8;
        int hLabel = police.Height + 4;
        // The zone starts one font height below the title, leaving room for value text above the
        // tallest bar, and ends above the category label row.
        var zone = new Rectangle(largLabel, hTitre + police.Height + 4, largeur - largLabel - 8, hauteur - hTitre - police.Height - 4 - hLabel - 4);

        // l'ordonnée d'une valeur dans la zone
        float Y(decimal v) => zone.Bottom - (float)((v - bas) / (haut - bas)) * zone.Height;

        // A size too small for a plot zone still returns the bitmap, with only the title drawn.
        if (zone.Width <= 0 || zone.Height <= 0) return bmp;

        // le quadrillage : les lignes de l'échelle et les séparations des barres
        using (var quad = new Pen(System.Drawing.Color.FromArgb(225, 225, 225)))
        {
            // The tiny tolerance lets the last step land on haut even after repeated decimal
            // additions.
            for (decimal v = bas; v <= haut + 0.0000001m && pas > 0; v += pas)
            {
                float y = Y(v);
                g.DrawLine(quad, zone.Left, y, zone.Right, y);
                Texte(g, Format(v), police, new Rectangle(0, (int)y - police.Height / 2, largLabel - 4, police.Height),
                    gris, TextFormatFlags.Right | TextFormatFlags.NoPrefix);
            }
            if (Donnees.Count > 0)
            {
                float larg = (float)zone.Width / Donnees.Count;
                // Draws one more line than there are bars, so every slot is closed on both sides.
                for (int i = 0; i <= Donnees.Count; i++) g.DrawLine(quad, zone.Left + i * larg, zone.Top, zone.Left + i * larg, zone.Bottom);
            }
        }
        // le zéro, marqué
        using (var axe = new Pen(gris)) g.DrawLine(axe, zone.Left, Y(0), zone.Right, Y(0));

        if (Donnees.Count > 0)
        {
            float barre = (float)zone.Width / Donnees.Count;
            // Bars take 60% of their slot, centred. Example: a 300-pixel zone with 5 bars gives
            // 60-pixel slots, 36-pixel bars and a 12-pixel margin on each side.
            float largBar = Math.Max(2f, barre * 0.6f);
            using var pinceau = new SolidBrush(Couleur);
            for (int i = 0; i < Donnees.Count; i++)
            {
                var (etiquette, v) = Donnees[i];
                float x = zone.Left + i * barre + (barre - largBar) / 2;
                float yZero = Y(0), yv = Y(v);
                // The top is the smaller y of zero and the value, so negative bars hang below the
                // axis with the same absolute height.
                g.FillRectangle(pinceau, x, Math.Min(yZero, yv), largBar, Math.Abs(yv - yZero));
                var rZone = new Rectangle((int)(zone.Left + i * barre), 0, (int)barre, police.Height);
                // The value sits just above the bar's upper edge; for a negative bar that edge is
                // the zero line.
                rZone.Y = (int)Math.Min(yZero, yv) - police.Height - 1;
                if (AfficheValeurs) Texte(g, TexteValeur(v), police, rZone, gris, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                // The label rectangle is exactly one slot wide, and with no ellipsis flag, long
                // labels are cut at its edge.
                Texte(g, etiquette, police, new Rectangle((int)(zone.Left + i * barre), zone.Bottom + 3, (int)barre, hLabel),
                    gris, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            }
        }
        return bmp;
    }

    /// <summary>Plusieurs séries côte à côte : une catégorie par groupe de barres, une barre de chaque
    /// série par catégorie, et la légende des séries à droite.</summary>
    private Bitmap DessineSeries(int largeur, int hauteur)
    {
        var bmp = new Bitmap(largeur, hauteur, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(System.Drawing.Color.White);
        using var police = new Font("Segoe UI", 8f);
        var gris = System.Drawing.Color.FromArgb(93, 94, 94);

        // Unlike Dessine, an empty title reserves only a 4-pixel margin.
        int hTitre = Titre == "" ? 4 : PoliceTitre.Height + 6;
        if (Titre != "")
            Texte(g, Titre, PoliceTitre, new Rectangle(0, 2, largeur, hTitre), gris, TextFormatFlags.Top | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

        // All series are pooled, so every group shares one scale.
        var toutes = Series.SelectMany(se => se.Valeurs).ToList();
        decimal max = toutes.Count == 0 ? 0 : Math.Max(0, toutes.Max());
        decimal min = toutes.Count == 0 ? 0 : Math.Min(0, toutes.Min());
        decimal pas = Pas(max - min);
        decimal haut = pas == 0 ? 1 : Math.Ceiling(max / pas) * pas;
        decimal bas = pas == 0 ? 0 : Math.Floor(min / pas) * pas;
        if (haut == bas) haut = bas + 1;

        // la légende : une colonne à droite du graphique, une série par ligne
        int largLegende = 0;
        // The 26 pixels cover the 14-pixel swatch, the 4-pixel gap before the name, and a margin.
        if (Legende) foreach (var se in Series) largLegende = Math.Max(largLegende, TextRenderer.MeasureText(se.NomSerie, police).Width + 26);

        int largLabel = Math.Max(TextRenderer.MeasureText(Format(haut), police).Width,
                                  TextRenderer.MeasureText(Format(bas), police).Width) + 8;
        int hLabel = police.Height + 4;

        // Only half a font height is kept above the zone, since no value text is drawn over
        // grouped bars; the legend width comes off the right.
        var zone = new Rectangle(largLabel, hTitre + police.Height / 2 + 4, largeur - largLabel - 8 - largLegende, hauteur - hTitre - police.Height / 2 - 4 - hLabel - 4);
        float Y(decimal v) => zone.Bottom - (float)((v - bas) / (haut - bas)) * zone.Height;
        if (zone.Width <= 0 || zone.Height <= 0) return bmp;

        // At least one slot is used, so an empty Categories list still divides safely; no bars are
        // drawn then.
        int cats = Math.Max(1, Categories.Count);
        float catLarg = (float)zone.Width / cats;

        // quadrillage (lignes de l'échelle + séparateurs de catégories)
        using (var quad = new Pen(System.Drawing.Color.FromArgb(225, 225, 225)))
        {
            for (decimal v = bas; v <= haut + 0.0000001m && pas > 0; v += pas)
            {
                float y = Y(v);
                g.DrawLine(quad, zone.Left, y, zone.Right, y);
                Texte(g, Format(v), police, new Rectangle(0, (int)y - police.Height / 2, largLabel - 4, police.Height),
                    gris, TextFormatFlags.Right | TextFormatFlags.NoPrefix);
            }
            for (int i = 0; i <= cats; i++) g.DrawLine(quad, zone.Left + i * catLarg, zone.Top, zone.Left + i * catLarg, zone.Bottom);
        }
        using (var axe = new Pen(gris)) g.DrawLine(axe, zone.Left, Y(0), zone.Right, Y(0));

        float groupeLarg = catLarg * 0.8f;
        // Series.Count is at least 1 here, because Dessine only comes this way when Series is not
        // empty. Example: 100-pixel categories with 3 series give an 80-pixel group, 10-pixel
        // margins and 26.67-pixel bars.
        float barreLarg = Math.Max(1f, groupeLarg / Series.Count);

        for (int i = 0; i < Categories.Count; i++)
        {
            float gx = zone.Left + i * catLarg + (catLarg - groupeLarg) / 2;
            for (int s = 0; s < Series.Count; s++)
            {
                var (_, couleur, vals) = Series[s];
                if (i >= vals.Count) continue;
                float yZero = Y(0), yv = Y(vals[i]);
                using var pinceau = new SolidBrush(couleur);
                // One pixel is taken off each bar to leave a gap between neighbours, but no bar is
                // drawn narrower than 1 pixel.
                g.FillRectangle(pinceau, gx + s * barreLarg, Math.Min(yZero, yv), Math.Max(1f, barreLarg - 1), Math.Abs(yv - yZero));
            }
            Texte(g, Categories[i], police, new Rectangle((int)(zone.Left + i * catLarg), zone.Bottom + 3, (int)catLarg, hLabel),
                gris, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        }

        // légende des séries à droite
        if (Legende)
        {
            // The legend column is flush with the bitmap's right edge and starts level with the
            // zone's top; each row is one font height plus 4 pixels.
            int x = largeur - largLegende;
            int y = zone.Top;
            foreach (var se in Series)
            {
                using (var pinceau = new SolidBrush(se.Couleur)) g.FillRectangle(pinceau, x, y + 3, 14, 10);
                Texte(g, se.NomSerie, police, new Point(x + 18, y), gris, TextFormatFlags.NoPrefix);
                y += police.Height + 4;
            }
        }
        return bmp;
    }

    /// <summary>Le pas de l'échelle — 1, 2, 5 ou 10 fois une puissance de dix : des graduations
    /// rondes, environ cinq sur l'étendue.</summary>
    private static decimal Pas(decimal etendue)
    {
        // A zero or negative range yields a step of 1, so the callers' pas == 0 branches are not
        // reached.
        if (etendue <= 0) return 1;
        double brut = (double)etendue / 5;
        double dix = Math.Pow(10, Math.Floor(Math.Log10(brut)));
        double n = brut / dix;
        // Targets about five intervals. Example: a range of 59 gives 11.8, a power of ten of 10
        // and n = 1.18, so the step is 20. A range of 0.3 gives 0.06 and a power of 0.01, so n =
        // 6, which rounds up to 10 for a step of 0.1.
        return (decimal)((n <= 1 ? 1 : n <= 2 ? 2 : n <= 5 ? 5 : 10) * dix);
    }
}
