// Remplaçant (stubs/) de QuestPDF : modification du style de texte par défaut.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>
/// Chaque appel rend une copie modifiée du style.
/// </summary>
public static class TextStyleExtensions
{
    public static TextStyle FontFamily(this TextStyle style, string famille) => new() { Famille = famille, Taille = style.Taille };

    public static TextStyle FontSize(this TextStyle style, float taille) => new() { Famille = style.Famille, Taille = taille };
}
