using System.Data;
using System.Net.Sockets;
using System.Text;

namespace ZalriTix.Commun;

/// <summary>
/// Licence du logiciel. La clé achetée est enregistrée sur ce PC (connexion.ini, section LICENCE),
/// mais seule la confirmation du serveur d'activation (réglage SERVEUR de la même section) ouvre
/// la version complète ; sans elle le logiciel reste en version DEMO et ses limites s'appliquent.
/// En client/serveur, les postes connectés au dossier sont tenus dans la limite des licences flottantes.
/// </summary>
public static class Licence
{
    /// <summary>Début du nom de programme des sessions comptées dans MON$ATTACHMENTS.</summary>
    internal const string Service = "SOFTYGESTTRESORERIE2";

    /// <summary>Postes simultanés que la licence confirmée autorise ; 0 tant qu'elle ne l'est pas.</summary>
    internal static int PostesAutorises => _postes;
    private static int _postes;

    private static string Fichier => Path.Combine(AppContext.BaseDirectory, "connexion.ini");

    /// <summary>La clé enregistrée sur ce PC, "" sans licence.</summary>
    internal static string Cle
    {
        get => Outils.IniLit("LICENCE", "CLE", "", Fichier).Trim();
        set => Outils.IniEcrit("LICENCE", "CLE", value, Fichier);
    }

    /// <summary>
    /// Lit la licence de ce PC et la fait confirmer par le serveur d'activation : Globales.gbActivé
    /// n'est vrai qu'avec sa confirmation. Un serveur muet laisse la version DEMO, et l'activation
    /// automatique redemande plus tard.
    /// </summary>
    public static bool ControleDemarrage()
    {
        Globales.MaChaineLicence = Cle;
        Globales.gbActivé = Globales.MaChaineLicence != "" && Confirme(Demande("ACTIVE", Globales.MaChaineLicence));
        return true;
    }

    /// <summary>Licences flottantes (client/serveur) : ce poste entre s'il reste une licence libre.</summary>
    public static bool ControleAcces()
    {
        // Same rule as the phone gateway: this station is in the list, so one is taken off.
        if (Postes().Count - 1 < _postes) return true;
        Outils.Info("Le nombre de licences flottantes disponibles est épuisé." + Environment.NewLine + Environment.NewLine
            + "Vous ne pouvez pas vous connecter pour le moment au serveur." + Environment.NewLine + Environment.NewLine
            + "Veuillez essayer à nouveau plus tard.");
        return false;
    }

