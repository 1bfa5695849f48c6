using System.Data;

namespace ZalriTix.Commun;

/// <summary>
/// Droits du collaborateur connecté, lus dans son groupware (une colonne par droit, 1 = accordé).
/// Sans groupware, le collaborateur est « Superviseur » : il a tous les droits.
/// </summary>
public static class Droits
{
    // These have no groupware column: they belong to supervisors who see every account, since a
    // collaborator limited to some accounts could otherwise reopen his own form and tick others.
    private static readonly string[] Superviseur = ["P_PERSONNE", "P_GROUPWARE", "P_PASSWORD"];

    /// <summary>Vrai si le droit est accordé ; sinon le collaborateur en est prévenu.</summary>
    public static bool Autorise(string code)
    {
        if (VerifGroupware(code)) return true;
        Outils.Info("Vous n'avez pas les droits nécessaires pour cette opération." + Environment.NewLine + Environment.NewLine
            + "Demandez à un Superviseur de les ajouter à votre groupware.");
        return false;
    }

    /// <summary>Vrai si le droit est accordé au collaborateur connecté (sans message).</summary>
    public static bool VerifGroupware(string code)
    {
        DataRow? personne = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Globales.gnUtilisateur);
        if (personne == null) return false;
        long groupware = personne["IDGROUPWARE"] is DBNull ? 0 : Convert.ToInt64(personne["IDGROUPWARE"]);
        if (Superviseur.Contains(code))
            return groupware == 0 && (personne["COMPTESLIMITES"] is DBNull || Convert.ToInt32(personne["COMPTESLIMITES"]) == 0);
        if (groupware == 0) return true;
        // A groupware that no longer exists grants nothing, as on the phone.
        DataRow? droits = Bdd.LitRecherchePremier("GROUPWARE", "IDGROUPWARE", groupware);
        return droits != null && droits[code] is not DBNull && Convert.ToInt32(droits[code]) == 1;
    }
}
