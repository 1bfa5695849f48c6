// Remplaçant (stubs/) de QuestPDF : génération du PDF avec PDFsharp.
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;
using QuestPDF.Rendu;

namespace QuestPDF.Fluent;

/// <summary>
/// Écrit un document en PDF : toutes les pages sont coupées avant d'être dessinées, pour que
/// chacune connaisse le nombre total de pages.
/// </summary>
public static class GenerateExtensions
{
    static GenerateExtensions()
    {
        if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new Polices();
    }

    public static void GeneratePdf(this IDocument document, string chemin)
    {
        var conteneur = new ConteneurDocument();
        document.Compose(conteneur);
        DocumentMetadata meta = document.GetMetadata();
        using var pdf = new PdfDocument();
        pdf.Info.Title = meta.Title;
        pdf.Info.Creator = meta.Creator;
        int total = conteneur.Pages.Sum(p => p.Coupe());
        int premiere = 1;
        foreach (PageDescriptor p in conteneur.Pages) premiere += p.Ecrit(pdf, premiere, total);
        pdf.Save(chemin);
    }
}
