/*
 * A ribbon button that paints itself at a fixed 64 by 56 size: a large symbol in the upper area
 * and its caption in a strip along the bottom. Mouse enter and leave set the hover flag and call
 * Invalidate, so OnPaint redraws with the darker background.
 */
namespace ZalriTix.Commun;

/// <summary>Bouton du ruban : un grand symbole au-dessus de son libellé.</summary>
public class BoutonRuban : Button
{
    private readonly string _glyphe;
    private bool _survol;
    private static readonly Font PoliceGlyphe = new("Segoe UI Symbol", 15f);

    public BoutonRuban(string glyphe, string texte)
    {
        _glyphe = glyphe;
        Text = texte;
        Size = new Size(64, 56);
        BackColor = Color.White;
        Font = Theme.Police;
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { _survol = true; Invalidate(); base.OnMouseEnter(e); }

    protected override void OnMouseLeave(EventArgs e) { _survol = false; Invalidate(); base.OnMouseLeave(e); }

    /// <summary>Dessiné entièrement ici : fond (plus sombre au survol), symbole, libellé ; grisé si inactif.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        // The hover background applies only while the button is enabled, so a disabled button
        // keeps its own BackColor even under the mouse.
        e.Graphics.Clear(_survol && Enabled ? Look.FondTitre : BackColor);
        var couleur = Enabled ? Look.TexteTitre : Theme.Bordure;
        // The symbol area is the height minus 22 pixels. At 56 pixels high it runs from y 2 to 36,
        // and the caption strip starts at 34.
        TextRenderer.DrawText(e.Graphics, _glyphe, PoliceGlyphe, new Rectangle(0, 2, Width, Height - 22), couleur,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(0, Height - 22, Width, 20), couleur,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
    }
}
