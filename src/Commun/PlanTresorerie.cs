using System.Data;

namespace ZalriTix.Commun;

/// <summary>
/// Plan de trésorerie annuel des comptes retenus.
/// Tableau croisé du détail des opérations par sous-famille en ligne et par mois en
/// colonne, suivi du solde de fin de mois.
/// </summary>
public static class PlanTresorerie
{
    /// <summary>Nom des mois, en-têtes des colonnes du plan.</summary>
    public static readonly string[] NomsMois =
    [
        "Janvier", "Février", "Mars", "Avril", "Mai", "Juin",
        "Juillet", "Août", "Septembre", "Octobre", "Novembre", "Décembre"
    ];

    /// <summary>Type d'une ligne du plan.</summary>
    public enum TypeLigne
    {
        /// <summary>Ligne "Solde précédent".</summary>
        SoldePrecedent,
        /// <summary>Ligne de sous-famille de dépenses.</summary>
        Depense,
        /// <summary>Ligne "Total Dépenses".</summary>
        TotalDepenses,
        /// <summary>Ligne de sous-famille de revenus.</summary>
        Revenu,
        /// <summary>Ligne "Total Revenus".</summary>
        TotalRevenus,
        /// <summary>Ligne "Solde fin de mois".</summary>
        SoldeFin,
    }

    /// <summary>
    /// Une ligne du plan : ses montants par mois (indice 0..11 = janvier..décembre),
    /// son total de ligne et ses libellés.
    /// </summary>
    public sealed class Ligne
    {
        public TypeLigne Type;
        public string SousFamille = "";
        public string Mouvement = "";
        public readonly decimal[] Mois = new decimal[12];
        /// <summary>Total de ligne, nul pour les lignes de solde.</summary>
        public decimal? Total;
    }

