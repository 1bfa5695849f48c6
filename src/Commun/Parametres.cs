namespace ZalriTix.Commun;

/// <summary>Réglages du poste, lus dans connexion.ini à côté du programme.</summary>
public static class Parametres
{
    private static string Fichier => Path.Combine(AppContext.BaseDirectory, "connexion.ini");

    /// <summary>Mot de passe SYSDBA du serveur Firebird.</summary>
    public static string MotDePasse { get; private set; } = "";

    private static string _serveur = "";

    /// <summary>
    /// Adresse du PC serveur (appairage de ce PC) : celle de connexion.ini, sinon le serveur du dossier ouvert,
    /// sinon ce PC.
    /// </summary>
    public static string Serveur => _serveur != "" ? _serveur : Globales.ModeFonctionnement == "CS" ? Globales.gsAdresseServeur : "127.0.0.1";

    /// <summary>Lit connexion.ini ; la première fois, le fichier est créé avec la ligne du mot de passe à remplir.</summary>
    public static void Charger()
    {
        if (!File.Exists(Fichier))
            Outils.IniEcrit("FIREBIRD", "MOTDEPASSE", "METTRE_MOT_DE_PASSE_ICI", Fichier);
        MotDePasse = Outils.IniLit("FIREBIRD", "MOTDEPASSE", "", Fichier);
        _serveur = Outils.IniLit("FIREBIRD", "SERVEUR", "", Fichier);
    }
}
