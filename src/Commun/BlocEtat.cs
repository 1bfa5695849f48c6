using System.Globalization;

namespace ZalriTix.Commun;

/// <summary>
/// Mise en forme commune aux états imprimés : culture française et montants.
/// </summary>
public static class BlocEtat
{
    /// <summary>
    /// Culture des nombres imprimés (espace entre les milliers, virgule décimale).
    /// </summary>
    public static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Montant à deux décimales avec séparateur de milliers, sans symbole : 1 234,50.
    /// </summary>
    public static string Montant(decimal montant) => montant.ToString("N2", Fr);
}
