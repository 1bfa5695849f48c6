// Remplaçant (stubs/) de QuestPDF : unités des longueurs.
namespace QuestPDF.Infrastructure;

/// <summary>
/// Unité d'une longueur passée aux marges, colonnes et espacements.
/// </summary>
public enum Unit
{
    Point,
    Millimetre
}
