using System.Data;
using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Commun;

/// <summary>
/// La base Firebird du dossier ouvert : embarquée dans le répertoire du dossier en monoposte,
/// sur le serveur du dossier en client/serveur. Les paramètres sont des couples ("@X", valeur).
/// </summary>
public static class Bdd
{
    /// <summary>Version du programme, comparée à celle de la base.</summary>
    internal static readonly Version VersionProgramme = typeof(Bdd).Assembly.GetName().Version;

    /// <summary>Monoposte : le moteur Firebird embarqué dans l'application ouvre le fichier du dossier, sans mot de passe.</summary>
    public static bool Embarque => Globales.ModeFonctionnement != "CS";

    /// <summary>La base est sur ce PC (embarquée, ou ce PC est le serveur du dossier).</summary>
    public static bool BaseLocale => Embarque || Dossiers.ServeurSurCePC(Globales.gsNomBase);

    /// <summary>Clés uniques que la dernière mise à jour n'a pas pu créer (valeurs en double).</summary>
    public static List<string> IndexNonCrees { get; } = new();

    private static readonly Dictionary<string, int> Longueurs = new();

    /// <summary>Chaîne de connexion à la base du dossier ouvert.</summary>
    public static string ChaineConnexion()
    {
        // The stations are counted by this name in MON$ATTACHMENTS (PostesConnectes).
        var b = new FbConnectionStringBuilder { UserID = "SYSDBA", Charset = "UTF8", Dialect = 3, Pooling = false,
                                                ApplicationName = AccesDistant.NomProgramme ?? Licence.Service };
        if (Embarque)
        {
            b.ServerType = FbServerType.Embedded;
            b.Database = Path.Combine(Globales.RepDossier, Globales.gsNomBase + ".FDB");
            // The default client library name (fbclient) is the Windows one.
            if (Environment.OSVersion.Platform == PlatformID.Unix) b.ClientLibrary = "libfbclient.so.2";
        }
        else
        {
            (b.DataSource, b.Port) = AccesDistant.Cible(Globales.gsAdresseServeur, Globales.gnPort);
            b.Database = Globales.gsCheminBaseServeur;
            b.Password = Parametres.MotDePasse;
        }
        return b.ToString();
    }

    private static readonly object Verrou = new();
    private static FbConnection? _cnx;

    /// <summary>Exécute la commande sur la connexion gardée ouverte sur la base.</summary>
    // No connection pool: with pooled connections the embedded engine (Firebird 3.0.11 under Mono) was
    // seen spinning for ever in isc_detach_database. A failed command drops the connection, so the
    // next one starts on a fresh one (a server restarted in client/server mode, for instance).
    private static T Sur<T>(string sql, (string, object)[] parametres, Func<FbCommand, T> action)
    {
        lock (Verrou)
        {
            string chaine = ChaineConnexion();
            if (_cnx?.ConnectionString != chaine)
            {
                FermeLecture();
                var cnx = new FbConnection(chaine);
                cnx.Open();
                _cnx = cnx;
            }
            try
            {
                using var cmd = Commande(_cnx, sql, parametres);
                return action(cmd);
            }
            catch (Exception)
            {
                FermeLecture();
                throw;
            }
        }
    }

    internal static FbCommand Commande(FbConnection cnx, string sql, (string, object)[] parametres)
    {
        var cmd = new FbCommand(sql, cnx);
        foreach (var (nom, valeur) in parametres) cmd.Parameters.AddWithValue(nom, valeur ?? DBNull.Value);
        return cmd;
    }

    /// <summary>Résultat d'une requête.</summary>
    public static DataTable Requete(string sql, params (string, object)[] parametres) => Sur(sql, parametres, cmd =>
    {
        var table = new DataTable();
        using (var lecteur = new FbDataAdapter(cmd)) lecteur.Fill(table);
        return table;
    });

    /// <summary>Première valeur de la première ligne ; null s'il n'y a pas de ligne.</summary>
    public static object Valeur(string sql, params (string, object)[] parametres) => Sur(sql, parametres, cmd => cmd.ExecuteScalar());

    /// <summary>Exécute une commande ; renvoie le nombre de lignes touchées.</summary>
    public static int Execute(string sql, params (string, object)[] parametres) => Sur(sql, parametres, cmd => cmd.ExecuteNonQuery());

    /// <summary>Première ligne de la table dont la colonne vaut la valeur (toutes les colonnes), ou null.</summary>
    public static DataRow? LitRecherchePremier(string table, string colonne, object valeur)
    {
        DataTable t = Requete("SELECT FIRST 1 * FROM " + table + " WHERE " + colonne + " = @V", ("@V", valeur));
        return t.Rows.Count > 0 ? t.Rows[0] : null;
    }

    /// <summary>Ajoute une ligne.</summary>
    public static void Ajoute(string table, Dictionary<string, object> champs) => Execute(Insertion(table, champs), Valeurs(champs));

    /// <summary>Ajoute une ligne et renvoie l'identifiant que la base lui a donné.</summary>
    public static long AjouteId(string table, Dictionary<string, object> champs, string colonneId) =>
        Convert.ToInt64(Valeur(Insertion(table, champs) + " RETURNING " + colonneId, Valeurs(champs)));

