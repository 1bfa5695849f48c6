// Remplaçant (stubs/) du point d'installation de la traduction des textes de la grille.
using System.Globalization;

namespace Syncfusion.Windows.Forms;

/// <summary>Traduction installée pour les textes que la grille affiche.</summary>
public static class LocalizationProvider
{
    /// <summary>Fournisseur des textes ; null : textes par défaut.</summary>
    public static ILocalizationProvider Provider { get; set; }

    /// <summary>
    /// An empty answer or no provider falls back to the grid's own default text.
    /// </summary>
    internal static string Texte(string nom, string defaut, object source)
    {
        string texte = Provider?.GetLocalizedString(CultureInfo.CurrentUICulture, nom, source);
        return string.IsNullOrEmpty(texte) ? defaut : texte;
    }
}
