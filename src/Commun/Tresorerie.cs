using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ZalriTix.Commun;

/// <summary>Fonctions métier de la trésorerie.</summary>
public static class Tresorerie
{
    /// <summary>Nombre d'opérations au-delà duquel la version DEMO refuse l'enregistrement.</summary>
    public const int DemoMaxOperations = 100;

    /// <summary>Nombre de comptes autorisés en version DEMO.</summary>
    public const int DemoMaxComptes = 2;

    /// <summary>Colonne NOTE lue en texte UTF8 limité à 2000 caractères.</summary>
    public const string NoteListe = "CAST(SUBSTRING(O.NOTE FROM 1 FOR 2000) AS VARCHAR(2000) CHARACTER SET UTF8) AS NOTE";

    /// <summary>True : couleurs des sous-familles affichées telles quelles.</summary>
    public static bool CouleursFranches;

    #region Outils privés

    /// <summary>
    /// Null and DBNull read as "", 0, 0m or false. Any non-null value that is not numeric makes
    /// Convert throw.
    /// </summary>
    private static string Txt(object? v) { return v == null || v is System.DBNull ? "" : System.Convert.ToString(v)!; }

    private static long Id(object? v) { return v == null || v is System.DBNull ? 0 : System.Convert.ToInt64(v); }

    private static decimal Dec(object? v) { return v == null || v is System.DBNull ? 0m : System.Convert.ToDecimal(v); }

    private static bool Vrai(object? v) { return v != null && !(v is System.DBNull) && System.Convert.ToInt32(v) != 0; }

    private static int Ent(object? v) { return v == null || v is System.DBNull ? 0 : System.Convert.ToInt32(v); }

    #endregion

    #region Lecture des opérations d'un compte

    /// <summary>Premier jour d'un mois.</summary>
    public static System.DateTime PremierJour(int annee, int mois)
    {
        // A month outside 1..12 throws.
        return new System.DateTime(annee, mois, 1);
    }

    /// <summary>
    /// Opérations d'un compte du mois demandé, filtrées par le filtre, triées
    /// comme WinDev (date, puis sens D/C, puis identifiant).
    /// </summary>
    public static System.Collections.Generic.List<Operation> OperationsMois(long idCompte, int annee, int mois, Filtre f)
    {
        System.DateTime d1 = PremierJour(annee, mois);
        // Last day of the month, e.g. 2024-02-01 gives 2024-02-29. DateDans stores dates without a
        // time, so the inclusive BETWEEN covers the whole month.
        System.DateTime d2 = d1.AddMonths(1).AddDays(-1);
        // The filter clause is built only from flags and numeric ids. Within a day, DC 1 rows sort
        // before DC 2 rows.
        System.Data.DataTable t = Bdd.Requete(
            "SELECT O.IDOPERATION, O.DATE_, O.MONTANT, O.LIBELLE, O.DC, "
            + NoteListe + ", O.POINTEE, O.SIMULATION, O.IDSIMULATION, O.IDABONNEMENT, "
            + "O.OPIMPORT, S.SOUSFAMILLE, S.COULTYPE, S.COULLIB, M.NOMMODEPAIEMENT, "
            + "SI.NOMSIMULATION, A.NOMABONNEMENT, "
            + "(SELECT COUNT(*) FROM DOCUMENT D WHERE D.IDOPERATION = O.IDOPERATION) AS NBDOC "
            + "FROM OPERATION O LEFT JOIN SOUSFAMILLE S ON S.IDSOUSFAMILLE = O.IDSOUSFAMILLE "
            + "LEFT JOIN MODEPAIEMENT M ON M.IDMODEPAIEMENT = O.IDMODEPAIEMENT "
            + "LEFT JOIN SIMULATION SI ON SI.IDSIMULATION = O.IDSIMULATION "
            + "LEFT JOIN ABONNEMENT A ON A.IDABONNEMENT = O.IDABONNEMENT "
            + "WHERE O.IDCOMPTE = @C AND O.DATE_ BETWEEN @D1 AND @D2 AND " + f.Sql() + " "
            + "ORDER BY O.DATE_, O.DC, O.IDOPERATION",
            ("@C", idCompte), ("@D1", d1), ("@D2", d2));

        System.Collections.Generic.List<Operation> lignes = new();
        foreach (System.Data.DataRow r in t.Rows)
        {
            lignes.Add(new Operation
            {
                Id = Id(r["IDOPERATION"]),
                Date = System.Convert.ToDateTime(r["DATE_"]),
                Montant = Dec(r["MONTANT"]),
                Libelle = Txt(r["LIBELLE"]).Trim(),
                DC = Ent(r["DC"]) == 2 ? 2 : 1,
                Note = Txt(r["NOTE"]).Trim(),
                Pointee = Vrai(r["POINTEE"]),
                Simulation = Vrai(r["SIMULATION"]),
                IdSimulation = Id(r["IDSIMULATION"]),
                IdAbonnement = Id(r["IDABONNEMENT"]),
                OpImport = Vrai(r["OPIMPORT"]),
                SousFamille = Txt(r["SOUSFAMILLE"]).Trim(),
                CoulType = Ent(r["COULTYPE"]),
                CoulLib = Ent(r["COULLIB"]),
                ModePaiement = Txt(r["NOMMODEPAIEMENT"]).Trim(),
                NomSimulation = Txt(r["NOMSIMULATION"]).Trim(),
                NomAbonnement = Txt(r["NOMABONNEMENT"]).Trim(),
                NbDocuments = Ent(r["NBDOC"])
            });
        }
        return lignes;
    }

