// Remplaçant (stubs/) de QuestPDF : métadonnées écrites dans le PDF.
namespace QuestPDF.Infrastructure;

/// <summary>
/// Titre et créateur inscrits dans les propriétés du PDF.
/// </summary>
public sealed class DocumentMetadata
{
    public string Title { get; set; } = "";
    public string Creator { get; set; } = "";
}
