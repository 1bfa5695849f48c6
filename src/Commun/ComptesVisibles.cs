using System.Data;

namespace ZalriTix.Commun;

/// <summary>
/// Comptes que le collaborateur connecté peut voir : tous, ou seulement ceux cochés dans sa fiche
/// (COMPTESLIMITES = 1, comptes dans COMPTEVISIBLE).
/// </summary>
public static class ComptesVisibles
{
    private static long _lusPour = -1;
    private static List<long>? _comptes;

    /// <summary>Comptes visibles ; null : tous.</summary>
    private static List<long>? Comptes
    {
        get
        {
            if (_lusPour == Globales.gnUtilisateur) return _comptes;
            _lusPour = Globales.gnUtilisateur;
            bool limites = Convert.ToInt32(Bdd.Valeur("SELECT COALESCE(COMPTESLIMITES, 0) FROM PERSONNE WHERE PECLEUNIK = @P",
                ("@P", _lusPour)) ?? 0) == 1;
            _comptes = limites
                ? Bdd.Requete("SELECT IDCOMPTE FROM COMPTEVISIBLE WHERE PECLEUNIK = @P", ("@P", _lusPour))
                    .Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).ToList()
                : null;
            return _comptes;
        }
    }

    /// <summary>Le collaborateur voit tous les comptes.</summary>
    public static bool Tous => Comptes == null;

    /// <summary>Le collaborateur voit ce compte.</summary>
    public static bool Voit(long idCompte) => Comptes?.Contains(idCompte) ?? true;

    /// <summary>" AND colonne IN (comptes visibles)", ou "" quand tous les comptes sont visibles.</summary>
    public static string Et(string colonne) =>
        Comptes is { } ids ? " AND " + colonne + " IN (" + (ids.Count == 0 ? "-1" : string.Join(", ", ids)) + ")" : "";

    /// <summary>Requête des comptes visibles par ordre alphabétique ; la condition en plus commence par " AND ".</summary>
    public static string Sql(string colonnes, string conditionEnPlus = "") =>
        "SELECT " + colonnes + " FROM COMPTE WHERE 1 = 1" + Et("IDCOMPTE") + conditionEnPlus + " ORDER BY " + Bdd.Alpha("NOMCOMPTE");

    /// <summary>Les comptes visibles seront relus (fiche du collaborateur modifiée).</summary>
    public static void Oublie() => _lusPour = -1;
}
