using System.IO;
using System.Security.Cryptography;
using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Commun;

/// <summary>
/// Les documents joints à travers le tunnel 'D' de l'accès à distance (envoi et lecture avec
/// progression), le service qui leur répond sur le PC serveur, et les types de fichiers refusés.
/// Une connexion par demande : une ligne, les octets annoncés, une ligne de réponse.
/// </summary>
public static class DocumentsDistants
{
    /// <summary>Programmes, scripts et raccourcis : jamais acceptés comme documents.</summary>
    private static readonly HashSet<string> Interdits = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".scr", ".pif", ".msi", ".msp", ".dll", ".cpl", ".sys", ".jar",
        ".js", ".jse", ".vbs", ".vbe", ".wsf", ".wsh", ".ps1", ".psm1", ".hta", ".reg", ".inf", ".sh",
        ".lnk", ".url", ".scf", ".application", ".appref-ms", ".gadget", ".msc",
    };

    /// <summary>Vrai pour un programme, un script ou un raccourci (d'après l'extension).</summary>
    public static bool TypeInterdit(string nomFichier) =>
        Interdits.Contains(Path.GetExtension((nomFichier ?? "").Trim().TrimEnd('.', ' ')));

    /// <summary>
    /// Enregistre un document sur le PC serveur : nouveau sur l'écriture idOperation quand
    /// idDocument vaut 0, sinon nouveau contenu du document idDocument. Renvoie son numéro.
    /// reserve vaut toujours 0 chez les appelants et ne part pas.
    /// </summary>
    public static long Envoie(Func<Stream> flux, long idOperation, long reserve, long idDocument, long utilisateur,
                              string nom, byte[] donnees, Action<long, long> progression)
    {
        using Stream f = flux();
        TunnelTelephone.EcritLigne(f, "ENVOIE " + idOperation + " " + idDocument + " " + utilisateur + " "
            + ProtocoleTelephone.NomVersReseau(nom) + " " + donnees.Length + " " + Empreinte(donnees));
        for (int fait = 0; fait < donnees.Length; fait += 65536)
        {
            int n = Math.Min(65536, donnees.Length - fait);
            f.Write(donnees, fait, n);
            progression?.Invoke(fait + n, donnees.Length);
        }
        f.Flush();
        return long.Parse(Reponse(f, 2)[1]);
    }

    /// <summary>Le nom et le contenu d'un document lu sur le PC serveur.</summary>
    public static (string Nom, byte[] Contenu) Lit(Func<Stream> flux, long idDocument, Action<long, long> progression)
    {
        using Stream f = flux();
        TunnelTelephone.EcritLigne(f, "LIT " + idDocument);
        string[] r = Reponse(f, 3);
        var contenu = new byte[long.Parse(r[2])];
        for (int fait = 0, lu; fait < contenu.Length; fait += lu)
        {
            if ((lu = f.Read(contenu, fait, Math.Min(65536, contenu.Length - fait))) <= 0)
                throw new IOException("Lecture du document interrompue.");
            progression?.Invoke(fait + lu, contenu.Length);
        }
        return (ProtocoleTelephone.NomDepuisReseau(r[1]), contenu);
    }

    private static string[] Reponse(Stream f, int mots)
    {
        string[] r = TunnelTelephone.LitLigne(f).Trim().Split(' ');
        if (r[0] == "OK" && r.Length == mots) return r;
        throw new IOException(r[0] == "ERREUR" && r.Length > 1 ? ProtocoleTelephone.NomDepuisReseau(r[1])
                                                              : "Le PC serveur n'a pas répondu.");
    }

    private static string Empreinte(byte[] d) => ProtocoleTelephone.Hexa(SHA256.Create().ComputeHash(d));

    /// <summary>Côté PC serveur : répond à une demande arrivée par le tunnel, sur la base donnée.</summary>
    internal static void Sert(Stream f, string chaineConnexion)
    {
        string[] m = TunnelTelephone.LitLigne(f).Trim().Split(' ');
        try
        {
            using var cnx = new FbConnection(chaineConnexion);
            cnx.Open();
            if (m[0] == "ENVOIE" && m.Length == 7)
            {
                string nom = ProtocoleTelephone.NomDepuisReseau(m[4]);
                var donnees = new byte[int.Parse(m[5])];
                for (int fait = 0, lu; fait < donnees.Length; fait += lu)
                    if ((lu = f.Read(donnees, fait, donnees.Length - fait)) <= 0) return;
                if (TypeInterdit(nom)) throw new IOException("Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).");
                if (Empreinte(donnees) != m[6]) throw new IOException("Le document reçu est abîmé : réessayez.");
                long utilisateur = long.Parse(m[3]), idDocument = long.Parse(m[2]);
                using var cmd = idDocument == 0
                    ? new FbCommand("INSERT INTO DOCUMENT (IDOPERATION, NOMFICHIER, TAILLE, EMPREINTE, CONTENU, AJOUTPAR, DATEAJOUT) " +
                                    "VALUES (@O, @N, @L, @E, @D, @P, @H) RETURNING IDDOCUMENT", cnx)
                    : new FbCommand("UPDATE DOCUMENT SET NOMFICHIER = @N, TAILLE = @L, EMPREINTE = @E, CONTENU = @D, MODIFPAR = @P, " +
                                    "DATEMODIF = @H WHERE IDDOCUMENT = @I", cnx);
                cmd.Parameters.AddWithValue("@O", long.Parse(m[1]));
                cmd.Parameters.AddWithValue("@I", idDocument);
                cmd.Parameters.AddWithValue("@N", nom);
                cmd.Parameters.AddWithValue("@L", (long)donnees.Length);
                cmd.Parameters.AddWithValue("@E", m[6]);
                cmd.Parameters.AddWithValue("@D", donnees);
                cmd.Parameters.AddWithValue("@P", utilisateur == 0 ? DBNull.Value : utilisateur);
                cmd.Parameters.AddWithValue("@H", DateTime.Now);
                if (idDocument == 0) idDocument = Convert.ToInt64(cmd.ExecuteScalar());
                else if (cmd.ExecuteNonQuery() == 0) throw new IOException("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");
                TunnelTelephone.EcritLigne(f, "OK " + idDocument);
            }
            else if (m[0] == "LIT" && m.Length == 2)
            {
                using var cmd = new FbCommand("SELECT NOMFICHIER, CONTENU FROM DOCUMENT WHERE IDDOCUMENT = @I", cnx);
                cmd.Parameters.AddWithValue("@I", long.Parse(m[1]));
                using var r = cmd.ExecuteReader();
                if (!r.Read()) throw new IOException("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");
                byte[] contenu = r.IsDBNull(1) ? new byte[0] : (byte[])r.GetValue(1);
                TunnelTelephone.EcritLigne(f, "OK " + ProtocoleTelephone.NomVersReseau(r.IsDBNull(0) ? "" : r.GetString(0)) + " " + contenu.Length);
                f.Write(contenu, 0, contenu.Length);
                f.Flush();
            }
        }
        catch (Exception e)
        {
            TunnelTelephone.EcritLigne(f, "ERREUR " + ProtocoleTelephone.NomVersReseau(e.Message));
        }
    }
}
