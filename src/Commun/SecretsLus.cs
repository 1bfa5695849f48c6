using System.Security.Cryptography;

namespace ZalriTix.Commun
{
    /// <summary>
    /// Accès aux secrets embarqués dans les DLL officielles SelviVia.
    /// </summary>
    public static class SecretsLus
    {
        /// <summary>
        /// Récupère une clé secrète par son nom.
        /// </summary>
        public static string Lit(string nom)
        {
            // How a name is looked up, and what comes back for an unknown one, is left to
            // SecretsDll.
            return SecretsDll.Lit(nom);
        }
    }
}
