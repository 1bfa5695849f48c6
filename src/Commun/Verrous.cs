using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Commun;

/// <summary>
/// Verrous d'enregistrement partagés entre les postes (table VERROU). Un verrou tient tant que la
/// connexion qui l'a posé est ouverte : celui d'un poste arrêté sans le rendre ne bloque plus rien.
/// </summary>
public static class Verrous
{
    private static FbConnection? _cnx;
    private static string _chaine = "";
    private static long _connexion;

    /// <summary>La connexion qui tient les verrous de ce poste, gardée ouverte tant qu'ils durent.</summary>
    private static FbConnection Connexion()
    {
        string chaine = Bdd.ChaineConnexion();
        if (_cnx == null || chaine != _chaine)
        {
            _cnx?.Dispose();
            _cnx = new FbConnection(chaine);
            _cnx.Open();
            _chaine = chaine;
            using var cmd = new FbCommand("SELECT CURRENT_CONNECTION FROM RDB$DATABASE", _cnx);
            _connexion = Convert.ToInt64(cmd.ExecuteScalar());
        }
        return _cnx;
    }

    /// <summary>Ferme la connexion des verrous, ce qui les rend tous (avant de remplacer la base, par exemple).</summary>
    public static void Ferme()
    {
        _cnx?.Dispose();
        _cnx = null;
        // Its attachment number is gone with it: BloquePar must not skip another station that gets it.
        _connexion = 0;
    }

    /// <summary>Nom du poste qui tient l'enregistrement, "" s'il est libre ou tenu par ce poste.</summary>
    public static string BloquePar(string table, long id) =>
        Bdd.Valeur("SELECT FIRST 1 V.POSTE FROM VERROU V JOIN MON$ATTACHMENTS A ON A.MON$ATTACHMENT_ID = V.CONNEXION"
            + " WHERE V.NOMTABLE = @T AND V.IDENR = @I AND V.CONNEXION <> @C", ("@T", table), ("@I", id), ("@C", _connexion))
        as string ?? "";

    /// <summary>Prend l'enregistrement ; faux s'il est tenu ailleurs (poste : celui qui le tient).</summary>
    public static bool Bloque(string table, long id, out string poste)
    {
        poste = BloquePar(table, id);
        if (poste != "") return false;
        using var cmd = Bdd.Commande(Connexion(),
            "UPDATE OR INSERT INTO VERROU (NOMTABLE, IDENR, POSTE, CONNEXION) VALUES (@T, @I, @P, CURRENT_CONNECTION) MATCHING (NOMTABLE, IDENR)",
            [("@T", table), ("@I", id), ("@P", Environment.MachineName)]);
        cmd.ExecuteNonQuery();
        return true;
    }

    /// <summary>Rend l'enregistrement pris par ce poste.</summary>
    public static void Debloque(string table, long id)
    {
        using var cmd = Bdd.Commande(Connexion(), "DELETE FROM VERROU WHERE NOMTABLE = @T AND IDENR = @I AND CONNEXION = CURRENT_CONNECTION",
            [("@T", table), ("@I", id)]);
        cmd.ExecuteNonQuery();
    }
}
