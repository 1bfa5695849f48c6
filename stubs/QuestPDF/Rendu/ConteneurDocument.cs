// Remplaçant (stubs/) de QuestPDF : les pages décrites par un document.
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Rendu;

/// <summary>
/// Recueille les descriptions de pages lors de Compose.
/// </summary>
internal sealed class ConteneurDocument : IDocumentContainer
{
    public readonly List<PageDescriptor> Pages = [];

    public void Page(Action<PageDescriptor> description)
    {
        var page = new PageDescriptor();
        description(page);
        Pages.Add(page);
    }
}
