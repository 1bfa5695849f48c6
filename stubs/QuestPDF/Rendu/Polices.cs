// Remplaçant (stubs/) de QuestPDF : polices fournies à PDFsharp.
using PdfSharp.Fonts;

namespace QuestPDF.Rendu;

/// <summary>
/// Donne à PDFsharp une police normale et une grasse pour toute famille demandée : Arial sous
/// Windows ; ailleurs Liberation Sans si elle est installée, sinon DejaVu Sans (fonts-dejavu-core).
/// </summary>
internal sealed class Polices : IFontResolver
{
    // Liberation Sans has Arial's widths, so the fixed columns of the reports fit as they were drawn;
    // DejaVu Sans is about a tenth wider.
    private static readonly string[] Fichiers = Environment.OSVersion.Platform == PlatformID.Win32NT
        ? [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arialbd.ttf")]
        : File.Exists("/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf")
            ? ["/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf"]
            : ["/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"];

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new(isBold ? "gras" : "normale");

    public byte[] GetFont(string faceName) => File.ReadAllBytes(Fichiers[faceName == "gras" ? 1 : 0]);
}
