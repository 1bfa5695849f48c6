namespace ZalriTix.Commun;

/// <summary>Variables globales de la séance : dossier ouvert, mode de travail, collaborateur connecté.</summary>
public static class Globales
{
    /// <summary>Répertoire du dossier ouvert ("" tant qu'aucun dossier n'est ouvert).</summary>
    public static string RepDossier = "";
    /// <summary>Nom du dossier ouvert.</summary>
    public static string gsNomBase = "";
    /// <summary>"MN" monoposte (base embarquée), "CS" client/serveur.</summary>
    public static string ModeFonctionnement = "";
    /// <summary>Licence activée.</summary>
    public static bool gbActivé;
    /// <summary>Chaîne de la licence (null sans licence).</summary>
    public static string? MaChaineLicence;
    /// <summary>PECLEUNIK du collaborateur connecté (0 : personne).</summary>
    public static long gnUtilisateur;
    /// <summary>Nom du groupware du collaborateur connecté.</summary>
    public static string gsGPWPersonne = "";
    /// <summary>Client/serveur : adresse, port et chemin de la base sur le serveur.</summary>
    public static string gsAdresseServeur = "";
    public static int gnPort;
    public static string gsCheminBaseServeur = "";
    /// <summary>Ce PC est le serveur du dossier.</summary>
    public static bool PCServeur;
    /// <summary>Dossier ouvert automatiquement au lancement sur ce PC ("" : aucun).</summary>
    public static string DossierStocké = "";
    /// <summary>Le clavier virtuel des boîtes de mot de passe n'est pas proposé.</summary>
    public static bool bNePasUtiliseClavierVirtuel;
    /// <summary>Police des titres de graphiques.</summary>
    public static Font policegraph = new("Segoe UI", 10f, FontStyle.Bold);
}
