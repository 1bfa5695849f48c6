using ZalriTix.Commun;

namespace ZalriTix.Etats
{
    /// <summary>
    /// Contrat pour les etats imprimes.
    /// </summary>
    public interface IEtatPapier
    {
        /// <summary>
        /// Dessine l'etat sur la feuille.
        /// </summary>
        float Dessine(Feuille feuille);
    }
}