    /// <summary>
    /// Calcule le plan de l'année pour les comptes retenus, sur les opérations
    /// retenues par le filtre.
    /// </summary>
    public static List<Ligne> Calcule(int annee, IReadOnlyCollection<long> comptes, Tresorerie.Filtre filtre)
    {
        // Only DC = 2 counts as income; any other value, including a null DC read as 0, counts as
        // spending.
        const int debit = 1, credit = 2;
        var plan = new List<Ligne>();
        // With no account the plan is empty, without even the balance lines, and no query is built
        // with an empty IN ().
        if (comptes.Count == 0)
        {
            return plan;
        }
        // Invariant culture writes the ids as plain digits with no group separators.
        string liste = string.Join(",", comptes.Select(c => c.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        DateTime debut = new(annee, 1, 1);
        // SUM over no row yields NULL, which Dec reads as 0.
        decimal soldeInitial = Dec(Bdd.Valeur(
            $"SELECT SUM(SOLDEINITIAL) FROM COMPTE WHERE IDCOMPTE IN ({liste})"));

        // Solde précédent du 1/1/{année} : solde initial des comptes + opérations
        // antérieures retenues par le filtre.
        decimal depenseAnterieure = 0, revenuAnterieur = 0;
        // Strictly before January 1: operations of the year itself go into the monthly detail, so
        // none is counted twice.
        var anterieures = Bdd.Requete(
            "SELECT O.DC, SUM(O.MONTANT) AS TOTAL FROM OPERATION O " +
            $"WHERE O.IDCOMPTE IN ({liste}) AND O.DATE_ < @D " +
            $"AND {filtre.Sql()} GROUP BY O.DC",
            ("@D", debut));
        foreach (DataRow a in anterieures.Rows)
        {
            if (Ent(a["DC"]) == credit)
            {
                revenuAnterieur += Dec(a["TOTAL"]);
            }
            else
            {
                depenseAnterieure += Dec(a["TOTAL"]);
            }
        }
        // Its months are filled only at the end, once the monthly totals are known.
        var soldePrecedent = new Ligne { Type = TypeLigne.SoldePrecedent, Mouvement = "Solde précédent" };
        plan.Add(soldePrecedent);

        // Total Dépenses et Total Revenus par mois, par sous-famille en ligne.
        var detail = Bdd.Requete(
            "SELECT O.DC, O.IDSOUSFAMILLE, S.SOUSFAMILLE, EXTRACT(MONTH FROM O.DATE_) AS M, SUM(O.MONTANT) AS TOTAL " +
            "FROM OPERATION O LEFT JOIN SOUSFAMILLE S ON S.IDSOUSFAMILLE = O.IDSOUSFAMILLE " +
            $"WHERE O.IDCOMPTE IN ({liste}) AND O.DATE_ BETWEEN @D1 AND @D2 AND {filtre.Sql()} " +
            "GROUP BY O.DC, O.IDSOUSFAMILLE, S.SOUSFAMILLE, EXTRACT(MONTH FROM O.DATE_)",
            ("@D1", debut), ("@D2", new DateTime(annee, 12, 31)));
        Ligne? totalDep = null, totalRev = null;
        // Spending is handled first, so spending lines and their total always come before income
        // lines.
        foreach (int dc in new[] { debit, credit })
        {
            // Une ligne par sous-famille, sans ses espaces de fin, classée par ordre
            // alphabétique insensible à la casse.
            var sousFamilles = detail.AsEnumerable()
                .Where(r => (Ent(r["DC"]) == credit ? credit : debit) == dc)
                .GroupBy(r => r["SOUSFAMILLE"] is DBNull ? "(sans sous-famille)" : Convert.ToString(r["SOUSFAMILLE"])!.Trim())
                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // A side with no operation gets no line and no total; its months then count as 0 in
            // the balance.
            if (sousFamilles.Count == 0)
            {
                continue;
            }
            // Total starts at 0, not null, because += on a null decimal? would stay null.
            var total = new Ligne
            {
                Type = dc == debit ? TypeLigne.TotalDepenses : TypeLigne.TotalRevenus,
                Mouvement = dc == debit ? "Total Dépenses" : "Total Revenus",
                Total = 0,
            };
            foreach (var groupe in sousFamilles)
            {
                var ligne = new Ligne
                {
                    Type = dc == debit ? TypeLigne.Depense : TypeLigne.Revenu,
                    SousFamille = groupe.Key,
                    Mouvement = dc == debit ? "Dépenses" : "Revenus",
                    Total = 0,
                };
                // A group can hold several rows: one per month, and also several subfamily ids
                // whose names match once trimmed; all add up in one line.
                foreach (DataRow r in groupe)
                {
                    int mois = Ent(r["M"]);
                    // A month outside 1..12, such as a null month read as 0, is skipped in both
                    // the line and the balance.
                    if (mois is < 1 or > 12)
                    {
                        continue;
                    }
                    decimal montant = Dec(r["TOTAL"]);
                    ligne.Mois[mois - 1] += montant;
                    ligne.Total += montant;
                    total.Mois[mois - 1] += montant;
                    total.Total += montant;
                }
                plan.Add(ligne);
            }
            plan.Add(total);
            if (dc == debit)
            {
                totalDep = total;
            }
            else
            {
                totalRev = total;
            }
        }

        // Solde de fin de mois cumulé :
        // soldes initiaux + revenus antérieurs - dépenses antérieures - total
        // dépenses du mois + total revenus du mois.
        var soldeFin = new Ligne { Type = TypeLigne.SoldeFin, Mouvement = "Solde fin de mois" };
        // Example: initial 1000, earlier income 500, earlier spending 200 gives a January opening
        // of 1300; with January income 100 and spending 50, January closes at 1350, which is
        // February's opening.
        decimal solde = soldeInitial + revenuAnterieur - depenseAnterieure;
        for (int m = 0; m < 12; m++)
        {
            soldePrecedent.Mois[m] = solde;
            solde += (totalRev?.Mois[m] ?? 0) - (totalDep?.Mois[m] ?? 0);
            soldeFin.Mois[m] = solde;
        }
        plan.Add(soldeFin);
        return plan;
    }

    private static decimal Dec(object? v) => v is null or DBNull ? 0 : Convert.ToDecimal(v);
    private static int Ent(object? v) => v is null or DBNull ? 0 : Convert.ToInt32(v);
}
