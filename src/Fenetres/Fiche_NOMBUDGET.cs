/*
 * Budget-name form built on FicheNomTexte, keyed by IDNOMBUDGET, editing NOMBUDGET and OBSERVATION
 * and requiring a name.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

public class Fiche_NOMBUDGET : FicheNomTexte
{
    public Fiche_NOMBUDGET(string mode, long id)
        : base("Gestion des descriptifs de budget", "NOMBUDGET", "IDNOMBUDGET",
               "NOMBUDGET", "Nom", "OBSERVATION", "Observation",
               "Vous devez donner un nom à votre budget.",
               mode, id) { }
}
