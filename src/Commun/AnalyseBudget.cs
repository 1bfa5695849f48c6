/*
 * Builds the Budget/Actual rows for one budget name and year. Actual amounts are summed from the
 * checked accounts' entries by direction, sub-family and month, and are grouped into a dictionary.
 * Each budget line is then matched against that dictionary. Rows come out as expenses sorted by
 * sub-family, then an expense total, then revenues and a revenue total. A balance row is added
 * only when both sections exist.
 */
using System.Globalization;

namespace ZalriTix.Commun;

/// <summary>
/// Calcul du tableau Budget / Réalisé par sous-famille, pour les exports (PDF et tableur).
/// Sous-familles rattachées au nom de budget, réalisé issu des écritures des comptes cochés
/// (et du poste d'analyse le cas échéant), et classement des flux : dépenses d'abord, puis revenus.
/// </summary>
public static class AnalyseBudget
{
    /// <summary>
    /// The enum order matches the order in which Calcule emits rows.
    /// </summary>
    public enum TypeLigne { Depense, TotalDepenses, Revenu, TotalRevenus, Solde }

    public sealed class Ligne
    {
        public TypeLigne Type;
        public string SousFamille = "";
        public string Mouvement = "";                       // Dépense / Revenu / Total … / Solde
        /// <summary>
        /// Index 0 is January, so SQL month m is stored at index m-1.
        /// </summary>
        public readonly decimal[] Budget = new decimal[12];
        public readonly decimal[] Realise = new decimal[12];
        public decimal TotalBudget => Budget.Sum();
        public decimal TotalRealise => Realise.Sum();
        /// <summary>Pourcentage du réalisé par rapport au budget, ou null si le budget est nul.</summary>
        public static decimal? Pourcentage(decimal budget, decimal realise)
            => budget == 0 ? null : Math.Round(realise / budget * 100, 1);
    }

