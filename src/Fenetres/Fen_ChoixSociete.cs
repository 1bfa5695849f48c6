using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Choix du dossier (société) au lancement : ouvrir un dossier de ce poste, en créer un
/// (base embarquée), en créer ou rejoindre un dont la base est sur un serveur. Le dossier
/// choisi remplit les globales que le démarrage lit ensuite ; il peut s'ouvrir seul au lancement.
/// </summary>
public class Fen_ChoixSociete : FenetreTitre
{
    /// <summary>Vrai après « Changer de dossier » : le dossier automatique ne s'ouvre pas seul.</summary>
    public static bool SansOuvertureAutomatique { get; set; }

    readonly ListBox LISTE;
    readonly CheckBox CASE_AUTO;
    readonly ChampSaisie SAI_NOM;
    readonly ChampSaisie SAI_CODE;

    public Fen_ChoixSociete() : base("Choix du dossier", 560, 470, false)
    {
        StartPosition = FormStartPosition.CenterScreen;
        Libelle("Quel dossier souhaitez-vous ouvrir ?", 20, 45, 520, 22, ContentAlignment.MiddleLeft, Theme.PoliceTitre);
        LISTE = new ListBox { Location = new Point(20, 72), Size = new Size(380, 190), Font = Theme.Police, IntegralHeight = false };
        CASE_AUTO = new CheckBox { Text = "Ouvrir ce dossier automatiquement au lancement sur ce PC", Location = new Point(20, 268), Size = new Size(520, 24), ForeColor = Theme.Texte };
        var ouvrir = Bouton("Ouvrir", 410, 72, true);
        var parametres = Bouton("Serveur...", 410, 108);
        Libelle("Nouveau dossier :", 20, 305, 520, 22, ContentAlignment.MiddleLeft, Theme.PoliceTitre);
        SAI_NOM = new ChampSaisie { Libelle = "Nom :", LargeurLibelle = 60, Location = new Point(20, 332), Size = new Size(250, 28) };
        var creer = Bouton("Sur ce PC", 280, 332);
        var serveur = Bouton("Sur un serveur", 410, 332);
        SAI_CODE = new ChampSaisie { Libelle = "Code :", LargeurLibelle = 60, Location = new Point(20, 368), Size = new Size(250, 28) };
        var rejoindre = Bouton("Rejoindre", 280, 368);
        var quitter = Bouton("Quitter", 235, 425);
        Controls.AddRange(new Control[] { LISTE, CASE_AUTO, SAI_NOM, SAI_CODE });

        LISTE.DoubleClick += (s, e) => Ouvre(Choisi);
        ouvrir.Click += (s, e) => Ouvre(Choisi);
        parametres.Click += (s, e) => ParametresServeur();
        creer.Click += (s, e) => { if (NomLibre() is string nom) { Dossiers.Cree(nom, "MN"); Ouvre(nom); } };
        serveur.Click += (s, e) => CreeSurServeur();
        rejoindre.Click += (s, e) => Rejoint();
        quitter.Click += (s, e) => Close();
        AcceptButton = ouvrir;
        CancelButton = quitter;
        Load += (s, e) => Initialise();
    }

    Button Bouton(string texte, int x, int y, bool principal = false)
    {
        var b = new BoutonCampinGest { Text = texte, Location = new Point(x, y), Size = new Size(130, 28), Principal = principal };
        Controls.Add(b);
        return b;
    }

    string Choisi => LISTE.SelectedItem as string ?? "";

    void Initialise()
    {
        Globales.DossierStocké = Dossiers.DossierAuto;
        CASE_AUTO.Checked = Globales.DossierStocké != "";
        // The stored folder opens by itself unless the user asked to change folder.
        if (!SansOuvertureAutomatique && Globales.DossierStocké != "" && Dossiers.Existe(Globales.DossierStocké))
        {
            BeginInvoke(new Action(() => Ouvre(Globales.DossierStocké)));
        }
        Remplit(Globales.DossierStocké);
    }

    void Remplit(string choisi)
    {
        LISTE.Items.Clear();
        foreach (string d in Dossiers.Liste()) LISTE.Items.Add(d);
        LISTE.SelectedItem = LISTE.Items.Contains(choisi) ? choisi : LISTE.Items.Count > 0 ? LISTE.Items[0] : null;
    }

    /// <summary>Ouvre le dossier : les globales sont remplies, le démarrage continue avec lui.</summary>
    void Ouvre(string nom)
    {
        if (nom == "") { Outils.Info("Choisissez un dossier dans la liste."); return; }
        Dossiers.Ouvre(nom);
        if (Globales.ModeFonctionnement == "CS")
        {
            // A client/serveur folder with no server yet: its settings first (or leave the program).
            if (Globales.gsAdresseServeur == "")
            {
                using var f = new FenChoixModeTravail(nom);
                var r = f.ShowDialog(this);
                if (r == DialogResult.Abort) { Close(); return; }
                if (r != DialogResult.OK) return;
            }
        }
        if (CASE_AUTO.Checked) Dossiers.DossierAuto = Globales.DossierStocké = nom;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Le nom saisi pour un nouveau dossier, s'il est utilisable ; null sinon.</summary>
    string NomLibre()
    {
        string nom = SAI_NOM.Valeur.Trim();
        if (nom == "" || nom.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || nom.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
        { Outils.Info("Saisissez le nom du nouveau dossier (sans \\ / : * ? \" < > |)."); return null; }
        if (Dossiers.Existe(nom)) { Outils.Info("Le dossier « " + nom + " » existe déjà."); return null; }
        return nom;
    }

    /// <summary>Nouveau dossier client/serveur : sa base est créée sur le serveur indiqué.</summary>
    void CreeSurServeur()
    {
        if (NomLibre() is not string nom) return;
        // The server creates the base in the folder's directory (BaseSurServeur).
        Dossiers.Cree(nom, "CS");
        Globales.gsAdresseServeur = Globales.gsCheminBaseServeur = "";
        Globales.gnPort = 0;
        using var f = new FenChoixModeTravail(nom, true);
        if (f.ShowDialog(this) == DialogResult.OK) Ouvre(nom);
        // Closed or failed, the folder stays on disk: it is listed, to be set with "Serveur...".
        else Remplit(nom);
    }

    /// <summary>Adresse et port du serveur d'un dossier client/serveur de la liste.</summary>
    void ParametresServeur()
    {
        if (Choisi == "") { Outils.Info("Choisissez un dossier dans la liste."); return; }
        Dossiers.Ouvre(Choisi);
        if (Globales.ModeFonctionnement != "CS") { Outils.Info("Le dossier « " + Choisi + " » est un dossier monoposte : sa base est sur ce PC."); return; }
        using var f = new FenChoixModeTravail(Choisi, true);
        if (f.ShowDialog(this) == DialogResult.OK) Ouvre(Choisi);
    }

    /// <summary>Premier accès d'un PC hors du bureau, avec le code donné au bureau.</summary>
    void Rejoint()
    {
        string code = SAI_CODE.Valeur.Trim();
        if (code == "") { Outils.Info("Saisissez le code donné par le bureau (Paramétrage › Accès à distance, sur le PC serveur)."); return; }
        string nom;
        Cursor = Cursors.WaitCursor;
        try { nom = AccesDistant.RejointAvecCode(code); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Net.Sockets.SocketException or AggregateException)
        {
            Cursor = Cursors.Default;
            Outils.Info(ex.Message);
            return;
        }
        Cursor = Cursors.Default;
        Remplit(nom);
        Ouvre(nom);
    }
}
