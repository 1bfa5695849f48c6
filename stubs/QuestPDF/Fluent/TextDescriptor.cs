// Remplaçant (stubs/) de QuestPDF : texte fait de morceaux, dont les numéros de page.
using QuestPDF.Rendu;

namespace QuestPDF.Fluent;

/// <summary>
/// Morceaux d'un texte d'une ligne ; les numéros de page ne sont connus qu'au dessin.
/// </summary>
public sealed class TextDescriptor
{
    internal readonly List<Func<Contexte, string>> Morceaux = [];

    public void Span(string texte) => Morceaux.Add(_ => texte);

    public void CurrentPageNumber() => Morceaux.Add(c => c.Page.ToString());

    public void TotalPages() => Morceaux.Add(c => c.Total.ToString());
}