    /// <summary>Licence monoposte : aucun autre poste ne doit avoir le dossier ouvert.</summary>
    public static bool ControleAccesMonoposte()
    {
        var autres = AutresPostesDuDossier();
        if (autres.Count == 0) return true;
        Outils.Info("La licence monoposte ne permet qu'un poste à la fois. Le dossier est déjà ouvert sur :"
            + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, autres.Take(10)));
        return false;
    }

    /// <summary>Client/serveur : ce PC est-il celui qui porte la base du dossier ?</summary>
    public static void ControlePCouServeur() => Globales.PCServeur = Dossiers.ServeurSurCePC(Globales.gsNomBase);

    /// <summary>Inscrit ce poste et son collaborateur dans POSTECONNECTE (liste des postes connectés).</summary>
    public static void NotePoste()
    {
        string cle = PostesConnectes.CleCourante(Attachements(), Service);
        if (cle == null) return;
        Bdd.Execute("UPDATE OR INSERT INTO POSTECONNECTE (POSTE, PECLEUNIK, DATECONNEXION) " +
                    "VALUES (@P, @U, @D) MATCHING (POSTE)",
                    ("@P", cle), ("@U", Globales.gnUtilisateur), ("@D", DateTime.Now));
    }

    /// <summary>Les autres postes (PC et téléphones) qui ont ce dossier ouvert.</summary>
    public static List<string> AutresPostesDuDossier() =>
        Postes().Where(p => !p.CetAppareil).Select(p => p.Libelle).ToList();

    /// <summary>Les sessions vivantes de la base du dossier, celle de ce poste comprise.</summary>
    internal static List<PostesConnectes.Poste> Postes()
    {
        var iv = new List<(string, string, string)>();
        foreach (DataRow r in Bdd.Requete(
            "SELECT 'T', CODETEL, NOM FROM TELEPHONE UNION ALL " +
            "SELECT 'P', C.POSTE, P.NOMPRENOM FROM POSTECONNECTE C LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK").Rows)
            iv.Add((Texte(r[0]), Texte(r[1]), Texte(r[2])));
        return PostesConnectes.Liste(Attachements(), iv, Service);
    }

    private static List<(string, string, bool, DateTime?)> Attachements()
    {
        var liste = new List<(string, string, bool, DateTime?)>();
        foreach (DataRow r in Bdd.Requete(
            "SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, " +
            "IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS").Rows)
            liste.Add((Texte(r[0]), Texte(r[1]), Convert.ToInt32(r[2]) == 1, r[3] is DBNull ? null : Convert.ToDateTime(r[3])));
        return liste;
    }

    private static string Texte(object v) => v is DBNull ? "" : Convert.ToString(v).Trim();

    /// <summary>
    /// Enregistre la clé achetée : le serveur d'activation doit l'accepter pour ce PC.
    /// Muet, la clé est gardée et l'activation automatique la redemandera.
    /// </summary>
    internal static bool Enregistre(string cle, out string message)
    {
        string reponse = Demande("ACTIVE", cle);
        if (Confirme(reponse))
        {
            Cle = Globales.MaChaineLicence = cle;
            Globales.gbActivé = true;
            message = "La licence est enregistrée sur ce PC.";
            return true;
        }
        if (reponse == "")
        {
            Cle = Globales.MaChaineLicence = cle;
            message = "Le serveur d'activation ne répond pas. La clé est gardée : l'activation sera redemandée automatiquement.";
        }
        else message = "Le serveur d'activation a refusé cette licence." + Motif(reponse);
        return false;
    }

    /// <summary>Rend la licence de ce PC ; une licence active est d'abord libérée auprès du serveur d'activation.</summary>
    internal static bool Libere(out string message)
    {
        if (Cle == "") { message = "Aucune licence n'est enregistrée sur ce PC."; return false; }
        if (Globales.gbActivé)
        {
            string reponse = Demande("LIBERE", Cle);
            if (!reponse.StartsWith("OK", StringComparison.Ordinal))
            {
                message = reponse == "" ? "Le serveur d'activation ne répond pas : la licence reste enregistrée."
                                        : "Le serveur d'activation a refusé de libérer la licence." + Motif(reponse);
                return false;
            }
        }
        Cle = Globales.MaChaineLicence = "";
        Globales.gbActivé = false;
        _postes = 0;
        message = "La licence n'est plus enregistrée sur ce PC : le logiciel repasse en version DEMO.";
        return true;
    }

    /// <summary>"OK n" du serveur d'activation : la licence vaut pour n postes simultanés.</summary>
    internal static bool Confirme(string reponse)
    {
        string[] mots = reponse.Split(' ');
        if (mots[0] != "OK" || mots.Length < 2 || !int.TryParse(mots[1], out int n) || n < 1) return false;
        _postes = n;
        return true;
    }

    private static string Motif(string reponse) =>
        reponse.Length > 5 ? Environment.NewLine + Environment.NewLine + reponse.Substring(5).Trim() : "";

    /// <summary>
    /// Une ligne « ACTION clé poste » au serveur d'activation, sa ligne de réponse ;
    /// "" s'il ne répond pas. L'adresse est le réglage [LICENCE] SERVEUR (hôte:port).
    /// </summary>
    internal static string Demande(string action, string cle)
    {
        string[] adresse = Outils.IniLit("LICENCE", "SERVEUR", "127.0.0.1:3099", Fichier).Trim().Split(':');
        try
        {
            using var c = new TcpClient();
            if (adresse.Length != 2 || !c.ConnectAsync(adresse[0], int.Parse(adresse[1])).Wait(5000)) return "";
            c.ReceiveTimeout = c.SendTimeout = 15000;
            using var f = c.GetStream();
            byte[] ligne = Encoding.UTF8.GetBytes(action + " " + cle.Replace(' ', '_') + " " + Environment.MachineName.Replace(' ', '_') + "\n");
            f.Write(ligne, 0, ligne.Length);
            using var lecteur = new StreamReader(f, Encoding.UTF8);
            return (lecteur.ReadLine() ?? "").Trim();
        }
        catch (Exception ex) when (ex is SocketException or IOException or AggregateException or FormatException) { return ""; }
    }
}