    /// <summary>Modifie les colonnes données de la ligne dont l'identifiant vaut id.</summary>
    public static void Modifie(string table, Dictionary<string, object> champs, string colonneId, object id) =>
        Execute("UPDATE " + table + " SET " + string.Join(", ", champs.Keys.Select((c, i) => c + " = @P" + i))
            + " WHERE " + colonneId + " = @ID", [.. Valeurs(champs), ("@ID", id)]);

    private static string Insertion(string table, Dictionary<string, object> champs) =>
        "INSERT INTO " + table + " (" + string.Join(", ", champs.Keys) + ") VALUES ("
        + string.Join(", ", champs.Keys.Select((c, i) => "@P" + i)) + ")";

    private static (string, object)[] Valeurs(Dictionary<string, object> champs) =>
        champs.Values.Select((v, i) => ("@P" + i, v)).ToArray();

    /// <summary>Expression de tri alphabétique à la française (sans tenir compte des majuscules ni des accents).</summary>
    public static string Alpha(string colonne) => colonne + " COLLATE UNICODE_CI_AI";

    /// <summary>Le texte coupé à la longueur déclarée de la colonne.</summary>
    public static string CoupePourColonne(string table, string colonne, string valeur)
    {
        string cle = table + "." + colonne;
        if (!Longueurs.TryGetValue(cle, out int longueur))
        {
            object lu = Valeur("SELECT F.RDB$CHARACTER_LENGTH FROM RDB$RELATION_FIELDS R JOIN RDB$FIELDS F"
                + " ON F.RDB$FIELD_NAME = R.RDB$FIELD_SOURCE WHERE R.RDB$RELATION_NAME = @T AND R.RDB$FIELD_NAME = @C",
                ("@T", table), ("@C", colonne));
            Longueurs[cle] = longueur = lu is null or DBNull ? 0 : Convert.ToInt32(lu);
        }
        return longueur > 0 && valeur != null && valeur.Length > longueur ? valeur.Substring(0, longueur) : valeur;
    }

    /// <summary>Ferme la connexion gardée ouverte sur la base (avant un import qui la vide, par exemple).</summary>
    public static void FermeLecture()
    {
        lock (Verrou)
        {
            _cnx?.Dispose();
            _cnx = null;
        }
    }

    /// <summary>
    /// Crée la base du dossier la première fois, puis lui ajoute les tables, colonnes, clés et index
    /// qui lui manquent, et le Superviseur s'il n'y a aucun collaborateur. Refuse une base mise à jour
    /// par une version plus récente du programme.
    /// </summary>
    public static void MetAJourBase()
    {
        IndexNonCrees.Clear();
        try { Valeur("SELECT 1 FROM RDB$DATABASE"); }
        catch (FbException e) when (e.ErrorCode == 335544344)   // I/O error on open: no database file yet
        {
            if (Embarque) Directory.CreateDirectory(Globales.RepDossier);
            FbConnection.CreateDatabase(ChaineConnexion(), 16384, true, false);
        }

        var colonnes = Requete("SELECT TRIM(RDB$RELATION_NAME) || '.' || TRIM(RDB$FIELD_NAME) FROM RDB$RELATION_FIELDS"
                + " WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0")
            .Rows.Cast<DataRow>().Select(r => (string)r[0]).ToHashSet();
        if (colonnes.Contains("PARAMDOSSIER.VALEUR")
            && Valeur("SELECT VALEUR FROM PARAMDOSSIER WHERE CLE = @C", ("@C", "VERSION")) is string v
            && Version.TryParse(v, out Version enBase) && enBase > VersionProgramme)
            throw new VersionPosteException("La base du dossier « " + Globales.gsNomBase + " » a été mise à jour par la version "
                + v + " du programme, plus récente que celle de ce poste (" + VersionProgramme + ")."
                + Environment.NewLine + Environment.NewLine + "Installez la dernière version du programme sur ce poste.");

        foreach (var (table, definitions) in ScriptBase.Tables)
        {
            if (!colonnes.Any(c => c.StartsWith(table + ".")))
                Execute("CREATE TABLE " + table + " (" + string.Join(", ", definitions) + ")");
            else
                foreach (string d in definitions.Where(d => !colonnes.Contains(table + "." + d.Split(' ')[0])))
                    Execute("ALTER TABLE " + table + " ADD " + d);
        }

        var noms = Requete("SELECT TRIM(RDB$INDEX_NAME) FROM RDB$INDICES UNION SELECT TRIM(RDB$CONSTRAINT_NAME) FROM RDB$RELATION_CONSTRAINTS")
            .Rows.Cast<DataRow>().Select(r => (string)r[0]).ToHashSet();
        foreach (var (nom, sql) in ScriptBase.Cles.Where(c => !noms.Contains(c.Nom)))
        {
            // Duplicates already in the base stop only that key; start-up lists it and goes on.
            try { Execute(sql); }
            catch (FbException) { IndexNonCrees.Add(nom); }
        }

        if (Convert.ToInt32(Valeur("SELECT COUNT(*) FROM PERSONNE")) == 0)
            Execute("INSERT INTO PERSONNE (NOMPRENOM, LOGIN) VALUES (@N, @L)", ("@N", "Superviseur"), ("@L", ""));
    }
}