    /// <summary>Cumul des dépenses et des recettes avant une date (report à nouveau).</summary>
    public static (decimal depenses, decimal recettes) CumulsAvant(long idCompte, System.DateTime avant, Filtre f)
    {
        // Strictly before the date, so the day itself is not carried over. No rows give (0, 0).
        // Groups of DC 1 totalling 120 and DC 2 totalling 500 give (120, 500).
        System.Data.DataTable t = Bdd.Requete(
            "SELECT O.DC, SUM(O.MONTANT) AS TOTAL FROM OPERATION O WHERE O.IDCOMPTE = @C"
            + " AND O.DATE_ < @D AND " + f.Sql() + " GROUP BY O.DC",
            ("@C", idCompte), ("@D", avant));
        decimal dep = 0, rec = 0;
        foreach (System.Data.DataRow r in t.Rows)
        {
            decimal total = Dec(r["TOTAL"]);
            if (Ent(r["DC"]) == 2) { rec += total; } else { dep += total; }
        }
        return (dep, rec);
    }

    /// <summary>Solde initial enregistré sur un compte.</summary>
    public static decimal SoldeInitial(long idCompte)
    {
        // A missing account or a null balance gives 0.
        return Dec(Bdd.Valeur("SELECT SOLDEINITIAL FROM COMPTE WHERE IDCOMPTE = @C", ("@C", idCompte)));
    }

    #endregion

    #region Version DEMO

    /// <summary>Nombre d'opérations de la base (0 = nouvelle installation).</summary>
    public static long NbOperations()
    {
        return System.Convert.ToInt64(Bdd.Valeur("SELECT COUNT(*) FROM OPERATION"));
    }

    /// <summary>Nombre de comptes de la base (seuil DEMO de WinDev).</summary>
    public static long NbComptes()
    {
        return System.Convert.ToInt64(Bdd.Valeur("SELECT COUNT(*) FROM COMPTE"));
    }

