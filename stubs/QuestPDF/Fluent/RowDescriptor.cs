// Remplaçant (stubs/) de QuestPDF : éléments côte à côte, de largeur fixe ou relative.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;
using QuestPDF.Rendu;

namespace QuestPDF.Fluent;

/// <summary>
/// Ligne d'emplacements côte à côte ; les largeurs fixes sont servies d'abord.
/// </summary>
public sealed class RowDescriptor : Element
{
    private readonly List<(double fixe, double part)> _largeurs = [];
    private readonly List<Boite> _boites = [];

    internal RowDescriptor()
    {
    }

    public IContainer ConstantItem(float taille, Unit unite = Unit.Point) => Ajoute(Conversions.Points(taille, unite), 0);

    public IContainer RelativeItem(float taille = 1) => Ajoute(0, taille);

    private Boite Ajoute(double fixe, double part)
    {
        _largeurs.Add((fixe, part));
        var b = new Boite();
        _boites.Add(b);
        return b;
    }

    internal override double Hauteur(Contexte c, double largeur)
    {
        double[] l = Conversions.Largeurs(_largeurs, largeur);
        return _boites.Select((b, i) => b.Hauteur(c, l[i])).DefaultIfEmpty(0).Max();
    }

    internal override void Dessine(Contexte c, XRect zone)
    {
        double[] l = Conversions.Largeurs(_largeurs, zone.Width);
        double x = zone.X;
        for (int i = 0; i < _boites.Count; i++)
        {
            _boites[i].Dessine(c, new XRect(x, zone.Y, l[i], zone.Height));
            x += l[i];
        }
    }
}
