// Remplaçant (stubs/) de QuestPDF : contrat d'un document (un état).
namespace QuestPDF.Infrastructure;

/// <summary>
/// Document à générer : ses métadonnées, ses réglages et la description de ses pages.
/// </summary>
public interface IDocument
{
    DocumentMetadata GetMetadata();
    DocumentSettings GetSettings();
    void Compose(IDocumentContainer document);
}
