// Remplaçant (stubs/) de QuestPDF : réglages d'un document (seul le jeu par défaut existe).
namespace QuestPDF.Infrastructure;

/// <summary>
/// Réglages de génération ; les états n'utilisent que ceux par défaut.
/// </summary>
public sealed class DocumentSettings
{
    public static DocumentSettings Default => new();
}
