// Remplaçant (stubs/) de QuestPDF : formats de page nommés.
namespace QuestPDF.Helpers;

/// <summary>
/// Formats de page usuels.
/// </summary>
public static class PageSizes
{
    /// <summary>
    /// 210 × 297 mm, debout.
    /// </summary>
    public static PageSize A4 => new(595.28, 841.89);
}
