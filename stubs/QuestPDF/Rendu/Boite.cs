// Remplaçant (stubs/) de QuestPDF : emplacement décoré (marges, fond, bordures, alignement).
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Rendu;

/// <summary>
/// Emplacement qui porte au plus une décoration et un élément ; chaque appel fluide en emboîte un
/// nouveau dans le précédent. Dans un tableau, il est aussi la cellule et porte son étendue.
/// </summary>
internal sealed class Boite : Element, ITableCellContainer
{
    public Element? Contenu;
    public double Haut, Droite, Bas, Gauche;
    public XColor? Fond;
    public double BordGauche, BordBas;
    public XColor CouleurBord = XColors.Black;
    /// <summary>
    /// 0 à gauche, 0,5 au centre, 1 à droite ; sans valeur, le contenu prend toute la largeur.
    /// </summary>
    public double? Alignement;
    public int Lignes = 1, Colonnes = 1;

    public T Pose<T>(T element) where T : Element
    {
        Contenu = element;
        return element;
    }

    internal override double Hauteur(Contexte c, double largeur) => Haut + Bas + (Contenu?.Hauteur(c, largeur - Gauche - Droite) ?? 0);

    internal override double Largeur(Contexte c, double offerte) => Contenu == null ? offerte : Gauche + Droite + Contenu.Largeur(c, offerte - Gauche - Droite);

    internal override void Dessine(Contexte c, XRect zone)
    {
        if (Fond.HasValue) c.Gfx.DrawRectangle(new XSolidBrush(Fond.Value), zone);
        if (Contenu != null)
        {
            double largeur = zone.Width - Gauche - Droite;
            double prise = Alignement.HasValue ? Contenu.Largeur(c, largeur) : largeur;
            Contenu.Dessine(c, new XRect(zone.X + Gauche + (largeur - prise) * (Alignement ?? 0), zone.Y + Haut, prise, zone.Height - Haut - Bas));
        }
        if (BordGauche > 0) c.Gfx.DrawLine(new XPen(CouleurBord, BordGauche), zone.Left, zone.Top, zone.Left, zone.Bottom);
        if (BordBas > 0) c.Gfx.DrawLine(new XPen(CouleurBord, BordBas), zone.Left, zone.Bottom, zone.Right, zone.Bottom);
    }

    /// <summary>
    /// Chaque morceau du contenu garde les décorations de la boîte.
    /// </summary>
    internal override List<Element> Coupe(Contexte c, double largeur, double hauteur)
    {
        if (Contenu == null) return [this];
        return Contenu.Coupe(c, largeur - Gauche - Droite, hauteur - Haut - Bas).Select(Element (morceau) =>
        {
            var copie = (Boite)MemberwiseClone();
            copie.Contenu = morceau;
            return copie;
        }).ToList();
    }
}
