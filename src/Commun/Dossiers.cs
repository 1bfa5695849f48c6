namespace ZalriTix.Commun;

/// <summary>
/// Les dossiers (sociétés) de ce poste : chacun est un répertoire du répertoire « Dossiers » du
/// programme, avec son fichier DOSSIER.INI (mode, connexion au serveur), ses réglages .ini et, en
/// monoposte ou sur le PC serveur, sa base &lt;nom&gt;.FDB.
/// </summary>
public static class Dossiers
{
    private static string Racine => Path.Combine(AppContext.BaseDirectory, "Dossiers");

    private static string Ini(string dossier) => Path.Combine(Rep(dossier), "DOSSIER.INI");

    /// <summary>Répertoire du dossier.</summary>
    public static string Rep(string dossier) => Path.Combine(Racine, dossier);

    /// <summary>Les dossiers de ce poste.</summary>
    public static string[] Liste() =>
        Directory.Exists(Racine) ? Directory.GetDirectories(Racine).Select(Path.GetFileName).OrderBy(n => n).ToArray() : [];

    /// <summary>Le dossier existe sur ce poste.</summary>
    public static bool Existe(string dossier) => Directory.Exists(Rep(dossier));

    /// <summary>Crée le dossier avec son mode ("MN" monoposte, "CS" client/serveur).</summary>
    public static void Cree(string dossier, string mode)
    {
        Directory.CreateDirectory(Rep(dossier));
        Outils.IniEcrit("DOSSIER", "MODE", mode, Ini(dossier));
    }

    /// <summary>
    /// Ouvre le dossier choisi : ses réglages remplissent les globales, et en client/serveur sa
    /// connexion au serveur est appliquée. La base s'ouvre ensuite avec Bdd.MetAJourBase.
    /// </summary>
    public static void Ouvre(string dossier)
    {
        Globales.gsNomBase = dossier;
        Globales.RepDossier = Rep(dossier);
        Globales.ModeFonctionnement = Outils.IniLit("DOSSIER", "MODE", "MN", Ini(dossier));
        if (Globales.ModeFonctionnement != "CS") return;
        Globales.gsAdresseServeur = Outils.IniLit("SERVEUR", "ADRESSE", "", Ini(dossier));
        Globales.gnPort = (int)Outils.Val(Outils.IniLit("SERVEUR", "PORT", "3090", Ini(dossier)));
        Globales.gsCheminBaseServeur = Outils.IniLit("SERVEUR", "CHEMIN", "", Ini(dossier));
        AppliqueConnexionClientServeur();
    }

    /// <summary>Chemin de la base du dossier sur le PC serveur (le programme y est installé comme ici).</summary>
    public static string BaseSurServeur(string dossier) => Path.Combine(Rep(dossier), dossier + ".FDB");

    /// <summary>La base serveur du dossier est sur ce PC.</summary>
    public static bool ServeurSurCePC(string dossier) => File.Exists(BaseSurServeur(dossier));

    /// <summary>La base s'ouvre désormais sur le serveur indiqué par les globales (adresse, port, chemin).</summary>
    public static void AppliqueConnexionClientServeur()
    {
        Globales.ModeFonctionnement = "CS";
        Globales.RepDossier = Rep(Globales.gsNomBase);
        AccesDistant.Choisit(Globales.gsNomBase, Globales.gsAdresseServeur, Globales.gnPort);
        // Connections kept open on the previous base must not be reused.
        Bdd.FermeLecture();
    }

    /// <summary>Enregistre dans le dossier sa connexion au serveur (globales) : il devient client/serveur.</summary>
    public static void EnregistreConnexionClientServeur(string dossier)
    {
        Directory.CreateDirectory(Rep(dossier));
        Outils.IniEcrit("DOSSIER", "MODE", "CS", Ini(dossier));
        Outils.IniEcrit("SERVEUR", "ADRESSE", Globales.gsAdresseServeur, Ini(dossier));
        Outils.IniEcrit("SERVEUR", "PORT", Globales.gnPort.ToString(), Ini(dossier));
        Outils.IniEcrit("SERVEUR", "CHEMIN", Globales.gsCheminBaseServeur, Ini(dossier));
    }

    /// <summary>Dossier ouvert sans le choisir au lancement sur ce poste ("" : aucun).</summary>
    public static string DossierAuto
    {
        get => Outils.IniLit("DOSSIERS", "AUTO", "", Path.Combine(Racine, "DOSSIERS.INI"));
        set { Directory.CreateDirectory(Racine); Outils.IniEcrit("DOSSIERS", "AUTO", value, Path.Combine(Racine, "DOSSIERS.INI")); }
    }

    /// <summary>Note dans la base la version du programme qui vient de la mettre à jour.</summary>
    public static void EcritVersion() =>
        Bdd.Execute("UPDATE OR INSERT INTO PARAMDOSSIER (CLE, VALEUR) VALUES (@C, @V) MATCHING (CLE)",
            ("@C", "VERSION"), ("@V", Bdd.VersionProgramme.ToString()));
}
