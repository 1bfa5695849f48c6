// Remplaçant (stubs/) de QuestPDF : colonnes d'un tableau.
using QuestPDF.Infrastructure;
using QuestPDF.Rendu;

namespace QuestPDF.Fluent;

/// <summary>
/// Colonnes d'un tableau, de largeur fixe ou relative, dans l'ordre.
/// </summary>
public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly List<(double fixe, double part)> Colonnes = [];

    public void ConstantColumn(float largeur, Unit unite = Unit.Point) => Colonnes.Add((Conversions.Points(largeur, unite), 0));

    public void RelativeColumn(float largeur = 1) => Colonnes.Add((0, largeur));
}
