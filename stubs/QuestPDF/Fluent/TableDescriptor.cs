// Remplaçant (stubs/) de QuestPDF : tableau dont l'en-tête se répète et qui se coupe entre ses lignes.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;
using QuestPDF.Rendu;

namespace QuestPDF.Fluent;

/// <summary>
/// Tableau rempli cellule par cellule, ligne après ligne. Il se coupe entre deux lignes quand la
/// page est pleine, et chaque page reprend l'en-tête.
/// </summary>
public sealed class TableDescriptor : Element
{
    private readonly TableColumnsDefinitionDescriptor _colonnes = new();
    private readonly TableCellDescriptor _entete = new();
    private readonly List<Boite> _corps = [];
    private Grille? _grilleEntete, _grilleCorps;
    private double _largeur = -1;

    internal TableDescriptor()
    {
    }

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> definition) => definition(_colonnes);

    public void Header(Action<TableCellDescriptor> entete) => entete(_entete);

    public ITableCellContainer Cell()
    {
        var b = new Boite();
        _corps.Add(b);
        return b;
    }

    /// <summary>
    /// Place et mesure les cellules pour cette largeur (une fois : elle ne change pas d'une page à l'autre).
    /// </summary>
    private void Prepare(Contexte c, double largeur)
    {
        if (largeur == _largeur) return;
        double[] l = Conversions.Largeurs(_colonnes.Colonnes, largeur);
        _grilleEntete = new Grille(c, _entete.Cellules, l);
        _grilleCorps = new Grille(c, _corps, l);
        _largeur = largeur;
    }

    internal override double Hauteur(Contexte c, double largeur)
    {
        Prepare(c, largeur);
        return _grilleEntete!.Hauteurs.Sum() + _grilleCorps!.Hauteurs.Sum();
    }

    internal override void Dessine(Contexte c, XRect zone) => new Morceau(this, 0, int.MaxValue).Dessine(c, zone);

    internal override List<Element> Coupe(Contexte c, double largeur, double hauteur)
    {
        Prepare(c, largeur);
        List<double> h = _grilleCorps!.Hauteurs;
        double place = hauteur - _grilleEntete!.Hauteurs.Sum();
        var morceaux = new List<Element>();
        int debut = 0;
        do
        {
            // At least one row a page, even one taller than the page, so that the cut always ends.
            int fin = debut + 1;
            double prise = h.Count > 0 ? h[debut] : 0;
            while (fin < h.Count && prise + h[fin] <= place) prise += h[fin++];
            morceaux.Add(new Morceau(this, debut, fin));
            debut = fin;
        } while (debut < h.Count);
        return morceaux;
    }

    /// <summary>
    /// L'en-tête et les lignes debut à fin (exclue) du corps.
    /// </summary>
    private sealed class Morceau(TableDescriptor table, int debut, int fin) : Element
    {
        internal override double Hauteur(Contexte c, double largeur)
        {
            table.Prepare(c, largeur);
            return table._grilleEntete!.Hauteurs.Sum() + table._grilleCorps!.Total(debut, fin);
        }

        internal override void Dessine(Contexte c, XRect zone)
        {
            table.Prepare(c, zone.Width);
            table._grilleEntete!.Dessine(c, zone.X, zone.Y, 0, int.MaxValue);
            table._grilleCorps!.Dessine(c, zone.X, zone.Y + table._grilleEntete.Hauteurs.Sum(), debut, fin);
        }
    }
}