    public static List<Ligne> Calcule(long idNomBudget, int annee, Analyses.Criteres c)
    {
        var lignes = new List<Ligne>();
        // A zero id means no budget is chosen, so an empty list is returned without querying.
        if (idNomBudget == 0) return lignes;

        var lb = Bdd.Requete(
            "SELECT B.*, S.SOUSFAMILLE AS NOMSF FROM BUDGET B " +
            "LEFT JOIN SOUSFAMILLE S ON S.IDSOUSFAMILLE = B.IDSOUSFAMILLE WHERE B.IDNOMBUDGET = @N",
            ("@N", idNomBudget));

        // Réalisé par sens (dépenses 1 / revenus 2), sous-famille et mois
        var real = new Dictionary<(int DC, long Sf, int Mois), decimal>();
        // With no checked account, the dictionary stays empty, so every actual value is zero while
        // the budget rows still appear.
        if (c.Comptes.Count > 0)
        {
            string idList = string.Join(",", c.Comptes.Select(x => x.ToString(CultureInfo.InvariantCulture)));
            bool parPoste = c.IdPoste != 0;
            // When an analysis post is set, the join keeps only entries assigned to that post and
            // sums the post's amount instead of the whole entry amount.
            string montant = parPoste ? "P.MONTANT" : "O.MONTANT";
            string jointure = parPoste
                ? $"JOIN POSTE_ANALYSE_OPERATION P ON P.IDOPERATION = O.IDOPERATION AND P.IDPOSTE_ANALYSE = {c.IdPoste.ToString(CultureInfo.InvariantCulture)} "
                : "";
            var lr = Bdd.Requete(
                "SELECT O.DC, O.IDSOUSFAMILLE, EXTRACT(MONTH FROM O.DATE_) AS M, SUM(" + montant + ") AS TOTAL FROM OPERATION O " +
                jointure +
                "WHERE O.IDCOMPTE IN (" + idList + ") AND O.DATE_ BETWEEN @D1 AND @D2 " +
                "AND O.IDSOUSFAMILLE IS NOT NULL AND " + c.Filtre.Sql() + " " +
                "GROUP BY O.DC, O.IDSOUSFAMILLE, EXTRACT(MONTH FROM O.DATE_)",
                ("@D1", new DateTime(annee, 1, 1)), ("@D2", new DateTime(annee, 12, 31)));
            // Any DC other than 2 is keyed as expense (1), matching the sens values of the loop
            // below.
            foreach (System.Data.DataRow r in lr.Rows)
                real[((Ent(r["DC"]) == 2 ? 2 : 1), Convert.ToInt64(r["IDSOUSFAMILLE"]), Ent(r["M"]))] = Dec(r["TOTAL"]);
        }

        string[] moisCol = { "JANVIER", "FEVRIER", "MARS", "AVRIL", "MAI", "JUIN",
                             "JUILLET", "AOUT", "SEPTEMBRE", "OCTOBRE", "NOVEMBRE", "DECEMBRE" };
        Ligne? totalDep = null, totalRev = null;
        foreach (int sens in new[] { 1, 2 })   // dépenses puis revenus
        {
            var sous = new List<Ligne>();
            foreach (System.Data.DataRow r in lb.Rows)
            {
                // Only DEPREVTRANS 1 counts as expense; any other value, including null read as 0,
                // falls into the revenue section.
                int dep = Ent(r["DEPREVTRANS"]) == 1 ? 1 : 2;
                if (dep != sens) continue;
                // A null sub-family becomes 0, which never matches an actual key because the query
                // excludes entries without a sub-family.
                long sf = r["IDSOUSFAMILLE"] is DBNull ? 0 : Convert.ToInt64(r["IDSOUSFAMILLE"]);
                var l = new Ligne { Type = sens == 1 ? TypeLigne.Depense : TypeLigne.Revenu,
                                    Mouvement = sens == 1 ? "Dépense" : "Revenu",
                                    SousFamille = r["NOMSF"] is DBNull ? "" : Convert.ToString(r["NOMSF"])!.Trim() };
                for (int m = 0; m < 12; m++)
                {
                    l.Budget[m] = Dec(r[moisCol[m]]);
                    // The key uses m + 1 because SQL months run from 1 to 12; for example, March
                    // budget index 2 reads the key (sens, sf, 3).
                    l.Realise[m] = real.TryGetValue((sens, sf, m + 1), out var v) ? v : 0m;
                }
                sous.Add(l);
            }
            // A direction with no budget line adds neither rows nor total, which also suppresses
            // the balance row.
            if (sous.Count == 0) continue;
            sous.Sort((x, y) => string.Compare(x.SousFamille, y.SousFamille, StringComparison.CurrentCultureIgnoreCase));
            var tot = new Ligne { Type = sens == 1 ? TypeLigne.TotalDepenses : TypeLigne.TotalRevenus,
                                  Mouvement = sens == 1 ? "Total Dépenses" : "Total Revenus" };
            foreach (var l in sous)
            {
                for (int m = 0; m < 12; m++)
                {
                    tot.Budget[m] += l.Budget[m];
                    tot.Realise[m] += l.Realise[m];
                }
            }
            lignes.AddRange(sous);
            lignes.Add(tot);
            // Each total is kept so the balance can be computed once both directions are done.
            if (sens == 1) totalDep = tot; else totalRev = tot;
        }

        if (totalDep != null && totalRev != null)
        {
            var solde = new Ligne { Type = TypeLigne.Solde, Mouvement = "Solde total" };
            for (int m = 0; m < 12; m++)
            {
                // The balance is revenues minus expenses; for example, a revenue budget of 500 and
                // an expense budget of 300 give 200.
                solde.Budget[m] = totalRev.Budget[m] - totalDep.Budget[m];
                solde.Realise[m] = totalRev.Realise[m] - totalDep.Realise[m];
            }
            lignes.Add(solde);
        }

        return lignes;
    }
    /// <summary>
    /// Database nulls read as zero, so missing month columns or totals add nothing.
    /// </summary>
    private static decimal Dec(object? v) => v == null || v is DBNull ? 0m : Convert.ToDecimal(v);
    private static int Ent(object? v) => v == null || v is DBNull ? 0 : Convert.ToInt32(v);
}
