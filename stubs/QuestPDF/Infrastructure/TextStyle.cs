// Remplaçant (stubs/) de QuestPDF : style de texte par défaut d'une page.
namespace QuestPDF.Infrastructure;

/// <summary>
/// Police et taille par défaut ; chaque modification rend un nouveau style.
/// </summary>
public sealed class TextStyle
{
    internal string Famille { get; init; } = "Arial";
    internal float Taille { get; init; } = 12;

    internal static TextStyle Default => new();
}
