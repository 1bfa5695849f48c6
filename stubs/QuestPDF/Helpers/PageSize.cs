// Remplaçant (stubs/) de QuestPDF : format de page.
namespace QuestPDF.Helpers;

/// <summary>
/// Format de page en points.
/// </summary>
public sealed class PageSize(double largeur, double hauteur)
{
    internal double Largeur { get; } = largeur;
    internal double Hauteur { get; } = hauteur;

    /// <summary>
    /// Le même format couché : le grand côté en largeur.
    /// </summary>
    public PageSize Landscape() => new(Math.Max(Largeur, Hauteur), Math.Min(Largeur, Hauteur));
}
