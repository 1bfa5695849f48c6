// Remplaçant (stubs/) de QuestPDF : bloc de texte (taille, gras, couleur), coupé aux espaces.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;
using QuestPDF.Rendu;

namespace QuestPDF.Fluent;

/// <summary>
/// Texte d'un emplacement. Il passe à la ligne aux espaces ; un mot plus large que la place est
/// coupé où il déborde.
/// </summary>
public sealed class TextBlockDescriptor : Element
{
    // Read while drawing, so that a page number is known by then.
    private readonly Func<Contexte, string> _texte;
    private float? _taille;
    private bool _gras;
    private XColor _couleur = XColors.Black;

    internal TextBlockDescriptor(Func<Contexte, string> texte)
    {
        _texte = texte;
    }

    public TextBlockDescriptor Bold()
    {
        _gras = true;
        return this;
    }

    public TextBlockDescriptor FontSize(float taille)
    {
        _taille = taille;
        return this;
    }

    public TextBlockDescriptor FontColor(string couleur)
    {
        // Only the last six hex digits count in this stub, so the alpha of an eight-digit colour
        // is dropped. QuestPDF applies that transparency.
        _couleur = Conversions.Couleur(couleur);
        return this;
    }

    private List<string> Lignes(Contexte c, double largeur)
    {
        XFont police = c.Police(_taille, _gras);
        var lignes = new List<string>();
        foreach (string paragraphe in _texte(c).Replace("\r", "").Split('\n'))
        {
            string ligne = "";
            foreach (string mot in paragraphe.Split(' '))
            {
                string essai = ligne.Length == 0 ? mot : ligne + " " + mot;
                if (c.Gfx.MeasureString(essai, police).Width <= largeur)
                {
                    ligne = essai;
                    continue;
                }
                if (ligne.Length > 0) lignes.Add(ligne);
                ligne = mot;
                while (ligne.Length > 1 && c.Gfx.MeasureString(ligne, police).Width > largeur)
                {
                    int n = ligne.Length - 1;
                    while (n > 1 && c.Gfx.MeasureString(ligne.Substring(0, n), police).Width > largeur) n--;
                    lignes.Add(ligne.Substring(0, n));
                    ligne = ligne.Substring(n);
                }
            }
            lignes.Add(ligne);
        }
        return lignes;
    }

    internal override double Hauteur(Contexte c, double largeur) => Lignes(c, largeur).Count * c.Police(_taille, _gras).GetHeight();

    internal override double Largeur(Contexte c, double offerte)
    {
        XFont police = c.Police(_taille, _gras);
        return Lignes(c, offerte).Max(l => c.Gfx.MeasureString(l, police).Width);
    }

    internal override void Dessine(Contexte c, XRect zone)
    {
        XFont police = c.Police(_taille, _gras);
        double y = zone.Y;
        foreach (string ligne in Lignes(c, zone.Width))
        {
            c.Gfx.DrawString(ligne, police, new XSolidBrush(_couleur), zone.X, y, XStringFormats.TopLeft);
            y += police.GetHeight();
        }
    }
}
