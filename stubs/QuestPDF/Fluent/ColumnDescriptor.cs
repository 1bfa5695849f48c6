// Remplaçant (stubs/) de QuestPDF : éléments empilés.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;
using QuestPDF.Rendu;

namespace QuestPDF.Fluent;

/// <summary>
/// Emplacements empilés de haut en bas, chacun à sa hauteur.
/// </summary>
public sealed class ColumnDescriptor : Element
{
    private readonly List<Boite> _boites = [];

    internal ColumnDescriptor()
    {
    }

    public IContainer Item()
    {
        var b = new Boite();
        _boites.Add(b);
        return b;
    }

    internal override double Hauteur(Contexte c, double largeur) => _boites.Sum(b => b.Hauteur(c, largeur));

    internal override void Dessine(Contexte c, XRect zone)
    {
        double y = zone.Y;
        foreach (var b in _boites)
        {
            double h = b.Hauteur(c, zone.Width);
            b.Dessine(c, new XRect(zone.X, y, zone.Width, h));
            y += h;
        }
    }
}
