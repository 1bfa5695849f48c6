// Remplaçant (stubs/) de QuestPDF : cellule de tableau (voir RowSpan / ColumnSpan).
namespace QuestPDF.Infrastructure;

/// <summary>
/// Emplacement d'une cellule de tableau, qui peut s'étendre sur plusieurs lignes ou colonnes.
/// </summary>
public interface ITableCellContainer : IContainer
{
}
