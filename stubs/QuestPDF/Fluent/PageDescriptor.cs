// Remplaçant (stubs/) de QuestPDF : une suite de pages (format, marges, en-tête, contenu, pied).
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Rendu;

namespace QuestPDF.Fluent;

/// <summary>
/// Pages d'un même format : l'en-tête et le pied se répètent, le contenu se coupe d'une page à
/// l'autre.
/// </summary>
public sealed class PageDescriptor
{
    private PageSize _format = PageSizes.A4;
    private double _marge;
    private TextStyle _style = TextStyle.Default;
    private readonly Boite _entete = new(), _contenu = new(), _pied = new();
    private Contexte? _contexte;
    private List<Element> _morceaux = [];

    internal PageDescriptor()
    {
    }

    public void Size(PageSize format) => _format = format;

    public void Margin(float valeur, Unit unite = Unit.Point) => _marge = Conversions.Points(valeur, unite);

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => _style = style(_style);

    public IContainer Header() => _entete;

    public IContainer Content() => _contenu;

    public IContainer Footer() => _pied;

    private double Largeur => _format.Largeur - 2 * _marge;

    /// <summary>
    /// Coupe le contenu à la place que laissent l'en-tête et le pied ; rend le nombre de pages.
    /// </summary>
    internal int Coupe()
    {
        _contexte = new Contexte(_style) { Gfx = XGraphics.CreateMeasureContext(new XSize(_format.Largeur, _format.Hauteur), XGraphicsUnit.Point, XPageDirection.Downwards) };
        double place = _format.Hauteur - 2 * _marge - _entete.Hauteur(_contexte, Largeur) - _pied.Hauteur(_contexte, Largeur);
        _morceaux = _contenu.Coupe(_contexte, Largeur, place);
        return _morceaux.Count;
    }

    /// <summary>
    /// Dessine les pages coupées dans le PDF ; la première porte le numéro donné. Rend leur nombre.
    /// </summary>
    internal int Ecrit(PdfDocument pdf, int premiere, int total)
    {
        Contexte c = _contexte!;
        double hEntete = _entete.Hauteur(c, Largeur), hPied = _pied.Hauteur(c, Largeur);
        for (int i = 0; i < _morceaux.Count; i++)
        {
            PdfPage page = pdf.AddPage();
            page.Width = XUnit.FromPoint(_format.Largeur);
            page.Height = XUnit.FromPoint(_format.Hauteur);
            using XGraphics gfx = XGraphics.FromPdfPage(page);
            c.Gfx = gfx;
            c.Page = premiere + i;
            c.Total = total;
            _entete.Dessine(c, new XRect(_marge, _marge, Largeur, hEntete));
            _morceaux[i].Dessine(c, new XRect(_marge, _marge + hEntete, Largeur, _format.Hauteur - 2 * _marge - hEntete - hPied));
            _pied.Dessine(c, new XRect(_marge, _format.Hauteur - _marge - hPied, Largeur, hPied));
        }
        return _morceaux.Count;
    }
}
