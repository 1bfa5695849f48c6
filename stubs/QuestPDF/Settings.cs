// Remplaçant (stubs/) de QuestPDF : réglages globaux (la licence n'est qu'un réglage ici).
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>
/// Réglages globaux de la bibliothèque.
/// </summary>
public static class Settings
{
    /// <summary>
    /// Licence déclarée. Rien ne la lit dans ce remplaçant.
    /// </summary>
    public static LicenseType? License { get; set; }
}
