// Remplaçant (stubs/) de QuestPDF : cellules de l'en-tête d'un tableau.
using QuestPDF.Infrastructure;
using QuestPDF.Rendu;

namespace QuestPDF.Fluent;

/// <summary>
/// Cellules de l'en-tête, répété en haut de chaque page.
/// </summary>
public sealed class TableCellDescriptor
{
    internal readonly List<Boite> Cellules = [];

    public ITableCellContainer Cell()
    {
        var b = new Boite();
        Cellules.Add(b);
        return b;
    }
}
