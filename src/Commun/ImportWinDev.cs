/*
 * Copies a set of exported per-table files into an empty Firebird database and writes a text
 * report of what was loaded, repaired or refused. Importe checks that OPERATION has no rows and
 * that every expected CSV is present, then hands over to ImporteFichiers. ImporteFichiers empties
 * the tables, reads column types and foreign keys from the system tables, and loads each table in
 * the order given by TablesAImporter through ImporteTable, which converts every field with
 * Convertit. The cles and clesMaj dictionaries carry the key values inserted so far from one table
 * to the next, so parents must be loaded before children. Identity counters and index statistics
 * are then brought up to date. ImporteEasySolde joins the same path after turning spreadsheet
 * files into semicolon CSV files in a temporary folder.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Commun;

/// <summary>
/// Reprise des données d'une base SelviVia Trésorerie WinDev : une extraction CSV par table
/// relue ici et insérée dans la base Telralor, table par table dans l'ordre
/// des clés étrangères, puis remise à niveau des compteurs et des statistiques d'index.
/// </summary>
public static class ImportWinDev
{
    /// <summary>
    /// Report file names; EcritCompteRendu writes them in the source folder, or in the temp folder
    /// when that write fails.
    /// </summary>
    public const string NomCompteRendu = "Import_donnees_WinDev.txt";
    public const string NomCompteRenduEasySolde = "Import_donnees_EasySolde.txt";
    /// <summary>
    /// Cap on the detail messages kept per table; any message past it only increments
    /// DetailsNonNotes.
    /// </summary>
    private const int MaxDetailsParTable = 30;

    /// <summary>
    /// Fallback culture for numbers written with a comma as the decimal separator, tried after the
    /// invariant culture fails.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Tables propres à la version C# : elles ne sont jamais importées.</summary>
    public static readonly HashSet<string> TablesCSharpSeul = new(StringComparer.OrdinalIgnoreCase)
    {
        "VERROU", "TELEPHONE", "PARAMTEL", "DOCUMENT", "PARAMDOSSIER", "POSTECONNECTE", "GROUPWARE", "PERSONNE", "COMPTEVISIBLE",
    };

    /// <summary>Tables propres à Telralor (vins).</summary>
    public static readonly HashSet<string> TablesTelralorSeul = new(StringComparer.OrdinalIgnoreCase)
    {
        "APPELLATION", "CEPAGE", "CLASSEMENT", "COULEUR", "CRITIQUE_PRODUIT", "DEGRE", "DOMAINE", "FORMAT",
        "METS", "MILLESIME", "NOMPLANSALLE", "NOM_CRITIQUE", "PARAMETRAGE_VERRE", "PAYS", "PLANSALLE",
        "PRODUIT_CEPAGE", "PRODUIT_METS", "REGION", "SALLES", "SOUSREGION", "VERRE",
    };

    /// <summary>Tables à importer, dans l'ordre du script (clés étrangères).</summary>
    public static List<string> TablesAImporter() =>
        ScriptBase.Tables.Select(t => t.Table).Where(t => !TablesCSharpSeul.Contains(t)).ToList();

    /// <summary>
    /// Per-table tally. Every record counted in Lues ends in Importees or Rejetees unless an
    /// exception other than FbException ends the import. Casse, LiensVides, Coupees and
    /// ValeursInvalides count repairs to single values, so one record can add to several of them
    /// and still be imported.
    /// </summary>
    public sealed class BilanTable
    {
        public string Table = "";
        public int Lues;
        public int Importees;
        public int Rejetees;
        public int LiensVides;
        public int Casse;
        public int Coupees;
        public int ValeursInvalides;
        public readonly List<string> Details = [];
        internal int DetailsNonNotes;

        /// <summary>
        /// Keeps the first MaxDetailsParTable messages only; the report then prints the overflow
        /// count as "... et N autre(s)".
        /// </summary>
        internal void Note(string texte)
        {
            if (Details.Count < MaxDetailsParTable)
            {
                Details.Add(texte);
            }
            else
            {
                DetailsNonNotes++;
            }
        }
    }

    /// <summary>
    /// Reussi is only a test on Erreur being empty. The totals are summed over Tables each time
    /// they are read.
    /// </summary>
    public sealed class Resultat
    {
        public readonly List<BilanTable> Tables = [];
        public readonly List<string> Remarques = [];
        public string Erreur = "";
        public string FichierCompteRendu = "";

        public bool Reussi => Erreur == "";
        public int TotalImportees => Tables.Sum(t => t.Importees);
        public int TotalRejetees => Tables.Sum(t => t.Rejetees);
    }

    /// <summary>
    /// Column description from RDB$FIELDS: Type is the field type code used by TypeParametre and
    /// Convertit, Echelle the scale (non-zero for exact numbers with decimals), Longueur the
    /// character length (0 when none), Identite true when RDB$IDENTITY_TYPE is not null.
    /// </summary>
    private sealed class Colonne
    {
        public string Nom = "";
        public int Type;
        public int SousType;
        public int Echelle;
        public int Longueur;
        public bool Identite;
    }

    /// <summary>
    /// One column of a foreign key with the column it references; a key over several columns yields
    /// one Lien per column.
    /// </summary>
    private sealed class Lien
    {
        public string Colonne = "";
        public string TableLiee = "";
        public string ColonneLiee = "";
    }

    /// <summary>Vrai si le dossier ne contient aucune table propre à Telralor (extraction Boutilog).</summary>
    public static bool ExportBoutilog(string dossier)
    {
        // File names are compared without regard to case, so pays.csv counts as PAYS.
        Dictionary<string, string> fichiers = FichiersCsv(dossier);
        return !TablesTelralorSeul.Any(fichiers.ContainsKey);
    }

    /// <summary>Fichiers du script qui manquent dans le dossier (tables propres à Telralor exclues).</summary>
    public static List<string> FichiersManquants(string dossier)
    {
        // A missing folder gives an empty dictionary, so every table is then reported as missing.
        Dictionary<string, string> presents = FichiersCsv(dossier);
        // When no table specific to Telralor is present, those tables are not required. Otherwise
        // all script tables are.
        bool boutilog = !TablesTelralorSeul.Any(presents.ContainsKey);
        // Names come back with ".csv" appended, in script order, ready for the error message in
        // Importe.
        return TablesAImporter()
            .Where(t => !presents.ContainsKey(t) && (!boutilog || !TablesTelralorSeul.Contains(t)))
            .Select(t => t + ".csv").ToList();
    }

    /// <summary>
    /// Maps each file name without extension to its full path. Two names differing only in case
    /// collide, and the one enumerated last wins.
    /// </summary>
    private static Dictionary<string, string> FichiersCsv(string dossier)
    {
        var fichiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(dossier))
        {
            return fichiers;
        }
        foreach (string fichier in Directory.GetFiles(dossier, "*.csv"))
        {
            fichiers[Path.GetFileNameWithoutExtension(fichier)] = fichier;
        }
        return fichiers;
    }

    /// <summary>Vrai si la base ne contient encore aucune opération.</summary>
    public static bool BaseSansOperation(string chaineConnexion)
    {
        using FbConnection cnx = new(chaineConnexion);
        // ExecuteScalar returns null when the SELECT yields no row, which is what makes an empty
        // OPERATION table answer true.
        cnx.Open();
        using FbCommand cmd = new("SELECT FIRST 1 1 FROM OPERATION", cnx);
        object? n = cmd.ExecuteScalar();
        return n is null || n is DBNull;
    }

    public const string MessageBaseNonVide =
        "La reprise des données n'est possible que sur une base sans aucune écriture : elle efface toutes les données du dossier avant l'import.";

    // ------------------------------------------------------------------------------------------------
    public static Resultat Importe(string chaineConnexion, string dossier, Action<string>? etat = null, Action<int, int>? jauge = null)
    {
        var res = new Resultat();
        DateTime debut = DateTime.Now;
        Bdd.FermeLecture();

        // Required because the import starts by deleting every imported table.
        if (!BaseSansOperation(chaineConnexion))
        {
            res.Erreur = MessageBaseNonVide;
            return res;
        }
        // Each missing file is named in the error, and nothing is touched in the database.
        List<string> manquants = FichiersManquants(dossier);
        if (manquants.Count > 0)
        {
            res.Erreur = "Fichiers absents du dossier : " + string.Join(", ", manquants);
            return res;
        }

        // The folder is listed again here so the file map matches what FichiersManquants has just
        // accepted.
        ImporteFichiers(chaineConnexion, dossier, FichiersCsv(dossier), res, etat, jauge);
        // The report is written even when ImporteFichiers stored an error, so a partial load is
        // still documented.
        res.FichierCompteRendu = EcritCompteRendu(dossier, res, debut, "Import des données de SelviVia Trésorerie WinDev", NomCompteRendu);
        return res;
    }

    /// <summary>
    /// Vide les tables du dossier puis insère le contenu de chaque fichier CSV qui en porte le nom,
    /// dans l'ordre des clés étrangères. Commun à la reprise WinDev et à la reprise d'EasySolde.
    /// </summary>
    private static void ImporteFichiers(string chaineConnexion, string dossier, Dictionary<string, string> fichiers,
        Resultat res, Action<string>? etat, Action<int, int>? jauge)
    {
        List<string> tables = TablesAImporter();
        try
        {
            using FbConnection cnx = new(chaineConnexion);
            cnx.Open();
            // Metadata is read once, on the same connection that later carries every insert.
            Dictionary<string, List<Colonne>> colonnes = LitColonnes(cnx);
            Dictionary<string, List<Lien>> liens = LitLiens(cnx);

            // Valeurs déjà importées par colonne faisant l'objet d'un lien d'intégrité, par majuscules
            // et casse exacte : un lien doit pointer sur une valeur présente, d'autres majuscules
            // corrigent l'écriture et une valeur totalement absente est retirée au lieu d'être rejetée
            // avec sa ligne.
            var cles = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var clesMaj = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // One set per referenced target "TABLE.COLUMN". Two foreign keys pointing at the same
            // column share that set, and a table's inserts fill it through clesUtile in
            // ImporteTable.
            foreach (Lien l in liens.Values.SelectMany(x => x))
            {
                string d = l.TableLiee + "." + l.ColonneLiee;
                if (!cles.ContainsKey(d))
                {
                    // cles needs the exact value; clesMaj maps a value, compared without case, to
                    // the first spelling inserted, so a child value "abc" can be rewritten to a
                    // parent's "ABC".
                    cles[d] = new HashSet<string>(StringComparer.Ordinal);
                    clesMaj[d] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
            }

            etat?.Invoke("Effacement des données actuelles...");
            // The deletion is committed in its own transaction before any table is loaded.
            VideTables(cnx, tables);

            var importees = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < tables.Count; i++)
            {
                string table = tables[i];
                jauge?.Invoke(i, tables.Count);
                etat?.Invoke(table);
                // A script table with no file gets an empty tally but is still marked as imported.
                // Its key sets stay empty, so any non-null value pointing to it from a later table
                // is emptied.
                if (!fichiers.TryGetValue(table, out string? fichier))
                {
                    res.Tables.Add(new BilanTable { Table = table });
                    importees.Add(table);
                    continue;
                }
                // A script table absent from the database makes colonnes[table] throw, which ends
                // the import through the catch below.
                res.Tables.Add(ImporteTable(cnx, table, fichier, colonnes[table],
                    liens.TryGetValue(table, out List<Lien>? l) ? l : [], cles, clesMaj, importees, res, etat));
                importees.Add(table);
            }
            // Final call with equal values marks the gauge as complete.
            jauge?.Invoke(tables.Count, tables.Count);

            etat?.Invoke("Logos des comptes...");
            // Runs after all tables are loaded, on the same connection; its own messages go into
            // Remarques.
            int logos = ImportLogosComptes.Reprend(cnx, dossier, res.Remarques);
            if (logos > 0) res.Remarques.Add(logos + " logo(s) de compte repris.");

            etat?.Invoke("Remise à niveau des compteurs...");
            // Must follow the inserts, since it reads the maximum of each identity column.
            RecaleCompteurs(cnx, colonnes);

            etat?.Invoke("Calcul des statistiques des index...");
            RecalculeStatistiques(cnx);
        }
        catch (Exception ex)
        {
            // Only the message is kept. Tables committed before the failure keep their rows.
            res.Erreur = ex.Message;
        }
    }

    /// <summary>Colonnes de chaque table, dans l'ordre de leur position.</summary>
    private static Dictionary<string, List<Colonne>> LitColonnes(FbConnection cnx)
    {
        // User tables only (system flag 0, views excluded). Names are trimmed because the system
        // tables store them padded. Ordering by position keeps each list in table-definition
        // order.
        var colonnes = new Dictionary<string, List<Colonne>>(StringComparer.OrdinalIgnoreCase);
        using FbCommand cmd = new(
            "SELECT TRIM(RF.RDB$RELATION_NAME), TRIM(RF.RDB$FIELD_NAME), F.RDB$FIELD_TYPE, " +
            "COALESCE(F.RDB$FIELD_SUB_TYPE, 0), COALESCE(F.RDB$FIELD_SCALE, 0), COALESCE(F.RDB$CHARACTER_LENGTH, 0), " +
            "RF.RDB$IDENTITY_TYPE " +
            "FROM RDB$RELATION_FIELDS RF JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME = RF.RDB$FIELD_SOURCE " +
            "JOIN RDB$RELATIONS R ON R.RDB$RELATION_NAME = RF.RDB$RELATION_NAME " +
            "WHERE COALESCE(R.RDB$SYSTEM_FLAG, 0) = 0 AND R.RDB$VIEW_BLR IS NULL " +
            "ORDER BY RF.RDB$RELATION_NAME, RF.RDB$FIELD_POSITION", cnx);
        using FbDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            string table = r.GetString(0);
            if (!colonnes.TryGetValue(table, out List<Colonne>? liste))
            {
                colonnes[table] = liste = [];
            }
            liste.Add(new Colonne
            {
                Nom = r.GetString(1),
                Type = Convert.ToInt32(r[2]),
                SousType = Convert.ToInt32(r[3]),
                Echelle = Convert.ToInt32(r[4]),
                Longueur = Convert.ToInt32(r[5]),
                Identite = !r.IsDBNull(6),
            });
        }
        return colonnes;
    }

    /// <summary>Colonnes liées par une intégrité référentielle à une table du script, avec la table liée.</summary>
    private static Dictionary<string, List<Lien>> LitLiens(FbConnection cnx)
    {
        // For each foreign-key constraint, its index segments are joined to those of the
        // referenced unique or primary constraint on the same position, so composite keys pair
        // column by column.
        var liens = new Dictionary<string, List<Lien>>(StringComparer.OrdinalIgnoreCase);
        using FbCommand cmd = new(
            "SELECT TRIM(RC.RDB$RELATION_NAME), TRIM(S.RDB$FIELD_NAME), TRIM(RC2.RDB$RELATION_NAME), TRIM(S2.RDB$FIELD_NAME) " +
            "FROM RDB$RELATION_CONSTRAINTS RC " +
            "JOIN RDB$REF_CONSTRAINTS RF ON RF.RDB$CONSTRAINT_NAME = RC.RDB$CONSTRAINT_NAME " +
            "JOIN RDB$RELATION_CONSTRAINTS RC2 ON RC2.RDB$CONSTRAINT_NAME = RF.RDB$CONST_NAME_UQ " +
            "JOIN RDB$INDEX_SEGMENTS S ON S.RDB$INDEX_NAME = RC.RDB$INDEX_NAME " +
            "JOIN RDB$INDEX_SEGMENTS S2 ON S2.RDB$INDEX_NAME = RC2.RDB$INDEX_NAME AND S2.RDB$FIELD_POSITION = S.RDB$FIELD_POSITION " +
            "WHERE RC.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY'", cnx);
        using FbDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            string table = r.GetString(0);
            if (!liens.TryGetValue(table, out List<Lien>? liste))
            {
                liens[table] = liste = [];
            }
            liste.Add(new Lien { Colonne = r.GetString(1), TableLiee = r.GetString(2), ColonneLiee = r.GetString(3) });
        }
        return liens;
    }

    /// <summary>
    /// Runs through the list backwards so children are emptied before their parents, keeping
    /// foreign keys satisfied throughout; every delete shares one transaction.
    /// </summary>
    private static void VideTables(FbConnection cnx, List<string> tables)
    {
        using FbTransaction t = cnx.BeginTransaction();
        for (int i = tables.Count - 1; i >= 0; i--)
        {
            using FbCommand cmd = new("DELETE FROM " + tables[i], cnx, t);
            cmd.ExecuteNonQuery();
        }
        t.Commit();
    }

    /// <summary>Importe un fichier CSV dans sa table, ligne à ligne, en annotant chaque anomalie.</summary>
    private static BilanTable ImporteTable(FbConnection cnx, string table, string fichier, List<Colonne> colonnesTable,
        List<Lien> liens, Dictionary<string, HashSet<string>> cles, Dictionary<string, Dictionary<string, string>> clesMaj,
        HashSet<string> importees, Resultat res, Action<string>? etat)
    {
        // The tally is returned empty when the file has no header or no usable column.
        var bilan = new BilanTable { Table = table };
        using LecteurCsv csv = new(fichier);
        // The first record is the header row; an empty file returns null here.
        List<string>? entetes = csv.LigneSuivante();
        if (entetes is null)
        {
            return bilan;
        }

        // Une rubrique qui n'est pas une colonne de la table n'est pas importée : mieux vaut le dire.
        var parNom = colonnesTable.ToDictionary(c => c.Nom, StringComparer.OrdinalIgnoreCase);
        var rubriques = new Colonne?[entetes.Count];
        for (int i = 0; i < entetes.Count; i++)
        {
            // Headers are matched without accents, surrounding spaces or case: "Numéro " becomes
            // "NUMERO".
            string nom = SansAccents(entetes[i]).Trim().ToUpperInvariant();
            // « Commentaire » n'est pas une colonne de PRODUIT : il est écrit dans CommentaireCaviste.
            if (nom == "COMMENTAIRE" && table.Equals("PRODUIT", StringComparison.OrdinalIgnoreCase) &&
                !entetes.Any(e => SansAccents(e).Trim().Equals("COMMENTAIRECAVISTE", StringComparison.OrdinalIgnoreCase)))
            {
                nom = "COMMENTAIRECAVISTE";
            }
            // The "_" suffix lets a header DATE reach a column named DATE_, as ImporteEasySolde
            // relies on for OPERATION.
            if (parNom.TryGetValue(nom, out Colonne? c) || parNom.TryGetValue(nom + "_", out c))
            {
                rubriques[i] = c;
            }
            else
            {
                res.Remarques.Add($"{table} : rubrique « {entetes[i]} » sans colonne correspondante, ignorée.");
            }
        }
        // Distinct collapses headers that map to the same column into one parameter; in the row
        // loop the rightmost such header's value is the one kept.
        List<Colonne> utilisees = rubriques.Where(c => c != null).Select(c => c!).Distinct().ToList();
        // With no matching column nothing is read, so Lues stays 0.
        if (utilisees.Count == 0)
        {
            return bilan;
        }

        // A link is checked only when its referenced table has already gone through the loop and
        // the linking column is among those inserted.
        Dictionary<string, Lien> liensUtilises = liens
            .Where(l => importees.Contains(l.TableLiee) && utilisees.Any(c => c.Nom.Equals(l.Colonne, StringComparison.OrdinalIgnoreCase)))
            .ToDictionary(l => l.Colonne, StringComparer.OrdinalIgnoreCase);
        // Columns of this table that other tables reference; their inserted values are recorded
        // after each successful insert.
        List<Colonne> clesUtile = utilisees.Where(c => cles.ContainsKey(table + "." + c.Nom)).ToList();

        using FbTransaction tr = cnx.BeginTransaction();
        using FbCommand cmd = new(
            $"INSERT INTO {table} ({string.Join(", ", utilisees.Select(c => c.Nom))}) VALUES ({string.Join(", ", utilisees.Select((c, i) => "@P" + i))})",
            cnx, tr);
        // Les paramètres gardent le type de leur colonne.
        var parametres = new Dictionary<string, FbParameter>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < utilisees.Count; i++)
        {
            // The parameter type follows the column, as TypeParametre explains.
            FbParameter p = cmd.Parameters.Add("@P" + i, TypeParametre(utilisees[i]));
            parametres[utilisees[i].Nom] = p;
        }
        cmd.Prepare();

        var valeurs = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        List<string>? ligne;
        while ((ligne = csv.LigneSuivante()) != null)
        {
            // Une ligne vide n'est pas un enregistrement.
            if (ligne.Count == 1 && ligne[0] == "" && entetes.Count > 1)
            {
                continue;
            }
            bilan.Lues++;
            valeurs.Clear();
            for (int i = 0; i < rubriques.Length; i++)
            {
                if (rubriques[i] != null)
                {
                    // A record shorter than the header gives "" for its missing trailing fields,
                    // which Convertit turns into null or an empty string depending on the type.
                    string brut = i < ligne.Count ? ligne[i] : "";
                    // NumeroLigne is the physical line where the record starts, so notes point to
                    // the right place even after multi-line quoted fields.
                    valeurs[rubriques[i]!.Nom] = Convertit(rubriques[i]!, brut, table, bilan, csv.NumeroLigne);
                }
            }
            // Le mot de passe présent dans LOGIN n'est pas repris.
            if (table.Equals("PERSONNE", StringComparison.OrdinalIgnoreCase) && valeurs.ContainsKey("LOGIN"))
            {
                valeurs["LOGIN"] = "";
            }

            foreach (Lien l in liensUtilises.Values)
            {
                object? v = valeurs[l.Colonne];
                if (v is null) continue;
                string colonneLiee = l.TableLiee + "." + l.ColonneLiee;
                // Cle puts both sides in one form: decimal 12.50 becomes "12.5" and "AB  " becomes
                // "AB", matching how the parent's keys were stored.
                string cle = Cle(v);
                if (cles[colonneLiee].Contains(cle)) continue;
                // Écriture avec d'autres majuscules : corrigée.
                if (v is string && clesMaj[colonneLiee].TryGetValue(cle, out string? reel))
                {
                    valeurs[l.Colonne] = reel;
                    bilan.Casse++;
                    continue;
                }
                // Valeur absente de la table liée : le lien est retiré, pas la ligne. Une valeur nulle,
                // un zéro ou un négatif « absent » est l'état normal d'un lien facultatif, pas une incohérence.
                valeurs[l.Colonne] = null;
                // For example 17 missing from the parent: the column becomes null, LiensVides
                // grows and a note is kept. With 0 or -1 the column is nulled without being
                // counted.
                if (cle != "" && cle != "0" && !cle.StartsWith("-", StringComparison.Ordinal))
                {
                    bilan.LiensVides++;
                    bilan.Note($"ligne {csv.NumeroLigne} : {l.Colonne} = « {cle} » absent de {l.TableLiee}, lien vidé");
                }
            }

            foreach (KeyValuePair<string, object?> kv in valeurs)
            {
                // Null values are sent as DBNull, and every parameter is set again on each record,
                // so no value carries over from the previous one.
                parametres[kv.Key].Value = kv.Value ?? DBNull.Value;
            }
            try
            {
                // Each record is inserted on its own; a refused record is counted below and the
                // loop goes on inside the same transaction.
                cmd.ExecuteNonQuery();
                bilan.Importees++;
                // Les valeurs nouvelles sont notées pour les liens des tables suivantes, et pour la casse.
                foreach (Colonne cl in clesUtile)
                {
                    object? v = valeurs[cl.Nom];
                    if (v is null) continue;
                    string cle = table + "." + cl.Nom;
                    string val = Cle(v);
                    cles[cle].Add(val);
                    // The first spelling recorded for a value stays the one later rows are
                    // corrected to.
                    if (v is string && !clesMaj[cle].ContainsKey(val)) clesMaj[cle][val] = val;
                }
            }
            catch (FbException ex)
            {
                bilan.Rejetees++;
                // The refused record is identified by its line and the value of its first inserted
                // column.
                bilan.Note($"ligne {csv.NumeroLigne} ({utilisees[0].Nom} = « {Cle(valeurs[utilisees[0].Nom])} ») refusée : {RaisonRefus(ex)}");
            }
            // Progress is reported every 2000 records read.
            if (bilan.Lues % 2000 == 0)
            {
                etat?.Invoke($"{table} : {bilan.Lues} lignes");
            }
        }
        // Committed once the whole file has been read; refused records were left out one by one.
        tr.Commit();
        return bilan;
    }

    /// <summary>Type ADO de la colonne, pour que le serveur compare et stocke la valeur au bon type.</summary>
    private static FbDbType TypeParametre(Colonne c) => (c.Type, c.Echelle == 0) switch
    {
        (7, true) => FbDbType.SmallInt,
        (8, true) => FbDbType.Integer,
        (16, true) => FbDbType.BigInt,
        (7, false) or (8, false) or (16, false) => FbDbType.Decimal,
        (10, _) => FbDbType.Float,
        (27, _) => FbDbType.Double,
        (12, _) => FbDbType.Date,
        (13, _) => FbDbType.Time,
        (35, _) => FbDbType.TimeStamp,
        (261, _) when c.SousType == 1 => FbDbType.Text,
        (261, _) => FbDbType.Binary,
        (14, _) => FbDbType.Char,
        _ => FbDbType.VarChar,
    };

    /// <summary>
    /// Convertit une valeur CSV WinDev en valeur .NET du type de la colonne. Une valeur illisible devient
    /// vide et le fait est compté : jamais de date choisie au hasard, jamais de montant faux en silence.
    /// </summary>
    private static object? Convertit(Colonne c, string brut, string table, BilanTable bilan, int numLigne)
    {
        // Numbers, dates and times are parsed from the trimmed value t; text columns keep the
        // untrimmed brut, surrounding spaces included.
        brut ??= "";
        string t = brut.Trim();
        switch (c.Type)
        {
            case 7:
            case 8:
            case 16:
                if (t == "") return null;
                // Boolean words are turned into 1 or 0 before parsing, so a true/false cell fits
                // an integer column.
                if (t.Equals("Vrai", StringComparison.OrdinalIgnoreCase) || t.Equals("True", StringComparison.OrdinalIgnoreCase)) t = "1";
                if (t.Equals("Faux", StringComparison.OrdinalIgnoreCase) || t.Equals("False", StringComparison.OrdinalIgnoreCase)) t = "0";
                if (c.Echelle == 0)
                {
                    if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n))
                    {
                        // Integer columns: a whole number goes through Borne for the range of its
                        // type.
                        return Borne(c, n, table, bilan, numLigne, t);
                    }
                    if (decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal nd))
                    {
                        // A decimal in an integer column is truncated toward zero: "12.9" gives 12
                        // and "-3.7" gives -3.
                        return Borne(c, (long)Math.Truncate(nd), table, bilan, numLigne, t);
                    }
                    return Invalide(c, t, bilan, numLigne);
                }
                // Columns with a scale try the invariant form first and then French with spaces
                // removed: "1 234,56" gives 1234.56, and "1,234" fails the first parse and gives
                // 1.234.
                if (decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d))
                {
                    return d;
                }
                if (decimal.TryParse(t.Replace(" ", "").Replace("\u00A0", ""), NumberStyles.Float, Fr, out d))
                {
                    return d;
                }
                return Invalide(c, t, bilan, numLigne);
            case 10:
            case 27:
                if (t == "") return null;
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double f)
                    || double.TryParse(t.Replace(" ", "").Replace("\u00A0", ""), NumberStyles.Float, Fr, out f))
                {
                    // Type 10 is narrowed to float to match the Float parameter; the other type
                    // stays double.
                    return c.Type == 10 ? (object)(float)f : f;
                }
                return Invalide(c, t, bilan, numLigne);
            case 12:
                // All zeros, spaces or an empty value mean "no date" and store null without being
                // counted as invalid.
                if (SansChiffre(t)) return null;
                // Only the first eight characters are read as yyyyMMdd; anything after them is
                // ignored for a date column.
                if (t.Length >= 8 && DateTime.TryParseExact(t[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                {
                    return date;
                }
                return Invalide(c, t, bilan, numLigne);
            case 13:
                if (t == "") return null;
                // Heure accepts digits only, so a time written with separators is counted as
                // invalid.
                if (Heure(t, out TimeSpan h)) return h;
                return Invalide(c, t, bilan, numLigne);
            case 35:
                if (SansChiffre(t)) return null;
                // Timestamps: exactly eight digits give midnight; more characters must form a
                // valid Heure, so yyyyMMdd followed by 1430 gives 14:30 that day.
                if (t.Length >= 8 && DateTime.TryParseExact(t[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime jour))
                {
                    if (t.Length == 8) return jour;
                    if (Heure(t[8..], out TimeSpan h2) && h2 < TimeSpan.FromDays(1)) return jour + h2;
                }
                return Invalide(c, t, bilan, numLigne);
            case 261:
                // Text BLOBs keep the raw value; binary BLOBs always receive null.
                return c.SousType == 1 ? brut : null;
            default:
                // Length is measured on the untrimmed value: with Longueur 10, a 12-character
                // value keeps its first 10 characters and is counted in Coupees.
                if (c.Longueur > 0 && brut.Length > c.Longueur)
                {
                    bilan.Coupees++;
                    bilan.Note($"ligne {numLigne} : {c.Nom} coupé à {c.Longueur} caractères");
                    return brut[..c.Longueur];
                }
                return brut;
        }
    }

    private static object? Borne(Colonne c, long n, string table, BilanTable bilan, int numLigne, string t)
    {
        // SMALLINT and INTEGER columns get a range check; other integer columns accept any long.
        // 70000 in a SMALLINT is counted invalid and stored as null.
        bool ok = c.Type switch { 7 => n is >= short.MinValue and <= short.MaxValue, 8 => n is >= int.MinValue and <= int.MaxValue, _ => true };
        return ok ? n : Invalide(c, t, bilan, numLigne);
    }

    private static object? Invalide(Colonne c, string t, BilanTable bilan, int numLigne)
    {
        // Invalid values become null and are counted, never replaced by a guessed value.
        bilan.ValeursInvalides++;
        bilan.Note($"ligne {numLigne} : {c.Nom} = « {t} » illisible, enregistré vide");
        return null;
    }

    /// <summary>Valeur « date ou heure non renseignée » des fichiers WinDev (zéros et, parfois, espaces).</summary>
    private static bool SansChiffre(string t) => t == "" || t.All(ch => ch == '0' || ch == ' ');

    /// <summary>Heure WinDev : hhmm, hhmmss, hhmmss suivi des centièmes ou des millièmes.</summary>
    private static bool Heure(string t, out TimeSpan h)
    {
        // "1430" gives 14:30:00, "143005" gives 14:30:05, "14300512" gives 14:30:05.120
        // (hundredths times ten), and "143005123" gives 14:30:05.123.
        h = TimeSpan.Zero;
        if (t.Length < 4 || !t.All(char.IsDigit)) return false;
        int hh = int.Parse(t[..2]), mm = int.Parse(t[2..4]);
        int ss = t.Length >= 6 ? int.Parse(t[4..6]) : 0;
        int ms = 0;
        if (t.Length == 8) ms = int.Parse(t[6..8]) * 10;
        else if (t.Length >= 9) ms = int.Parse(t[6..9]);
        // Out-of-range parts fail instead of rolling over into the next hour or day.
        if (hh > 23 || mm > 59 || ss > 59) return false;
        h = new TimeSpan(0, hh, mm, ss, ms);
        return true;
    }

    /// <summary>Valeur comparée aux clés d'un index : les texte sont lus comme les lit Firebird.</summary>
    private static string Cle(object? v) => v switch
    {
        null => "",
        string s => s.TrimEnd(),                 // CHAR en table : Firebird compare sans l'espace de fin
        decimal d => d.ToString("0.##########", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// Line breaks are flattened so the reason fits on one report line; unique-key violations get a
    /// readable prefix ahead of the server text.
    /// </summary>
    private static string RaisonRefus(FbException ex)
    {
        string m = ex.Message.Replace("\r", " ").Replace("\n", " ");
        if (m.Contains("PRIMARY or UNIQUE KEY", StringComparison.OrdinalIgnoreCase) || m.Contains("duplicate value", StringComparison.OrdinalIgnoreCase))
        {
            return "doublon d'une clé unique (" + m + ")";
        }
        return m;
    }

    /// <summary>Lettres accentuées ramenées à leur lettre simple pour le rapprochement.</summary>
    private static string SansAccents(string s)
    {
        var sb = new StringBuilder(s.Length);
        string d = s.Normalize(NormalizationForm.FormD);
        foreach (char c in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Place chaque colonne identitaire au-dessus de sa valeur maximale, pour que les écritures
    /// normales n'attribuent pas un identifiant déjà pris par la reprise.
    /// </summary>
    private static void RecaleCompteurs(FbConnection cnx, Dictionary<string, List<Colonne>> colonnes)
    {
        // For example, a column whose maximum is 250 is restarted with 251; an empty table has a
        // null maximum and is skipped.
        foreach (var (table, liste) in colonnes.Select(p => (p.Key, p.Value)))
        {
            foreach (Colonne c in liste.Where(x => x.Identite))
            {
                using FbCommand m = new($"SELECT MAX({c.Nom}) FROM {table}", cnx);
                object? max = m.ExecuteScalar();
                if (max is null || max is DBNull) continue;
                using FbCommand r = new($"ALTER TABLE {table} ALTER COLUMN {c.Nom} RESTART WITH {Convert.ToInt64(max) + 1}", cnx);
                r.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Recomputes selectivity for every user index after the bulk load. Names are all read before
    /// the reader closes, then one SET STATISTICS runs per index.
    /// </summary>
    private static void RecalculeStatistiques(FbConnection cnx)
    {
        var index = new List<string>();
        using (FbCommand c = new("SELECT TRIM(RDB$INDEX_NAME) FROM RDB$INDICES WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0", cnx))
        using (FbDataReader r = c.ExecuteReader())
        {
            while (r.Read()) index.Add(r.GetString(0));
        }
        foreach (string nom in index)
        {
            using FbCommand c = new("SET STATISTICS INDEX " + nom, cnx);
            c.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Layout: header lines, a fixed-width table of counts, a section for each table with notes or
    /// case corrections, then the remarks. Returns the path actually written.
    /// </summary>
    private static string EcritCompteRendu(string dossier, Resultat res, DateTime debut, string titre, string nomFichier)
    {
        var sb = new StringBuilder();
        sb.AppendLine(titre);
        sb.AppendLine($"Dossier : {dossier}");
        sb.AppendLine($"Début : {debut:dd/MM/yyyy HH:mm:ss}   Fin : {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine(res.Reussi ? "Résultat : import terminé." : "Résultat : IMPORT INTERROMPU : " + res.Erreur);
        sb.AppendLine($"Lignes importées : {res.TotalImportees}   Lignes refusées : {res.TotalRejetees}");
        sb.AppendLine();
        // The same format string as each row below, so the columns line up.
        sb.AppendLine(string.Format("{0,-24}{1,10}{2,10}{3,10}{4,12}", "Table", "Lues", "Importées", "Refusées", "Liens vidés"));
        foreach (BilanTable t in res.Tables)
        {
            sb.AppendLine(string.Format("{0,-24}{1,10}{2,10}{3,10}{4,12}", t.Table, t.Lues, t.Importees, t.Rejetees, t.LiensVides));
        }
        foreach (BilanTable t in res.Tables.Where(t => t.Details.Count > 0 || t.Casse > 0))
        {
            sb.AppendLine();
            sb.AppendLine($"--- {t.Table}");
            if (t.Casse > 0) sb.AppendLine($"{t.Casse} lien(s) écrit(s) avec d'autres majuscules que la fiche liée : écriture de la fiche liée reprise.");
            foreach (string d in t.Details) sb.AppendLine(d);
            if (t.DetailsNonNotes > 0) sb.AppendLine($"... et {t.DetailsNonNotes} autre(s).");
        }
        if (res.Remarques.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("--- Remarques");
            foreach (string r in res.Remarques) sb.AppendLine(r);
        }
        string compte = Path.Combine(dossier, nomFichier);
        try
        {
            // Written as UTF-8 with a byte order mark. If this fails, the copy in the temp folder
            // is tried once, and a second failure propagates to the caller.
            File.WriteAllText(compte, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception)
        {
            compte = Path.Combine(Path.GetTempPath(), nomFichier);
            File.WriteAllText(compte, sb.ToString(), new UTF8Encoding(true));
        }
        return compte;
    }

    // ------------------------------------------------------------------------------------------------
    // Reprise des données d'EasySolde (tables au format Excel)
    // ------------------------------------------------------------------------------------------------

    /// <summary>
    /// Fichier Excel d'une table d'extraction EasySolde : « Table COMPTE.xlsx », « Table MODEPAIEMENT.xlsx » ...
    /// </summary>
    public static string FichierEasySolde(string dossier, string table) => Path.Combine(dossier, "Table " + table + ".xlsx");

    /// <summary>
    /// Rubrique de chaque table CSV, dans l'ordre des colonnes du fichier Excel :
    /// les colonnes à rubrique vide ne sont pas reprises.
    /// </summary>
    private static readonly (string Table, string[] Rubriques)[] FichiersEasySolde =
    [
        ("COMPTE", ["IDCOMPTE", "NOMCOMPTE", "", "NOTE", "NUMEROCOMPTE", "SOLDEINITIAL"]),
        ("MODEPAIEMENT", ["IDMODEPAIEMENT", "NOMMODEPAIEMENT", "DESCRIPTION"]),
        ("FAMILLE", ["IDFAMILLE", "FAMILLE", "DEPREVTRANS"]),
        ("SOUSFAMILLE", ["IDSOUSFAMILLE", "SOUSFAMILLE", "COULTYPE", "COULLIB", "IDFAMILLE", "IDMODEPAIEMENT"]),
        ("NOMBUDGET", ["IDNOMBUDGET", "NOMBUDGET", "OBSERVATION"]),
        ("BUDGET", ["IDBUDGET", "JANVIER", "FEVRIER", "MARS", "AVRIL", "MAI", "JUIN", "JUILLET", "AOUT",
                    "SEPTEMBRE", "OCTOBRE", "NOVEMBRE", "DECEMBRE", "TOTALANNEE", "DEPREVTRANS", "IDSOUSFAMILLE", "IDNOMBUDGET"]),
        ("SIMULATION", ["IDSIMULATION", "NOMSIMULATION", "DESCRIPTIF"]),
        ("ABONNEMENT", ["IDABONNEMENT", "NOMABONNEMENT", "DESCRIPTIF", "SIMULATION", "DATEDEBUT", "DATEFIN",
                        "MONTANT", "FREQUENCE", "IDSOUSFAMILLE", "DC", "IDSIMULATION", "IDMODEPAIEMENT", "DERNIERJOURMOIS"]),
        ("OPERATION", ["IDOPERATION", "DATE", "MONTANT", "LIBELLE", "DC", "NOTE", "IDSOUSFAMILLE", "MOIS", "ANNEE",
                       "IDCOMPTE", "SIMULATION", "IDSIMULATION", "IDABONNEMENT", "POINTEE", "IDMODEPAIEMENT",
                       "OPDETRANSFERT", "IDOPORIGINETRASNFERT", "IDCOMPTETRANSFERT", "OPIMPORT"]),
        ("POSTE_ANALYSE", ["IDPOSTE_ANALYSE", "NOMPOSTE", "DESCRIPTION"]),
        ("POSTE_ANALYSE_OPERATION", ["IDPOSTE_ANALYSE_OPERATION", "IDOPERATION", "IDPOSTE_ANALYSE",
                                     "POURCENTAGE", "MONTANT"]),
        ("LISTEIMPORT", ["IDLISTEIMPORT", "NOMLISTE", "CHEMIN", "TITRECOLONNE", "BSIMUL", "IDSIMULATION",
                         "IDSFDEBIT", "IDSFCREDIT", "IDCOMPTE", "INTDEBCRED", "LISTEDATE", "LISTEDEBIT",
                         "LISTECREDIT", "LISTELIBELLE", "LISTENOTE"]),
    ];

    /// <summary>
    /// Lit une table d'extraction Excel (première feuille, en-tête sur la première ligne) et renvoie les
    /// enregistrements sous forme de chaînes, déjà au format attendu par la conversion WinDev :
    /// dates en aaaammjj, nombres à séparateur décimal point, booléens en 1/0.
    /// </summary>
    private static List<string[]> LitEasySolde(string fichier, int nbColonnes)
    {
        // A missing or zero-length file gives an empty list, which either stops ImporteEasySolde
        // for a required table or leaves that table out.
        var lignes = new List<string[]>();
        if (!File.Exists(fichier) || new FileInfo(fichier).Length == 0)
        {
            return lignes;
        }
        using FileStream flux = new(fichier, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using ExcelDataReader.IExcelDataReader reader = ExcelDataReader.ExcelReaderFactory.CreateReader(flux);
        // Première feuille qui contient des enregistrements : certains classeurs EasySolde ont
        // une première feuille d'en-tête et les données sur la suivante.
        do
        {
            // Each row is sized to the column count, and cells beyond the sheet width are "".
            while (reader.Read())
            {
                string[] l = new string[nbColonnes];
                for (int i = 0; i < nbColonnes; i++)
                {
                    l[i] = i < reader.FieldCount ? Texte(reader.GetValue(i)) : "";
                }
                // Première colonne = identifiant numérique ; l'en-tête textuel et les lignes sans
                // rapport sont écartés (GetValue vaut null en fin de plage : Texte s'en charge).
                if (long.TryParse(l[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) && id > 0)
                {
                    lignes.Add(l);
                }
            }
        } while (lignes.Count == 0 && reader.NextResult());
        return lignes;
    }

    /// <summary>Valeur d'une cellule en chaîne, dans le format du CSV WinDev.</summary>
    private static string Texte(object? v)
    {
        // Cells are written the way Convertit expects: dates as yyyyMMdd, booleans as 1 or 0,
        // doubles with a point and up to 12 decimals (1234.5 gives "1234.5").
        if (v is null || v is DBNull) return "";
        if (v is DateTime dt) return dt.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        if (v is bool b) return b ? "1" : "0";
        if (v is double d) return d.ToString("0.############", CultureInfo.InvariantCulture);
        return (v as IFormattable)?.ToString(null, CultureInfo.InvariantCulture) ?? Convert.ToString(v)?.Trim() ?? "";
    }

    /// <summary>
    /// Reprend les données d'une base EasySolde Trésorerie : chaque table d'extraction Excel est
    /// convertie en CSV dans un dossier temporaire puis importée exactement comme une base WinDev
    /// (mêmes conversions, contrôles d'intégrité, remise à niveau des compteurs).
    /// </summary>
    public static Resultat ImporteEasySolde(string chaineConnexion, string dossier, Action<string>? etat = null, Action<int, int>? jauge = null)
    {
        var res = new Resultat();
        DateTime debut = DateTime.Now;

        etat?.Invoke("Lecture des fichiers Excel...");
        var donnees = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
        // Returns "" when the table has rows, otherwise the message naming what is missing.
        string Manque(string table, string quoi) => donnees[table].Count > 0 ? "" :
            $"Il n'y a pas {quoi} renseigné(e) dans vos fichiers Excel." + Environment.NewLine + Environment.NewLine + "Le traitement est annulé.";
        foreach ((string table, string[] rubriques) in FichiersEasySolde)
        {
            try
            {
                // A file that cannot be opened ends the whole run at once, before anything is
                // written.
                donnees[table] = LitEasySolde(FichierEasySolde(dossier, table), rubriques.Length);
            }
            catch (Exception ex)
            {
                res.Erreur = "Impossible de lire le fichier " + Path.GetFileName(FichierEasySolde(dossier, table)) + "." +
                    Environment.NewLine + "Vérifiez qu'il n'est pas déjà ouvert dans une autre application (Excel...)." + Environment.NewLine + ex.Message;
                return res;
            }
        }
        // COMPTE, FAMILLE, SOUSFAMILLE and OPERATION must have rows, and only the first missing
        // one is reported; the other tables may be empty.
        res.Erreur = new[] { Manque("COMPTE", "de compte"), Manque("FAMILLE", "de famille"),
            Manque("SOUSFAMILLE", "de sous-famille"), Manque("OPERATION", "d'opération débit ou crédit") }
            .FirstOrDefault(m => m != "") ?? "";
        if (!res.Reussi) return res;

        // A uniquely named temporary folder, so concurrent runs do not share files.
        string tampon = Path.Combine(Path.GetTempPath(), "EasySolde_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tampon);
        try
        {
            // The smallest account id, as text. The parse cannot fail, because LitEasySolde kept
            // only rows whose first cell parsed as a positive whole number.
            string idCompte = donnees["COMPTE"].Min(l => long.Parse(l[0], CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
            var fichiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach ((string table, string[] rubriques) in FichiersEasySolde)
            {
                if (donnees[table].Count == 0) continue;
                // Les abonnements sont rattachés au premier compte.
                bool idCree = table == "ABONNEMENT";
                var positions = Enumerable.Range(0, rubriques.Length).Where(i => rubriques[i] != "").ToList();
                var sb = new StringBuilder();
                sb.AppendLine(string.Join(";", positions.Select(i => rubriques[i])) + (idCree ? ";IDCOMPTE" : ""));
                foreach (string[] l in donnees[table])
                {
                    // Every field is quoted with Csv, so semicolons, quotes and line breaks in
                    // cells survive the round trip through LecteurCsv.
                    sb.AppendLine(string.Join(";", positions.Select(i => Csv(l[i]))) + (idCree ? ";" + idCompte : ""));
                }
                string f = Path.Combine(tampon, table + ".csv");
                // The UTF-8 byte order mark makes LecteurCsv pick UTF-8 when reading the file
                // back.
                File.WriteAllText(f, sb.ToString(), new UTF8Encoding(true));
                fichiers[table] = f;
            }

            Bdd.FermeLecture();
            // Tables left empty are absent from fichiers, so ImporteFichiers records an empty
            // tally for them.
            ImporteFichiers(chaineConnexion, tampon, fichiers, res, etat, jauge);
            if (res.Reussi)
            {
                using FbConnection cx = new(chaineConnexion);
                cx.Open();
                // MOIS et ANNEE se calculent depuis la date comme pour toute opération saisie.
                using FbCommand maj = new(
                    "UPDATE OPERATION SET MOIS = LPAD(EXTRACT(MONTH FROM DATE_), 2, '0'), " +
                    "ANNEE = CAST(EXTRACT(YEAR FROM DATE_) AS VARCHAR(4)) WHERE DATE_ IS NOT NULL", cx);
                maj.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            // An error already set by ImporteFichiers is kept rather than overwritten.
            if (res.Reussi) res.Erreur = ex.Message;
        }
        finally
        {
            // The temporary folder is removed on every path, and a failed removal is ignored.
            try { Directory.Delete(tampon, true); } catch (Exception) { }
        }
        // The report goes to the spreadsheet folder, not the temporary one.
        res.FichierCompteRendu = EcritCompteRendu(dossier, res, debut, "Reprise des données d'EasySolde", NomCompteRenduEasySolde);
        return res;
    }

    /// <summary>
    /// Wraps the value in quotes and doubles the inner ones: a"b becomes "a""b"; null gives "".
    /// </summary>
    private static string Csv(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>Lecteur de fichier CSV à point-virgule, champs entre guillemets sur plusieurs lignes compris.</summary>
    private sealed class LecteurCsv : IDisposable
    {
        /// <summary>
        /// Reads one semicolon-separated record per call; a quoted field may run over several
        /// physical lines.
        /// </summary>
        private readonly StreamReader _lecteur;
        /// <summary>
        /// Physical line of the next character to read, counted from 1.
        /// </summary>
        private int _ligneCourante = 1;

        /// <summary>Numéro de la ligne du fichier où commence l'enregistrement lu en dernier.</summary>
        public int NumeroLigne { get; private set; }

        public LecteurCsv(string fichier)
        {
            // The encoding comes from Encodage, so the reader's own byte-order-mark detection is
            // turned off.
            _lecteur = new StreamReader(fichier, Encodage(fichier), false, 65536);
        }

        /// <summary>Encodage d'après la marque d'ordre des octets ; sans marque, Windows-1252.</summary>
        private static Encoding Encodage(string fichier)
        {
            // Reads at most four bytes. Without a byte order mark, a zero second byte is taken as
            // little-endian UTF-16, otherwise the Windows-1252 code page is used.
            byte[] debut = new byte[4];
            int lus;
            using (FileStream flux = File.OpenRead(fichier))
            {
                lus = flux.Read(debut, 0, 4);
            }
            if (lus >= 2 && debut[0] == 0xFF && debut[1] == 0xFE) return Encoding.Unicode;
            if (lus >= 2 && debut[0] == 0xFE && debut[1] == 0xFF) return Encoding.BigEndianUnicode;
            if (lus >= 3 && debut[0] == 0xEF && debut[1] == 0xBB && debut[2] == 0xBF) return Encoding.UTF8;
            if (lus >= 2 && debut[1] == 0) return Encoding.Unicode;
            return Encoding.GetEncoding(1252);
        }

        /// <summary>Champs de l'enregistrement suivant, ou null en fin de fichier.</summary>
        public List<string>? LigneSuivante()
        {
            // Returns null only when no character is left; after a final line break the next call
            // ends here, so no empty record is added.
            int car = _lecteur.Read();
            if (car == -1)
            {
                return null;
            }
            NumeroLigne = _ligneCourante;
            var champs = new List<string>();
            var champ = new StringBuilder();
            bool entreGuillemets = false;
            // A quote opens a quoted field only as the first character of that field; later quotes
            // are kept as text, so ab"c stays ab"c.
            bool commence = false;
            while (true)
            {
                if (car == -1)
                {
                    champs.Add(champ.ToString());
                    return champs;
                }
                char ch = (char)car;
                if (entreGuillemets)
                {
                    if (ch == '"')
                    {
                        // A doubled quote inside a quoted field gives one literal quote.
                        if (_lecteur.Peek() == '"')
                        {
                            _lecteur.Read();
                            champ.Append('"');
                        }
                        else
                        {
                            // Characters after the closing quote are appended unquoted, so "ab"cd
                            // reads as abcd.
                            entreGuillemets = false;
                        }
                    }
                    else
                    {
                        // A line break inside quotes stays in the field and advances the line
                        // counter, which keeps NumeroLigne accurate for later records.
                        if (ch == '\n') _ligneCourante++;
                        champ.Append(ch);
                    }
                }
                else if (ch == '"' && !commence)
                {
                    entreGuillemets = true;
                    commence = true;
                }
                else if (ch == ';')
                {
                    champs.Add(champ.ToString());
                    champ.Clear();
                    commence = false;
                }
                else if (ch == '\r' || ch == '\n')
                {
                    // CR LF counts as one break, and a lone CR or LF also ends the record.
                    if (ch == '\r' && _lecteur.Peek() == '\n') _lecteur.Read();
                    _ligneCourante++;
                    champs.Add(champ.ToString());
                    return champs;
                }
                else
                {
                    champ.Append(ch);
                    commence = true;
                }
                car = _lecteur.Read();
            }
        }

        /// <summary>
        /// Closes the file opened in the constructor.
        /// </summary>
        public void Dispose() => _lecteur.Dispose();
    }
}