    /// <summary>
    /// True si la base atteint le seuil DEMO et que la licence n'est pas
    /// activée : l'enregistrement est alors refusé, comme WinDev.
    /// </summary>
    public static bool DemoBloqueOperation()
    {
        // An activated licence skips the count query. The limit is reached at 100 rows, so the
        // 101st entry is refused. The message is shown here before returning true.
        if (Globales.gbActivé || NbOperations() < DemoMaxOperations)
        {
            return false;
        }
        Outils.Info("Vous ne pouvez plus enregistrer dans cette version DEMO.");
        return true;
    }

    #endregion

    #region Ecritures sur la table OPERATION

    /// <summary>
    /// Pose la date d'une opération en gardant MOIS et ANNEE à jour : leurs
    /// colonnes sont redondantes de DATE_ dans ce schéma.
    /// </summary>
    public static void DateDans(System.Collections.Generic.Dictionary<string, object?> r, System.DateTime d)
    {
        // MOIS and ANNEE are zero-padded text, e.g. 5 March 2024 gives "03" and "2024". The time
        // part is dropped.
        r["DATE_"] = d.Date;
        r["MOIS"] = d.Month.ToString("00");
        r["ANNEE"] = d.Year.ToString("0000");
    }

    /// <summary>Glisser-déposer : la même opération, déplacée à une autre date ou d'un autre côté.</summary>
    public static void Deplace(long id, System.DateTime date, int dc)
    {
        // Only DC and the date columns change. Amount, tick and links stay as they are.
        System.Collections.Generic.Dictionary<string, object?> champs = new()
        {
            ["DC"] = dc
        };
        DateDans(champs, date);
        Bdd.Modifie("OPERATION", champs, "IDOPERATION", id);
    }

    /// <summary>Ctrl+V d'un glisser-déposé : duplique l'opération à sa nouvelle date. Renvoie l'identifiant créé.</summary>
    public static long Colle(long idSource, System.DateTime date, int dc, long idCompte)
    {
        // Returns 0 when the source no longer exists.
        System.Data.DataRow? src = Bdd.LitRecherchePremier("OPERATION", "IDOPERATION", idSource);
        if (src == null)
        {
            return 0;
        }
        // The copy keeps its simulation but starts unticked, not imported, and with no
        // subscription or transfer link.
        System.Collections.Generic.Dictionary<string, object?> champs = new()
        {
            ["MONTANT"] = src["MONTANT"],
            ["LIBELLE"] = src["LIBELLE"],
            ["DC"] = dc,
            ["NOTE"] = src["NOTE"],
            ["IDSOUSFAMILLE"] = src["IDSOUSFAMILLE"],
            ["IDCOMPTE"] = idCompte,
            ["IDSIMULATION"] = src["IDSIMULATION"],
            ["SIMULATION"] = src["SIMULATION"],
            ["IDABONNEMENT"] = System.DBNull.Value,
            ["POINTEE"] = 0,
            ["IDMODEPAIEMENT"] = src["IDMODEPAIEMENT"],
            ["OPDETRANSFERT"] = 0,
            ["IDOPORIGINETRASNFERT"] = System.DBNull.Value,
            ["IDCOMPTETRANSFERT"] = System.DBNull.Value,
            ["OPIMPORT"] = 0
        };
        DateDans(champs, date);
        return Bdd.AjouteId("OPERATION", champs, "IDOPERATION");
    }

    /// <summary>Coche/décoche le pointage d'une opération.</summary>
    public static void Pointe(long id, bool pointee)
    {
        Bdd.Execute("UPDATE OPERATION SET POINTEE = @P WHERE IDOPERATION = @ID", ("@P", pointee ? 1 : 0), ("@ID", id));
    }

    /// <summary>Supprime une opération (la confirmation est faite par l'appelant).</summary>
    public static void Supprime(long id)
    {
        Bdd.Execute("DELETE FROM OPERATION WHERE IDOPERATION = @ID", ("@ID", id));
    }

    /// <summary>Ligne de la table OPERATION (ou null).</summary>
    public static System.Data.DataRow? Lit(long id)
    {
        return Bdd.LitRecherchePremier("OPERATION", "IDOPERATION", id);
    }

