// Remplaçant (stubs/) de QuestPDF : ce que Compose remplit.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

/// <summary>
/// Reçoit les pages décrites par un document.
/// </summary>
public interface IDocumentContainer
{
    /// <summary>
    /// Décrit une suite de pages de même format, qui se prolonge tant que le contenu déborde.
    /// </summary>
    void Page(Action<PageDescriptor> description);
}
