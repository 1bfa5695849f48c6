using System.Data;
using System.Globalization;
using System.IO;

namespace ZalriTix.Commun;

/// <summary>
/// Analyses des écritures : répartition par sous-famille, famille ou mode de paiement,
/// comparaison sur cinq années, et détail sur douze mois glissants. Les écritures retenues
/// dépendent de la liste des comptes cochés et, le cas échéant, du poste d'analyse actif.
/// </summary>
public static class Analyses
{
    /// <summary>Axe de regroupement et de couleur du diagramme.</summary>
    public enum Regroupement { SousFamille, Famille, ModePaiement }
    /// <summary>Famille de mouvement sélectionnée pour le détail sur douze mois glissants.</summary>
    public enum Selection { Type, Famille, SousFamille }
    /// <summary>
    /// Critères communs aux requêtes d'analyse : liste des comptes cochés, poste d'analyse optionnel,
    /// exclusion des transferts et filtre des écritures.
    /// </summary>
    public sealed class Criteres
    {
        /// <summary>
        /// An empty list makes every query return an empty table.
        /// </summary>
        public List<long> Comptes = new();
        /// <summary>
        /// Zero means no analysis item is selected. Otherwise only the amounts assigned to that
        /// item are summed.
        /// </summary>
        public long IdPoste;
        public bool SansTransferts;
        public Tresorerie.Filtre Filtre = new();
    }
    /// <summary>Montant d'une part ou barre du diagramme, avec la couleur de la sous-famille.</summary>
    public sealed class Valeur
    {
        public string Nom = "";
        public int Couleur;
        public decimal Montant;
    }
    /// <summary>Répartition par famille de mouvement pour une période et des critères donnés.</summary>
    public static List<Valeur> Repartition(Regroupement r, DateTime debut, DateTime fin, int sens, Criteres c)
    {
        string champs, groupe;
        switch (r)
        {
            case Regroupement.SousFamille:
                // MAX is needed because COULTYPE is outside the GROUP BY, and each group holds a
                // single sub-family.
                champs = "S.SOUSFAMILLE AS NOM, MAX(S.COULTYPE) AS COUL";
                groupe = "S.IDSOUSFAMILLE, S.SOUSFAMILLE";
                break;
            case Regroupement.Famille:
                champs = "F.FAMILLE AS NOM, 0 AS COUL";
                groupe = "F.IDFAMILLE, F.FAMILLE";
                break;
            default:
                champs = "M.NOMMODEPAIEMENT AS NOM, 0 AS COUL";
                groupe = "M.IDMODEPAIEMENT, M.NOMMODEPAIEMENT";
                break;
        }
        var t = Requete(champs, groupe, debut, fin, sens, c,
                        c.SansTransferts ? " AND COALESCE(F.DEPREVTRANS, 1) <> 3" : "");
        string vide = r == Regroupement.SousFamille ? "(sans sous-famille)"
            : r == Regroupement.Famille ? "(sans famille)" : "(sans mode de paiement)";
        return t.Rows.Cast<DataRow>()
            .Select(x => new Valeur
            {
                Nom = x["NOM"] is DBNull ? vide : Convert.ToString(x["NOM"])!.Trim(),
                Couleur = Ent(x["COUL"]),
                Montant = Dec(x["TOTAL"])
            })
            .Where(v => v.Montant != 0)
            .OrderByDescending(v => v.Montant)
            .ToList();
    }
    /// <summary>
    /// Cinq périodes décalées d'un an, jusqu'à la période courante.
    /// Renvoie la liste des catégories et, pour chaque période, les montants alignés sur ces
    /// catégories (zéro là où la catégorie est absente de la période).
    /// </summary>
    public static (List<string> Categories, List<(string Periode, decimal[] Montants)> Series) Comparaison5Ans(
        Regroupement r, DateTime debut, DateTime fin, int sens, Criteres c)
    {
        var periodes = new List<(string Titre, List<Valeur> Donnees)>();
        // n runs from -4 to 0, which gives five periods with the oldest first. A period in year Y
        // starts the list at Y-4.
        for (int n = -4; n <= 0; n++)
        {
            var a = debut.AddYears(n);
            var b = fin.AddYears(n);
            periodes.Add((a.ToString("dd/MM/yyyy") + " au " + b.ToString("dd/MM/yyyy"), Repartition(r, a, b, sens, c)));
        }
        // Categories are the union over all five periods, so every series array has the same
        // length and order.
        var categories = periodes.SelectMany(a => a.Donnees.Select(v => v.Nom))
            .Distinct().OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        var series = periodes.Select(a => (a.Titre,
            categories.Select(n => a.Donnees.FirstOrDefault(v => v.Nom == n)?.Montant ?? 0).ToArray())).ToList();
        return (categories, series);
    }
    /// <summary>Douze mois glissants se terminant au mois donné, pour une famille de mouvement.</summary>
    public static List<(string Mois, decimal Montant)> DouzeMois(int annee, int mois, Selection s, long id, int sens, Criteres c)
    {
        DateTime fin = new(annee, mois, DateTime.DaysInMonth(annee, mois));
        // The start is the first day of the month eleven months earlier. Ending in March covers
        // April of the previous year through that March.
        DateTime debut = new DateTime(annee, mois, 1).AddMonths(-11);
        string condition = s == Selection.Famille ? "S.IDFAMILLE = " + id.ToString(CultureInfo.InvariantCulture)
            : s == Selection.SousFamille ? "O.IDSOUSFAMILLE = " + id.ToString(CultureInfo.InvariantCulture)
            : "F.DEPREVTRANS = " + id.ToString(CultureInfo.InvariantCulture);
        var t = Requete("EXTRACT(YEAR FROM O.DATE_) AS A, EXTRACT(MONTH FROM O.DATE_) AS M",
                        "EXTRACT(YEAR FROM O.DATE_), EXTRACT(MONTH FROM O.DATE_)", debut, fin, sens, c,
                        " AND " + condition);
        var sortie = new List<(string, decimal)>();
        // One entry is added per month even when the query has no row for it, so the list always
        // has twelve items.
        for (DateTime d = debut; d <= fin; d = d.AddMonths(1))
        {
            var r = t.Rows.Cast<DataRow>().FirstOrDefault(x => Ent(x["A"]) == d.Year && Ent(x["M"]) == d.Month);
            sortie.Add((d.ToString("MM/yyyy"), r == null ? 0 : Dec(r["TOTAL"])));
        }
        return sortie;
    }
    /// <summary>
    /// Requête d'agrégation des écritures d'un sens sur la période, portant sur les comptes cochés
    /// et, le cas échéant, sur les montants affectés au poste d'analyse.
    /// </summary>
    private static System.Data.DataTable Requete(string champs, string groupe, DateTime debut, DateTime fin, int sens,
        Criteres c, string condition = "")
    {
        // The empty table carries every column the callers read, so they need no special case.
        if (c.Comptes.Count == 0)
            return new System.Data.DataTable { Columns = { "NOM", "COUL", "A", "M", "TOTAL" } };
        string idList = string.Join(",", c.Comptes.Select(x => x.ToString(CultureInfo.InvariantCulture)));
        bool parPoste = c.IdPoste != 0;
        string montant = parPoste ? "P.MONTANT" : "O.MONTANT";
        string jointure = parPoste
            ? $"JOIN POSTE_ANALYSE_OPERATION P ON P.IDOPERATION = O.IDOPERATION AND P.IDPOSTE_ANALYSE = {c.IdPoste.ToString(CultureInfo.InvariantCulture)} "
            : "";
        return Bdd.Requete(
            "SELECT " + champs + ", SUM(" + montant + ") AS TOTAL FROM OPERATION O " +
            jointure +
            "LEFT JOIN SOUSFAMILLE S ON S.IDSOUSFAMILLE = O.IDSOUSFAMILLE " +
            "LEFT JOIN FAMILLE F ON F.IDFAMILLE = S.IDFAMILLE " +
            "LEFT JOIN MODEPAIEMENT M ON M.IDMODEPAIEMENT = O.IDMODEPAIEMENT " +
            "WHERE O.IDCOMPTE IN (" + idList + ") AND O.DC = @DC AND O.DATE_ BETWEEN @D1 AND @D2 " +
            "AND " + c.Filtre.Sql() + condition + " GROUP BY " + groupe,
            ("@DC", sens), ("@D1", debut.Date), ("@D2", fin.Date));
    }
    private static decimal Dec(object? v) => v == null || v is DBNull ? 0m : Convert.ToDecimal(v);
    private static int Ent(object? v) => v == null || v is DBNull ? 0 : Convert.ToInt32(v);

    private static string FichierReglage => Path.Combine(Globales.RepDossier, "PERIODE.INI");

    /// <summary>
    /// Les opérations de transfert entre comptes sont-elles écartées des calculs d'analyse ?
    /// Mémorisée dans le dossier, sous la section LASTVALUES_ANALYSE de PERIODE.INI ; vrai par défaut.
    /// </summary>
    public static bool SansTransfertsRegle
    {
        // Anything other than "0", a missing key included, means transfers are excluded. With no
        // folder the setting is always on.
        get => Globales.RepDossier == "" || Outils.IniLit("LASTVALUES_ANALYSE", "SansTransferts", "", FichierReglage).Trim() != "0";
        set { if (Globales.RepDossier != "") Outils.IniEcrit("LASTVALUES_ANALYSE", "SansTransferts", value ? "1" : "0", FichierReglage); }
    }
}
