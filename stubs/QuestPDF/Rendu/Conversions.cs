// Remplaçant (stubs/) de QuestPDF : unités, couleurs et partage des largeurs.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Rendu;

/// <summary>
/// Conversions communes à la mise en page.
/// </summary>
internal static class Conversions
{
    public static double Points(float valeur, Unit unite) => unite == Unit.Millimetre ? valeur * 72 / 25.4 : valeur;

    /// <summary>
    /// Couleur "#RRGGBB".
    /// </summary>
    public static XColor Couleur(string hexa)
    {
        int v = Convert.ToInt32(hexa.TrimStart('#'), 16);
        return XColor.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255);
    }

    /// <summary>
    /// Largeurs de colonnes : les fixes d'abord, le reste partagé entre les relatives au prorata.
    /// </summary>
    public static double[] Largeurs(IList<(double fixe, double part)> colonnes, double total)
    {
        double reste = total - colonnes.Sum(c => c.fixe);
        double parts = colonnes.Sum(c => c.part);
        return colonnes.Select(c => c.fixe + (parts > 0 ? Math.Max(reste, 0) * c.part / parts : 0)).ToArray();
    }
}
