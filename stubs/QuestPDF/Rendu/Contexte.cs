// Remplaçant (stubs/) de QuestPDF : contexte de mise en page et de dessin d'une suite de pages.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Rendu;

/// <summary>
/// Surface de mesure ou de dessin en cours, style par défaut et numéros de page.
/// </summary>
internal sealed class Contexte(TextStyle style)
{
    private readonly Dictionary<(float, bool), XFont> _polices = [];

    public XGraphics Gfx = null!;
    public int Page;
    public int Total;

    /// <summary>
    /// Police du style par défaut, à la taille demandée ou à celle du style.
    /// </summary>
    public XFont Police(float? taille, bool gras)
    {
        var cle = (taille ?? style.Taille, gras);
        if (!_polices.TryGetValue(cle, out XFont? police))
        {
            police = new XFont(style.Famille, cle.Item1, gras ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            _polices[cle] = police;
        }
        return police;
    }
}
