// Remplaçant (stubs/) de QuestPDF : appels fluides qui remplissent un emplacement.
using QuestPDF.Infrastructure;
using QuestPDF.Rendu;

namespace QuestPDF.Fluent;

/// <summary>
/// Chaque décoration emboîte un nouvel emplacement dans le précédent et le rend ; Text, Row,
/// Column et Table y posent le contenu final.
/// </summary>
public static class ContainerExtensions
{
    private static Boite Emboite(IContainer c) => ((Boite)c).Pose(new Boite());

    public static IContainer Padding(this IContainer c, float valeur, Unit unite = Unit.Point)
    {
        var b = Emboite(c);
        b.Haut = b.Droite = b.Bas = b.Gauche = Conversions.Points(valeur, unite);
        return b;
    }

    public static IContainer PaddingBottom(this IContainer c, float valeur, Unit unite = Unit.Point)
    {
        var b = Emboite(c);
        b.Bas = Conversions.Points(valeur, unite);
        return b;
    }

    public static IContainer Background(this IContainer c, string couleur)
    {
        var b = Emboite(c);
        b.Fond = Conversions.Couleur(couleur);
        return b;
    }

    public static IContainer BorderLeft(this IContainer c, float epaisseur)
    {
        var b = Emboite(c);
        b.BordGauche = epaisseur;
        return b;
    }

    public static IContainer BorderBottom(this IContainer c, float epaisseur)
    {
        var b = Emboite(c);
        b.BordBas = epaisseur;
        return b;
    }

    /// <summary>
    /// Colore la bordure posée juste avant.
    /// </summary>
    public static IContainer BorderColor(this IContainer c, string couleur)
    {
        ((Boite)c).CouleurBord = Conversions.Couleur(couleur);
        return c;
    }

    public static IContainer AlignRight(this IContainer c) => Aligne(c, 1);

    public static IContainer AlignCenter(this IContainer c) => Aligne(c, 0.5);

    private static IContainer Aligne(IContainer c, double position)
    {
        var b = Emboite(c);
        b.Alignement = position;
        return b;
    }

    public static ITableCellContainer RowSpan(this ITableCellContainer c, uint lignes)
    {
        ((Boite)c).Lignes = (int)lignes;
        return c;
    }

    public static ITableCellContainer ColumnSpan(this ITableCellContainer c, uint colonnes)
    {
        ((Boite)c).Colonnes = (int)colonnes;
        return c;
    }

    public static TextBlockDescriptor Text(this IContainer c, string texte) => ((Boite)c).Pose(new TextBlockDescriptor(_ => texte ?? ""));

    public static void Text(this IContainer c, Action<TextDescriptor> description)
    {
        // This stub flattens every span into one plain string drawn with a single style. QuestPDF
        // keeps each span as its own run that can be styled on its own.
        var d = new TextDescriptor();
        description(d);
        ((Boite)c).Pose(new TextBlockDescriptor(contexte => string.Concat(d.Morceaux.Select(m => m(contexte)))));
    }

    public static void Row(this IContainer c, Action<RowDescriptor> description) => description(((Boite)c).Pose(new RowDescriptor()));

    public static void Column(this IContainer c, Action<ColumnDescriptor> description) => description(((Boite)c).Pose(new ColumnDescriptor()));

    public static void Table(this IContainer c, Action<TableDescriptor> description) => description(((Boite)c).Pose(new TableDescriptor()));
}