    /// <summary>
    /// Crée le miroir d'un transfert sur le compte de destination
    /// (CreeMiroirLeTransfert de WinDev) : même date et montant, sens
    /// opposé, le miroir gardant le lien vers l'opération d'origine.
    /// </summary>
    public static void CreeMiroirTransfert(long idOrigine, long idCompteDestination, long idCompteOrigine)
    {
        // Returns silently if the origin is gone.
        System.Data.DataRow? o = Lit(idOrigine);
        if (o == null)
        {
            return;
        }
        // With a sub-family found, the mirror takes its label and payment mode. Otherwise it keeps
        // the origin's. DC 1 becomes 2, and any other value becomes 1.
        long idSous = Id(o["IDSOUSFAMILLE"]);
        System.Data.DataRow? sous = idSous != 0 ? Bdd.LitRecherchePremier("SOUSFAMILLE", "IDSOUSFAMILLE", idSous) : null;
        System.Collections.Generic.Dictionary<string, object?> champs = new()
        {
            ["IDCOMPTE"] = idCompteDestination,
            ["IDSIMULATION"] = o["IDSIMULATION"],
            ["SIMULATION"] = o["SIMULATION"],
            ["DC"] = Ent(o["DC"]) == 1 ? 2 : 1,
            ["IDSOUSFAMILLE"] = o["IDSOUSFAMILLE"],
            ["LIBELLE"] = sous != null ? sous["SOUSFAMILLE"] : o["LIBELLE"],
            ["IDMODEPAIEMENT"] = sous != null ? sous["IDMODEPAIEMENT"] : o["IDMODEPAIEMENT"],
            ["MONTANT"] = o["MONTANT"],
            ["NOTE"] = "",
            ["IDABONNEMENT"] = System.DBNull.Value,
            ["POINTEE"] = 0,
            ["OPDETRANSFERT"] = 1,
            ["IDOPORIGINETRASNFERT"] = idOrigine,
            ["IDCOMPTETRANSFERT"] = idCompteOrigine,
            ["OPIMPORT"] = 0
        };
        DateDans(champs, System.Convert.ToDateTime(o["DATE_"]));
        Bdd.Ajoute("OPERATION", champs);
    }

    #endregion

    #region Couleurs

    /// <summary>Couleur BGR de WinDev stockée dans la base, ou <paramref name="siVide"/> si la valeur est nulle.</summary>
    public static System.Drawing.Color Couleur(int valeur, System.Drawing.Color siVide)
    {
        // 0 means "no colour", so pure black is never used as a stored colour. The value is BGR:
        // 0x0000FF gives red.
        return valeur == 0 ? siVide : System.Drawing.ColorTranslator.FromWin32(valeur);
    }

    /// <summary>Convertit une couleur en couleur numérique BGR de WinDev.</summary>
    public static int VersWinDev(System.Drawing.Color c)
    {
        return System.Drawing.ColorTranslator.ToWin32(c);
    }

    /// <summary>Couleur de fond d'une ligne : couleur de la sous-famille, éclaircie tant que les couleurs franches sont désactivées.</summary>
    public static System.Drawing.Color Fond(int coulType)
    {
        // Without vivid colours, the colour moves 72% toward white. The default (159,177,196)
        // becomes (228,233,238).
        System.Drawing.Color c = Couleur(coulType, System.Drawing.Color.FromArgb(159, 177, 196));
        return CouleursFranches
            ? c
            : Melange(c, System.Drawing.Color.White, 0.72f);
    }

    /// <summary>Couleur du libellé de la ligne (couleur de la sous-famille, à défaut la couleur habituelle).</summary>
    public static System.Drawing.Color Texte(int coulLib, System.Drawing.Color habituelle)
    {
        // The sub-family text colour applies only in vivid mode and when it is non-zero.
        return CouleursFranches && coulLib != 0 ? Couleur(coulLib, habituelle) : habituelle;
    }

