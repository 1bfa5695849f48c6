namespace ZalriTix.Commun;

/// <summary>
/// Feuille sur laquelle un état papier (IEtatPapier) se dessine. Aucun état ne l'utilise encore :
/// les états actuels passent par Impression.
/// </summary>
public sealed class Feuille
{
}
