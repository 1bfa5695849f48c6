using System.Collections.Generic;
using System.Data;

namespace ZalriTix.Commun;

/// <summary>
/// Les écritures automatiques d'un abonnement :
///   - seules les dates où l'écriture n'existe pas encore sont créées ;
///   - la création s'arrête à la fin de l'abonnement ;
///   - les écritures déjà pointées ne sont pas modifiées.
/// </summary>
public static class Abonnements
{
///<summary>Les libellés des fréquences dans leur ordre (colonne FREQUENCE).</summary>
public static readonly string[] Frequences =
[
    "", "Tous les jours", "Tous les 2 jours", "Tous les 3 jours", "Tous les 4 jours",
    "Tous les 5 jours", "Tous les 6 jours", "Toutes les semaines", "Toutes les 2 semaines",
    "Toutes les 3 semaines", "Toutes les 4 semaines", "Tous les mois", "Tous les 2 mois",
    "Tous les 3 mois", "Tous les 4 mois", "Tous les 5 mois", "Tous les 6 mois",
    "Tous les 7 mois", "Tous les 8 mois", "Tous les 9 mois", "Tous les 10 mois",
    "Tous les 11 mois", "Tous les ans", "Tous les 2 ans", "Tous les 3 ans"
];

/// <summary>
/// Builds the ID/NOM list for a selection control. Index 0 of Frequences is empty, so rows start at
/// ID 1, and each ID is the value stored in FREQUENCE.
/// </summary>
public static DataTable TableFrequences()
{
    DataTable t = new DataTable();
    t.Columns.Add("ID", typeof(long));
    t.Columns.Add("NOM", typeof(string));
    for (int i = 1; i < Frequences.Length; i++) t.Rows.Add(i, Frequences[i]);
    return t;
}

/// <summary>Les dates produites depuis "debut" jusqu'à "fin" incluses.</summary>
public static IEnumerable<DateTime> Dates(DateTime debut, DateTime fin, int frequence, bool dernierJourMois)
{
    debut = debut.Date;
    fin = fin.Date;
    // Codes 1 to 7 step by that many days, and codes 8 to 10 step by 14, 21 or 28 days. Any other
    // code gives 0 days.
    int jours = frequence is >= 1 and <= 7 ? frequence : frequence switch { 8 => 14, 9 => 21, 10 => 28, _ => 0 };
    // Codes 11 to 21 give 1 to 11 months, and 22 to 24 give 12, 24 or 36 months. A code outside 1
    // to 24 gets neither and yields no date.
    int mois = frequence is >= 11 and <= 21 ? frequence - 10
             : frequence is >= 22 and <= 24 ? (frequence - 21) * 12 : 0;
    if (jours > 0)
    {
        for (DateTime d = debut; d <= fin; d = d.AddDays(jours)) yield return d;
        yield break;
    }
    if (mois == 0) yield break;
    for (int i = 0; ; i++)
    {
        // Each date is computed from the start, not from the previous date, so a clamped month
        // does not drift. Monthly from 31 January gives 29 February in a leap year, then 31 March.
        DateTime d = debut.AddMonths(i * mois);
        // The first date stays the start date itself; only the later dates move to the last day of
        // their month.
        if (i > 0 && dernierJourMois) d = new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
        if (d > fin) yield break;
        yield return d;
    }
}

/// <summary>
/// Crée les écritures manquantes de l'abonnement, à partir de la première date possible ;
/// "apres" ne garde que les dates strictement postérieures (modification : ne pas réécrire
/// ce qui va être modifié). Rien n'est écrit si l'abonnement est déjà couvert.
/// Renvoie false si la limite d'écritures est atteinte (démo).
/// </summary>
public static bool CreeEcritures(long idAbonnement, DateTime? apres = null)
{
    DataRow r = Bdd.LitRecherchePremier("ABONNEMENT", "IDABONNEMENT", idAbonnement);
    // A missing subscription, or one without a start or an end, has nothing to create and counts
    // as success.
    if (r == null || r["DATEDEBUT"] is DBNull || r["DATEFIN"] is DBNull) return true;
    // Dates that already have an entry are skipped, so repeated calls never create duplicates.
    HashSet<DateTime> dates = new HashSet<DateTime>(
        Bdd.Requete("SELECT DATE_ FROM OPERATION WHERE IDABONNEMENT = @A", ("@A", idAbonnement))
            .Rows.Cast<DataRow>().Where(x => !(x["DATE_"] is DBNull)).Select(x => Convert.ToDateTime(x["DATE_"]).Date));
    // Count of all entries, read only when the product is not activated.
    long nb = Globales.gbActivé ? 0 : Tresorerie.NbOperations();
    bool simulation = Ent(r["SIMULATION"]) == 1;
    foreach (DateTime d in Dates(Convert.ToDateTime(r["DATEDEBUT"]), Convert.ToDateTime(r["DATEFIN"]),
                                 Ent(r["FREQUENCE"]), Ent(r["DERNIERJOURMOIS"]) == 1))
    {
        if (dates.Contains(d)) continue;
        if (apres != null && d <= apres.Value.Date) continue;
        // Without activation, creation stops once 100 entries exist. Entries written earlier in
        // this loop stay written.
        if (!Globales.gbActivé && nb > 99) return false;
        var v = new Dictionary<string, object?>
        {
            ["DC"] = Ent(r["DC"]) == 2 ? 2 : 1,
            ["IDABONNEMENT"] = idAbonnement,
            ["IDCOMPTE"] = r["IDCOMPTE"],
            ["IDSOUSFAMILLE"] = r["IDSOUSFAMILLE"],
            ["LIBELLE"] = Bdd.CoupePourColonne("OPERATION", "LIBELLE", Convert.ToString(r["NOMABONNEMENT"])!.Trim()),
            ["MONTANT"] = r["MONTANT"] is DBNull ? 0m : r["MONTANT"],
            ["NOTE"] = "",
            ["SIMULATION"] = simulation ? 1 : 0,
            ["IDSIMULATION"] = simulation && Id(r["IDSIMULATION"]) != 0 ? r["IDSIMULATION"] : DBNull.Value,
            ["IDMODEPAIEMENT"] = r["IDMODEPAIEMENT"],
            ["OPDETRANSFERT"] = 0,
            ["IDOPORIGINETRASNFERT"] = DBNull.Value,
            ["IDCOMPTETRANSFERT"] = DBNull.Value,
            ["OPIMPORT"] = 0,
            ["POINTEE"] = 0
        };
        Tresorerie.DateDans(v, d);
        Bdd.Ajoute("OPERATION", v);
        // The set and the counter follow each insert, so the limit check above also counts entries
        // created in this call.
        dates.Add(d);
        nb++;
    }
    return true;
}

///<summary>
/// Répercute dans les écritures non pointées à partir de "dateEffet" une modification
/// d'abonnement : montant, famille, mode. Si la fin recule, les écritures non pointées et
/// sans document au-delà de la nouvelle fin sont supprimées ; si elle est prolongée, les
/// écritures manquantes sont créées.
/// </summary>
public static bool ReporteModification(long idAbonnement, DateTime dateEffet,
                                       DateTime ancienneFin)
{
    DataRow? r = Bdd.LitRecherchePremier("ABONNEMENT", "IDABONNEMENT", idAbonnement);
    if (r == null) return true;
    // Reconciled entries and those dated before dateEffet keep their old amount, family and mode.
    Bdd.Execute("UPDATE OPERATION SET MONTANT = @M, IDSOUSFAMILLE = @S, IDMODEPAIEMENT = @P "
              + "WHERE IDABONNEMENT = @A AND DATE_ >= @D AND COALESCE(POINTEE, 0) = 0",
              ("@M", r["MONTANT"]), ("@S", r["IDSOUSFAMILLE"]), ("@P", r["IDMODEPAIEMENT"]),
              ("@A", idAbonnement), ("@D", dateEffet.Date));
    // Without an end, as CreeEcritures takes it, there is nothing to delete or create.
    if (r["DATEFIN"] is DBNull) return true;
    DateTime nouvelleFin = Convert.ToDateTime(r["DATEFIN"]).Date;
    // The comparison uses dates only, so an unchanged end neither deletes nor creates. Entries
    // linked to a document survive a shortened end. An extended end only adds dates after the old
    // end.
    if (nouvelleFin < ancienneFin.Date)
    {
        // Fin reculée : les écritures au-delà de la nouvelle fin deviennent en trop.
        Bdd.Execute("DELETE FROM OPERATION WHERE IDABONNEMENT = @A AND DATE_ > @F "
                  + "AND COALESCE(POINTEE, 0) = 0 "
                  + "AND NOT EXISTS (SELECT 1 FROM DOCUMENT D WHERE D.IDOPERATION = OPERATION.IDOPERATION)",
                  ("@A", idAbonnement), ("@F", nouvelleFin));
    }
    else if (nouvelleFin > ancienneFin.Date)
    {
        // Fin prolongée : des dates nouvelles apparaissent jusqu'à la nouvelle fin.
        return CreeEcritures(idAbonnement, apres: ancienneFin);
    }
    return true;
}

/// <summary>
/// Null or DBNull reads as 0. A missing FREQUENCE therefore gives no date, and a missing DC gives
/// 1.
/// </summary>
private static int Ent(object? v) => v is not null and not DBNull ? Convert.ToInt32(v) : 0;
private static long Id(object? v) => v is not null and not DBNull ? Convert.ToInt64(v) : 0;
}
