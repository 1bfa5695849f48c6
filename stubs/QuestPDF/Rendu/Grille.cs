// Remplaçant (stubs/) de QuestPDF : placement des cellules d'un tableau et hauteur de ses lignes.
using PdfSharp.Drawing;

namespace QuestPDF.Rendu;

/// <summary>
/// Cellules placées ligne par ligne dans la première place libre, en tenant compte de leur étendue,
/// puis hauteur de chaque ligne.
/// </summary>
internal sealed class Grille
{
    private readonly List<(Boite boite, int ligne, int colonne)> _places = [];
    private readonly double[] _x;

    public readonly List<double> Hauteurs = [];

    public Grille(Contexte c, List<Boite> cellules, double[] largeurs)
    {
        int n = largeurs.Length;
        _x = new double[n + 1];
        for (int j = 0; j < n; j++) _x[j + 1] = _x[j] + largeurs[j];

        var prises = new HashSet<(int, int)>();
        int ligne = 0, colonne = 0;
        foreach (var b in cellules)
        {
            int k = Math.Min(b.Colonnes, n);
            while (colonne + k > n || Enumerable.Range(colonne, k).Any(j => prises.Contains((ligne, j))))
            {
                if (colonne + k > n) { ligne++; colonne = 0; }
                else colonne++;
            }
            for (int i = 0; i < b.Lignes; i++)
                for (int j = 0; j < k; j++) prises.Add((ligne + i, colonne + j));
            _places.Add((b, ligne, colonne));
            colonne += k;
        }

        int nbLignes = prises.Count == 0 ? 0 : prises.Max(p => p.Item1) + 1;
        Hauteurs.AddRange(new double[nbLignes]);
        foreach (var (b, l, col) in _places.Where(p => p.boite.Lignes == 1))
            Hauteurs[l] = Math.Max(Hauteurs[l], b.Hauteur(c, Largeur(b, col)));
        // A cell spanning rows only grows the last of them, if the rows are not tall enough already.
        foreach (var (b, l, col) in _places.Where(p => p.boite.Lignes > 1))
        {
            int fin = l + b.Lignes;
            double manque = b.Hauteur(c, Largeur(b, col)) - Hauteurs.Skip(l).Take(b.Lignes).Sum();
            if (manque > 0) Hauteurs[fin - 1] += manque;
        }
    }

    private double Largeur(Boite b, int colonne) => _x[Math.Min(colonne + b.Colonnes, _x.Length - 1)] - _x[colonne];

    public double Total(int debut, int fin) => Hauteurs.Skip(debut).Take(fin - debut).Sum();

    /// <summary>
    /// Dessine les cellules qui commencent entre les lignes debut et fin, à partir de (x, y).
    /// </summary>
    public void Dessine(Contexte c, double x, double y, int debut, int fin)
    {
        foreach (var (b, l, col) in _places.Where(p => p.ligne >= debut && p.ligne < fin))
        {
            b.Dessine(c, new XRect(x + _x[col], y + Total(debut, l), Largeur(b, col), Total(l, Math.Min(l + b.Lignes, fin))));
        }
    }
}