    /// <summary>Couleur du bord des cellules de la ligne, une nuance au-dessus de la couleur de la sous-famille.</summary>
    public static System.Drawing.Color Bord(int coulType)
    {
        System.Drawing.Color c = Couleur(coulType, System.Drawing.Color.FromArgb(125, 140, 156));
        // Luminance uses 0.299/0.587/0.114 weights. Colours above 0.7 are darkened by 45%, others
        // by 20%. The default (125,140,156) scores about 0.54 and becomes (100,112,124).
        float luminance = (0.299f * c.R + 0.587f * c.G + 0.114f * c.B) / 255f;
        return Melange(c, System.Drawing.Color.Black, luminance > 0.7f ? 0.45f : 0.2f);
    }

    /// <summary>Mélange deux couleurs (partB = 0 : couleur à A ; partB = 1 : couleur à B).</summary>
    public static System.Drawing.Color Melange(System.Drawing.Color a, System.Drawing.Color b, float partB)
    {
        // Components are truncated, not rounded, and alpha is always opaque. A partB outside 0..1
        // can push a component outside 0..255, and FromArgb then throws.
        return System.Drawing.Color.FromArgb(
            (int)(a.R + (b.R - a.R) * partB),
            (int)(a.G + (b.G - a.G) * partB),
            (int)(a.B + (b.B - a.B) * partB));
    }

    #endregion

    #region Mise en forme

    /// <summary>Montant formaté en français.</summary>
    public static string Montant(decimal m)
    {
        // Always French separators whatever the machine culture, e.g. 1234.5 becomes 1 234,50.
        return m.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));
    }

    #endregion

    /// <summary>Ligne d'opération, telle que calculée à l'affichage.</summary>
    public sealed class Operation
    {
        /// <summary>
        /// Plain fields, with strings defaulting to "" so rows never carry null text.
        /// </summary>
        public long Id;
        public System.DateTime Date;
        public decimal Montant;
        public string Libelle = "";
        public int DC;
        public string Note = "";
        public bool Pointee;
        public bool Simulation;
        public long IdSimulation;
        public long IdAbonnement;
        public bool OpImport;
        public string SousFamille = "";
        public int CoulType;
        public int CoulLib;
        public string ModePaiement = "";
        public string NomSimulation = "";
        public string NomAbonnement = "";
        public int NbDocuments;
    }

    /// <summary>Critères d'affichage des opérations.</summary>
    public sealed class Filtre
    {
        /// <summary>Opérations réelles (hors simulations).</summary>
        public bool Reelles = true;
        public bool QuePointees;
        /// <summary>Identifiants des simulations à afficher.</summary>
        public System.Collections.Generic.List<long> Simulations = new();

        /// <summary>Conditions SQL correspondant aux critères.</summary>
        public string Sql()
        {
            // The clauses are joined with OR. Reelles with simulations {3,7} gives
            // "(COALESCE(O.SIMULATION, 0) = 0 OR (O.SIMULATION = 1 AND O.IDSIMULATION IN (3,7)))".
            System.Collections.Generic.List<string> clauses = new();
            if (Reelles)
            {
                // A null SIMULATION counts as a real entry.
                clauses.Add("COALESCE(O.SIMULATION, 0) = 0");
            }
            if (Simulations.Count > 0)
            {
                clauses.Add("(O.SIMULATION = 1 AND O.IDSIMULATION IN ("
                    + string.Join(",", Simulations.Select(s => s.ToString(System.Globalization.CultureInfo.InvariantCulture))) + "))");
            }
            // With no clause, "1 = 0" matches nothing rather than everything. QuePointees is ANDed
            // onto the whole group.
            string base_ = clauses.Count == 0 ? "1 = 0" : "(" + string.Join(" OR ", clauses) + ")";
            return QuePointees ? base_ + " AND O.POINTEE = 1" : base_;
        }
    }
}
