// Remplaçant (stubs/) du contrat de traduction des textes de la grille.
using System.Globalization;

namespace Syncfusion.Windows.Forms;

/// <summary>Fournit le texte affiché pour un nom de ressource de la grille.</summary>
public interface ILocalizationProvider
{
    /// <summary>Texte traduit de <paramref name="name"/>, ou chaîne vide pour garder le texte par défaut.</summary>
    string GetLocalizedString(CultureInfo culture, string name, object obj);
}
