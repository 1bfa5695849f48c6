// Remplaçant (stubs/) de QuestPDF : base des éléments mis en page (propre à ce remplaçant).
using PdfSharp.Drawing;
using QuestPDF.Rendu;

namespace QuestPDF.Infrastructure;

/// <summary>
/// Élément de la mise en page : il se mesure, se dessine et se coupe en morceaux d'une page.
/// </summary>
public abstract class Element
{
    private protected Element()
    {
    }

    /// <summary>
    /// Hauteur occupée sur la largeur donnée.
    /// </summary>
    internal abstract double Hauteur(Contexte c, double largeur);

    /// <summary>
    /// Largeur réellement prise sur celle offerte ; seul un texte en prend moins.
    /// </summary>
    internal virtual double Largeur(Contexte c, double offerte) => offerte;

    internal abstract void Dessine(Contexte c, XRect zone);

    /// <summary>
    /// Morceaux qui tiennent chacun dans la hauteur donnée ; seul un tableau se coupe.
    /// </summary>
    internal virtual List<Element> Coupe(Contexte c, double largeur, double hauteur) => [this];
}
