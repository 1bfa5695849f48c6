// Remplaçant (stubs/) de QuestPDF : document décrit par une fonction plutôt que par une classe.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>
/// Document dont les pages sont décrites par la fonction donnée à Create.
/// </summary>
public sealed class Document : IDocument
{
    private readonly Action<IDocumentContainer> _description;

    private Document(Action<IDocumentContainer> description)
    {
        _description = description;
    }

    public static Document Create(Action<IDocumentContainer> description) => new(description);

    public DocumentMetadata GetMetadata() => new();

    public DocumentSettings GetSettings() => DocumentSettings.Default;

    public void Compose(IDocumentContainer document) => _description(document);
}
