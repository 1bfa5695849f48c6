/*
 * Main window: it builds the menu, the ribbon, a left column (family tree, list of displayed
 * entries, creation mode), a strip of account tabs, and a month grid that swaps places with a
 * panel of four charts. The fields _annee, _mois, _idCompte and _filtre decide what
 * AfficheOperations loads, and most actions end by calling it, which also writes the screen state
 * to PERIODE.INI. Startup runs in order: the constructor builds the controls, Load reads the toast
 * setting, and Shown restores the saved state and fills the lists. A 3-second timer then reloads
 * the grid when the tables change. Every UI handler goes through Protege, so an exception is shown
 * in a message and the window stays open. Closing asks for confirmation, saves the state, may
 * offer a backup, and relaunches the program when the user is changing dossier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

public class Fen_Demarrage : Form
{
    /// <summary>
    /// Status bar cells: Case1 spans the free width and names the dossier, Case2 shows hover help
    /// from the grid and the copy/cut hints, and Case3 holds the welcome text and opens the
    /// password dialog when clicked.
    /// </summary>
    private readonly ToolStripStatusLabel Case1;
    private readonly ToolStripStatusLabel Case2;
    private readonly ToolStripStatusLabel Case3;
    /// <summary>
    /// Its text always offers the opposite of the current _casToast state; DeclarationsGlobales and
    /// BasculeToasts rewrite it.
    /// </summary>
    private ToolStripMenuItem ANNULE_TOASTS;
    private ToolStripMenuItem Menu_AnnuleAutomatisme;
    private ToolStripMenuItem Menu_AnnuleAutomatismeDossier;
    /// <summary>
    /// Set only by "Changer de dossier..." just before Close. Fermeture resets it when the user
    /// refuses to close, and FormClosed reads it to decide whether to relaunch with /changedossier.
    /// </summary>
    private bool _changeDossier;
    /// <summary>
    /// 0 means the startup messages about automatic login or dossier are shown, and any other value
    /// suppresses them. It mirrors the TOAST key of LOGINAUTO.ini.
    /// </summary>
    private int _casToast;
    private GrilleTresorerie _grille;
    /// <summary>
    /// Polls every 3000 ms. The timer starts on Shown, stops on FormClosed, and each tick runs
    /// VerifVersion.
    /// </summary>
    private readonly System.Windows.Forms.Timer _verifVersion = new System.Windows.Forms.Timer { Interval = 3000 };
    /// <summary>
    /// Fingerprint of the OPERATION and DOCUMENT tables taken at the last load. VerifVersion
    /// compares a fresh one against it.
    /// </summary>
    private string _versionOperations = "";

    /// <summary>
    /// The top stats button calls AffichePlan(_plan - 1), so it steps back from 3 to 2 and from 2
    /// to 1.
    /// </summary>
    private int _plan = 1; // 1 : opérations du mois, 2 : statistiques par sous-familles, 3 : par familles
    private Panel _carteGrille;
    private Panel _stats;
    /// <summary>
    /// Index 0 holds month expenses, 1 month revenues, 2 year-to-date expenses and 3 year-to-date
    /// revenues. They are placed in a 2 x 2 grid at column i % 2 and row i / 2.
    /// </summary>
    private readonly GrapheBarres[] _graphesStats = new GrapheBarres[4];
    private BoutonCampinGest BT_StatsHaut;
    private BoutonCampinGest BT_StatsBas;
    private InterrupteurBascule Int_StatsTransferts;
    /// <summary>
    /// Set while RemplitStats copies the shared setting into the switch, so that the switch's
    /// CheckedChanged handler does not start a second refill.
    /// </summary>
    private bool _majTransferts;

    private Label LIB_Mois;
    private InterrupteurBascule Int_Pointe;
    private InterrupteurBascule Int_Reperes;
    private InterrupteurBascule Int_Franches;
    private BoutonCampinGest BT_Reelles;
    private BoutonCampinGest BT_Simulation;
    private ChampCombo Combo_SIMULATION;
    private CheckedListBox TABLE_SIMULATION;
    private TreeView TableFAMSSFAM;
    private FlowLayoutPanel ZR_COMPTE;
    private BandeauComptes _bandeauComptes;
    /// <summary>
    /// 14 x 14 swatches keyed "vide" (blank) and "c" + colour type. RemplitFamilles clears and
    /// refills them on each rebuild.
    /// </summary>
    private readonly ImageList _pastilles = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(14, 14) };
    /// <summary>
    /// Ribbon buttons that act on the grid selection. Coller is not among them because it works
    /// from the copy buffer.
    /// </summary>
    private readonly List<BoutonRuban> _actionsSelection = new();
    /// <summary>
    /// Today's month is only the default; InitialiseEcran replaces it when PERIODE.INI holds a
    /// valid month and year.
    /// </summary>
    private int _annee = DateTime.Today.Year;
    private int _mois = DateTime.Today.Month;
    /// <summary>
    /// 0 means no account is selected. AfficheOperations then shows an empty grid, and most actions
    /// stop through CompteExiste.
    /// </summary>
    private long _idCompte;
    /// <summary>
    /// Display filter passed to the Tresorerie queries: whether real entries show, which simulation
    /// ids show, and whether only pointed entries show.
    /// </summary>
    private readonly Tresorerie.Filtre _filtre = new();
    /// <summary>
    /// When true, new entries are created as simulation entries under the simulation chosen in
    /// Combo_SIMULATION.
    /// </summary>
    private bool _modeSimulation;
    /// <summary>
    /// Copy buffer: the operation id to paste, with 0 meaning empty. _couper tells Coller to delete
    /// the original after pasting.
    /// </summary>
    private long _idCopie;
    private bool _couper;
    /// <summary>
    /// Raised while RemplitSimulations fills the checklist, so that the ItemCheck events fired by
    /// Items.Add do not rebuild the filter from a half-filled list.
    /// </summary>
    private bool _remplitSimulations;
    /// <summary>
    /// Bold font for root and family nodes, created once on the first RemplitFamilles and reused
    /// afterwards.
    /// </summary>
    private Font _grasFamilles;

    public Fen_Demarrage()
    {
        AffichagePropre.Active(this);
        Text = "SelviVia Trésorerie®";
        Font = Theme.Police;
        BackColor = Look.Fond;
        // Automatic scaling is off; the Load handler below applies EchelleEcran instead, and
        // because it is registered first it runs before DeclarationsGlobales.
        AutoScaleMode = AutoScaleMode.None;
        Load += (_, _) => EchelleEcran.Applique(this);
        ClientSize = new Size(1030, 751);
        MinimumSize = new Size(800, 600);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        PositionFenetre.Memorise(this, true);
        KeyPreview = true;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { } // NOSONAR: pas d'icône, on continue

        var barre = new StatusStrip { SizingGrip = true, BackColor = Look.BarreEtat, ForeColor = Look.TexteTitre };
        // Draws a one-pixel line along the top edge of the status bar as a separator from the
        // content.
        barre.Paint += (s, e) => { using var p = new Pen(Look.Cadre); e.Graphics.DrawLine(p, 0, 0, barre.Width, 0); };
        Case1 = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        // Case2 and Case3 keep a fixed 330-pixel width; Case1, marked Spring, takes whatever width
        // is left.
        Case2 = new ToolStripStatusLabel { AutoSize = false, Width = 330, TextAlign = ContentAlignment.MiddleLeft, BorderSides = ToolStripStatusLabelBorderSides.Left };
        Case3 = new ToolStripStatusLabel { AutoSize = false, Width = 330, TextAlign = ContentAlignment.MiddleLeft, BorderSides = ToolStripStatusLabelBorderSides.Left };
        barre.Items.AddRange(new ToolStripItem[] { Case1, Case2, Case3 });
        Case3.ToolTipText = "Cliquez pour modifier votre mot de passe";
        Case3.MouseEnter += (s, e) => barre.Cursor = Cursors.Hand;
        Case3.MouseLeave += (s, e) => barre.Cursor = Cursors.Default;
        Case3.Click += (s, e) => Protege(MonMotDePasse);

        var zone = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 8), BackColor = Look.Fond };
        // The screen is built before the menu, but the menu items it refers to (ANNULE_TOASTS and
        // the automation items) are only used from Load and Shown, which run after the
        // constructor.
        ConstruitEcran(zone);

        var menu = ConstruitMenu();
        MainMenuStrip = menu;
        // The Fill panel is added first and the menu and status bar after it. WinForms docks the
        // controls added last first, so the menu and bar claim their edges before the zone fills
        // the rest.
        Controls.Add(zone);
        Controls.Add(menu);
        Controls.Add(barre);

        // Load fires before Shown, so the toast setting is known before FinInitialisation decides
        // whether to show toasts.
        Load += (s, e) => Protege(DeclarationsGlobales);
        Shown += (s, e) => Protege(FinInitialisation);
        // If Fermeture throws, Protege swallows the exception and e.Cancel keeps its value, so the
        // window still closes.
        FormClosing += (s, e) => Protege(() => Fermeture(e));
        FormClosed += (s, e) =>
        {
            // A plain close does nothing here; only a dossier change relaunches the executable
            // with the /changedossier argument, and a failure to start it is reported to the user.
            if (!_changeDossier) return;
            try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "/changedossier") { UseShellExecute = false }); }
            catch (Exception ex) { Outils.Erreur("Le logiciel n'a pas pu être relancé : relancez-le à la main." + Environment.NewLine + ex.Message); }
        };

        // Activation automatique faite en arrière-plan : on rafraîchit l'affichage dès qu'elle réussit.
        ActivationAuto.ActivationReussie += LicenceActivee;
        // The activation event is static, so the handler is removed on close to stop it from
        // refreshing a closed window.
        FormClosed += (s, e) => ActivationAuto.ActivationReussie -= LicenceActivee;
    }

    /// <summary>
    /// Wraps every event handler and menu action. An exception is passed to JournalErreurs to
    /// display and the window stays usable. The cursor is reset in case the failing action had set
    /// the wait cursor.
    /// </summary>
    private void Protege(Action traitement)
    {
        try { traitement(); }
        catch (Exception ex) { Cursor = Cursors.Default; JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }

    /// <summary>
    /// Rights check by code (P_..., M_..., S_..., A_...). Callers simply return when it is false
    /// and show no message of their own.
    /// </summary>
    private static bool Droit(string droit) => Droits.Autorise(droit);

    /// <summary>
    /// Returns COUNT(*) of the named table as a long; the name is inserted straight into the SQL
    /// text.
    /// </summary>
    private static long NbEnr(string table) => Convert.ToInt64(Bdd.Valeur($"SELECT COUNT(*) FROM {table}"));

    /// <summary>
    /// Runs on Load. It reads the TOAST key from LOGINAUTO.ini in the dossier folder into _casToast
    /// and sets the menu text to the opposite action.
    /// </summary>
    private void DeclarationsGlobales()
    {
        _casToast = (int)Outils.Val(Outils.IniLit("LOGINAUTO", "TOAST", "", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini")));
        ANNULE_TOASTS.Text = _casToast == 0
            ? "Ne pas faire apparaître les messages au démarrage sur l'automatisme"
            : "Faire apparaître les messages au démarrage sur l'automatisme";
    }

    /// <summary>
    /// Runs once on Shown. It fills the screen under a wait cursor, then enables the "cancel
    /// automation" menu items and shows toasts for any automatic login or dossier choice that is in
    /// effect.
    /// </summary>
    private void FinInitialisation()
    {
        // Remplir toutes les cases prend une seconde de trop : on prévient pour que le logiciel
        // ne donne pas l'impression d'être figé.
        Cursor = Cursors.WaitCursor;
        try
        {
            AfficheBienvenue();
            AfficheDossier();
            InitialiseEcran();
        }
        finally
        {
            // The finally block restores the cursor even if filling the screen throws, before
            // Protege reports the error.
            Cursor = Cursors.Default;
        }
        string login = Outils.IniLit("LOGINAUTO", "LOGINAUTO", "", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini")).Trim();
        // An empty value or "0" (the value AnnuleAutomatisme writes) means no automatic login, so
        // the menu item stays disabled.
        if (login != "" && login != "0")
        {
            Menu_AnnuleAutomatisme.Enabled = true;
            if (_casToast == 0)
                Toast.Affiche("Vous avez automatisé l'accès à SelviVia Trésorerie sur votre profil."
                    + Environment.NewLine + Environment.NewLine + "Si vous souhaitez annuler cet automatisme, menu ?", false, false);
        }
        // A non-empty stored dossier means the dossier is chosen automatically at startup;
        // AnnuleAutomatismeDossier clears it.
        if (Globales.DossierStocké != "")
        {
            Menu_AnnuleAutomatismeDossier.Enabled = true;
            if (_casToast == 0)
                Toast.Affiche("Vous avez automatisé l'accès à SelviVia Trésorerie pour la sélection du Dossier."
                    + Environment.NewLine + Environment.NewLine + "Si vous souhaitez annuler cet automatisme, menu ?", false, false);
        }
    }

    /// <summary>
    /// Looks up the connected collaborator in PERSONNE by the current user id. With no row it only
    /// informs the user. An empty LOGIN first explains how to set a first password, and then the
    /// change dialog opens in every case.
    /// </summary>
    private void MonMotDePasse()
    {
        var collaborateur = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Globales.gnUtilisateur);
        if (collaborateur == null) { Outils.Info("Aucun collaborateur n'est connecté."); return; }
        if (Convert.ToString(collaborateur["LOGIN"]).Trim() == "")
            Outils.Info("Vous n'avez pas encore de mot de passe." + Environment.NewLine + Environment.NewLine +
                        "Dans la fenêtre qui va s'ouvrir, laissez l'ancien mot de passe vide et saisissez 2 fois le mot de passe que vous souhaitez.");
        using var f = new FEN_ModifPasse(Globales.gnUtilisateur);
        f.ShowDialog(this);
    }

    /// <summary>
    /// Writes the welcome text into Case3. It is called at startup and again after the
    /// Collaborateurs window reports a change.
    /// </summary>
    private void AfficheBienvenue()
    {
        var collaborateur = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Globales.gnUtilisateur);
        if (collaborateur == null) return;
        int civ = collaborateur["CIVILITE"] is DBNull ? 0 : Convert.ToInt32(collaborateur["CIVILITE"]);
        // CIVILITE 1, 2 and 3 map to the three titles. Null or any other code gives an empty
        // title, which leaves a double space before the name.
        string personne = civ switch { 1 => "Madame", 2 => "Mademoiselle", 3 => "Monsieur", _ => "" };
        Case3.Text = " Bienvenue, " + personne + " " + Convert.ToString(collaborateur["NOMPRENOM"]).Trim();
    }

    // Le barre d'état se voit de loin : on nomme le dossier ouvert et on dit s'il est client/serveur.
    private void AfficheDossier()
    {
        // Suffix that tells a registered copy from a DEMO one. It is recomputed on each call, so a
        // licence arriving during the session updates the bar.
        string enr = Globales.gbActivé ? " - Version enregistrée" : " - Version DEMO";
        // Rafraîchi aussi quand une licence arrive pendant la séance : le mot DEMO restait sinon.
        Case1.Text = Globales.ModeFonctionnement == "CS"
            ? "Dossier : " + Globales.gsNomBase + " - Mode Client/Serveur" + (AccesDistant.Actif ? " (à distance, par Internet)" : "") + enr
            : "Dossier : " + Globales.gsNomBase + " - Mode monoposte <bases locales>" + enr;
    }

    /// <summary>
    /// Called by the background activation event and by Enregistrement when the copy becomes
    /// registered. It refreshes Case1 and runs the backup check. It has its own try/catch because
    /// the event handler is not wrapped in Protege.
    /// </summary>
    private void LicenceActivee()
    {
        AfficheDossier();
        try { SauvegardeAuto.ControleOuverture(); } catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }

    /// <summary>
    /// Closing handler. With no dossier open it closes without asking. Otherwise it confirms, saves
    /// the screen state, and then either hands over to automatic backup or may remind the user to
    /// make a manual backup.
    /// </summary>
    private void Fermeture(FormClosingEventArgs e)
    {
        if (Globales.RepDossier == "") return;
        if (!Outils.OuiNon(_changeDossier ? "Fermer le dossier « " + Globales.gsNomBase + " » pour en choisir un autre ?"
                                          : "Etes-vous certain de vouloir quitter SelviVia Trésorerie® ?"))
        {
            // Refusing cancels the close and clears _changeDossier, so a later ordinary close does
            // not relaunch the program.
            e.Cancel = true; _changeDossier = false; return;
        }
        // The screen state is saved before any backup runs, so PERIODE.INI is already written when
        // the backup starts.
        SauveEcran();
        string fichierSauve = Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI");
        // When automatic backup applies and has a folder, it handles closing itself and the
        // manual-backup reminder below is skipped.
        if (SauvegardeAuto.Concerne && SauvegardeAuto.Dossier() != "") { SauvegardeAuto.Fermeture(this); return; }
        // The reminder needs the backup right, a registered copy, and a session that is not
        // remote.
        if (Droits.VerifGroupware("P_SAUVEGARDE") && Globales.gbActivé && !AccesDistant.Actif)
        {
            // Dernière sauvegarde manuelle : lue en LOCAL (pas en base) pour ne pas retomber
            // en BDD réseau au moment de la fermeture si le serveur est déjà peu accessible.
            DateTime? dateDerniere = DateIni(Outils.IniLit("SAUVEGARDE", "DATE", "", fichierSauve));
            // JOURSAUVEGARDE gives the tolerated number of days. If it is missing or 0, the
            // default is 7.
            int joursAutorisees = (int)Outils.Val(Outils.IniLit("SAUVEGARDE", "JOURSAUVEGARDE", "", fichierSauve));
            if (joursAutorisees == 0) joursAutorisees = 7;
            // With the default of 7, a backup 10 days old gives 10 > 7 and the user is asked; one
            // exactly 7 days old is not. A missing or unreadable date always asks.
            if (dateDerniere == null || (DateTime.Today - dateDerniere.Value).Days > joursAutorisees)
                if (Outils.OuiNon("La dernière sauvegarde des bases de données date de plus de " + joursAutorisees + " jour(s)." + Environment.NewLine +
                                  "Désirez-vous lancer une sauvegarde maintenant ?"))
                { using var f = new FEN_Sauvegarde(); f.ShowDialog(this); }
        }
    }

    // Date enregistrée en tête d'un .INI : yyyyMMdd.
    private static DateTime? DateIni(string s)
    {
        // Null is treated as empty. Only the first eight characters are parsed, so trailing text
        // after yyyyMMdd is ignored. Anything shorter, or eight characters that do not form a
        // valid date, gives null.
        s = (s ?? "").Trim();
        if (s.Length < 8 || !DateTime.TryParseExact(s[..8], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)) return null;
        return d;
    }

    // ============================== Menu : tout le détail ==============================

    private ToolStripMenuItem Option(ToolStripItemCollection parent, string libelle, Action action = null)
    {
        // Creates the item and adds it to the given collection. A click handler is attached only
        // when an action is passed, and it goes through Protege. The item is returned so callers
        // can take its DropDownItems or keep a reference.
        var i = new ToolStripMenuItem(libelle);
        if (action != null) i.Click += (s, e) => Protege(action);
        parent.Add(i);
        return i;
    }

    private static void Separateur(ToolStripItemCollection parent) => parent.Add(new ToolStripSeparator());

    /// <summary>
    /// Shows the "under development" message for features that have no action yet.
    /// </summary>
    private static void AVenir() => Outils.Info("Cette fonction est en cours de développement.");

    /// <summary>
    /// Builds four top-level menus. Each rights check runs inside its action, at click time, except
    /// that the licence item's Enabled state is computed once here.
    /// </summary>
    private MenuStrip ConstruitMenu()
    {
        var menu = new MenuStrip { BackColor = Color.White, Font = Theme.Police, Padding = new Padding(6, 4, 0, 4) };

        var fichier = Option(menu.Items, "Fichier").DropDownItems;
        // Raises the dossier-change flag and then closes. Fermeture words its question for a
        // dossier change, and FormClosed relaunches the program.
        Option(fichier, "Changer de dossier...", () => { _changeDossier = true; Close(); });
        Separateur(fichier);
        Option(fichier, "Quitter", Close);

        var parametrage = Option(menu.Items, "Paramétrage").DropDownItems;
        Option(parametrage, "Modifier mon mot de passe...", MonMotDePasse);
        Separateur(parametrage);
        // The welcome text is refreshed only when the Collaborateurs window reports a change,
        // since the connected user's name or title may have changed.
        Option(parametrage, "Collaborateurs", () => { if (!Droit("P_PERSONNE")) return; using var f = new Fen_PersonneTableau(); f.ShowDialog(this); if (f.Modifie) AfficheBienvenue(); });
        Option(parametrage, "Groupwares (droits d'accès)", () => { if (!Droit("P_GROUPWARE")) return; using (var f = new Fen_GroupwareTableau()) f.ShowDialog(this); });
        Separateur(parametrage);
        Option(parametrage, "Abonnements", Abonnements);
        // Parametrage takes ownership of the new form, disposes it, and then reloads the families
        // and the grid.
        Option(parametrage, "Modes de paiement", () => { if (Droit("P_MODEPAIEMENT")) Parametrage(new Fen_ModePaiementTableau()); });
        Separateur(parametrage);
        Option(parametrage, "Nom de budget et descriptif", () => { if (Droit("P_BUDGET")) Parametrage(new Fen_NomBudgetTableau()); });
        Option(parametrage, "Gestion des montants des budgets", MontantsBudgets);
        Separateur(parametrage);
        // The remote-access window reuses the P_GROUPWARE right rather than a right of its own.
        Option(parametrage, "Accès à distance (téléphones, PC portables)", () => { if (!Droit("P_GROUPWARE")) return; using var f = new Fen_Telephones(); f.ShowDialog(this); });

        var traitements = Option(menu.Items, "Traitements").DropDownItems;
        Option(traitements, "Rechercher une ou des écritures (F1)", Rechercher);
        Separateur(traitements);
        Option(traitements, "Analyses graphiques", AnalysesGraphiques);
        Option(traitements, "Analyse des budgets", AnalyseDesBudgets);
        Option(traitements, "Plan de trésorerie", PlanDeTresorerie);
        Separateur(traitements);
        Option(traitements, "Liste des opérations - Export Excel", ListeOperations);
        Option(traitements, "Importer des écritures à partir d'un fichier Excel", ImportExcelEcritures);
        Separateur(traitements);
        Option(traitements, "Purge des documents joints", PurgeDocuments);

        var aide = Option(menu.Items, "?").DropDownItems;
        Option(aide, "A propos de SelviVia Trésorerie®", () => { using var f = new FEN_APropos(); f.ShowDialog(this); });
        Option(aide, "Besoin d'un accès distant ?", () => { using var f = new FEN_TIPSACCESDISTANT(); f.ShowDialog(this); });
        Separateur(aide);
        // A manual backup is refused for a remote session; otherwise the screen state is saved
        // first and the backup window opens.
        Option(aide, "Sauvegarder les données", () => { if (!Droit("P_SAUVEGARDE")) return;
            if (AccesDistant.Actif) { Outils.Info("La sauvegarde ne peut pas se faire à distance." + Environment.NewLine + Environment.NewLine + "Lancez-la depuis un poste du bureau."); return; }
            SauveEcran(); using var f = new FEN_Sauvegarde(); f.ShowDialog(this); });
        // The backup-folder item exists only in client/server mode. The mode is read once here
        // when the menu is built.
        if (Globales.ModeFonctionnement == "CS")
            Option(aide, "Répertoire de sauvegarde...", () => { if (!Droit("P_SAUVEGARDE")) return;
                if (AccesDistant.Actif) { Outils.Info("Ce réglage se fait depuis un poste du bureau."); return; }
                using var f = new FEN_SauvegardeAuto(false); f.ShowDialog(this); });
        Option(aide, "Restaurer une sauvegarde", () => {
            if (!Droit("P_RESTAURE")) return;
            // In client/server mode a restore must run on the server PC, outside a remote session,
            // with no other station connected. The message lists at most ten of those stations.
            if (Globales.ModeFonctionnement == "CS")
            {
                if (!Dossiers.ServeurSurCePC(Globales.gsNomBase) || AccesDistant.Actif)
                { Outils.Info("La restauration se fait sur le PC serveur." + Environment.NewLine + Environment.NewLine + "Lancez SelviVia Trésorerie sur le PC serveur, ouvrez ce dossier, puis relancez la restauration."); return; }
                var aRejoindre = Licence.AutresPostesDuDossier();
                if (aRejoindre.Count > 0)
                { Outils.Info("D'autres postes sont connectés à ce dossier :" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, aRejoindre.Take(10)) + Environment.NewLine + Environment.NewLine + "Fermez SelviVia Trésorerie sur ces postes (et sur les téléphones), puis relancez la restauration."); return; }
            }
            using var f = new FEN_Restaure(); f.ShowDialog(this);
            // A successful restore, an EasySolde import or an old-version import replaces the
            // database contents, so RepartAZero resets the selection and refills every list.
            if (f.Restauree) RepartAZero();
        });
        Option(aide, "Récupérer les données venant d'EasySolde", () => { if (!Droit("P_RESTAURE")) return;
            using var f = new Fen_MigrationEasySolde(); f.ShowDialog(this);
            if (f.Importe) RepartAZero(); });
        Separateur(aide);
        // LicenceModifiableIci is evaluated once when the menu is built. Enregistrement checks it
        // again when the item is clicked.
        Option(aide, "Enregistrer/désenregistrer la licence achetée de SelviVia Trésorerie®", Enregistrement).Enabled = LicenceModifiableIci;
        Option(aide, "Licences flottantes : postes connectés", () => { using var f = new Fen_PostesConnectes(); f.ShowDialog(this); });
        Separateur(aide);
        // Both automation items start disabled; FinInitialisation enables each one only when its
        // automation is in effect.
        Menu_AnnuleAutomatisme = Option(aide, "Annuler automatisme de connexion sur ce PC", AnnuleAutomatisme);
        Menu_AnnuleAutomatisme.Enabled = false;
        Menu_AnnuleAutomatismeDossier = Option(aide, "Annuler automatisme de dossier sur ce PC", AnnuleAutomatismeDossier);
        Menu_AnnuleAutomatismeDossier.Enabled = false;
        ANNULE_TOASTS = Option(aide, "Ne pas faire apparaître les messages au démarrage sur l'automatisme", BasculeToasts);
        Separateur(aide);
        Option(aide, "Importer les données d'une ancienne version", () => { if (!Droit("P_RESTAURE")) return; using var f = new Fen_ImportWinDev(); f.ShowDialog(this);
            if (f.Importe) RepartAZero(); });
        Separateur(aide);
        Option(aide, "Prise de contrôle à distance (Société BELVIDEX)", () =>
        {
            // The remote-control helper is looked for next to the application. The shell starts it
            // if the file exists, and a message is shown if it does not.
            string exe = Path.Combine(AppContext.BaseDirectory, "AideDistantBELVIDEX.exe");
            if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            else Outils.Info("Le programme de prise de contrôle à distance (AideDistantBELVIDEX.exe) n'est pas installé.");
        });

        return menu;
    }

    // ============================== Menu helpers ==============================

    private void AnnuleAutomatisme()
    {
        // Writing "0" makes the next startup's test at FinInitialisation treat automatic login as
        // off. If the write fails, nothing else changes and the item stays enabled.
        if (!Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", "0", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini")))
        { Outils.Info("impossible d'écrire dans le répertoire du logiciel." + Environment.NewLine + Environment.NewLine + "Traitement annulé."); return; }
        Menu_AnnuleAutomatisme.Enabled = false;
        Outils.Info("L'automatisme de connexion a bien été annulé." + Environment.NewLine + Environment.NewLine +
                    "Lors du prochain démarrage de SelviVia Trésorerie, il sera nécessaire de sélectionner un utilisateur et de saisir un mot de passe.");
    }

    private void AnnuleAutomatismeDossier()
    {
        // Clears both the persisted automatic dossier and the global copy read by
        // FinInitialisation, then disables the item.
        Dossiers.DossierAuto = ""; Globales.DossierStocké = "";
        Menu_AnnuleAutomatismeDossier.Enabled = false;
        Outils.Info("L'automatisme de sélection de Dossier bien été annulé." + Environment.NewLine + Environment.NewLine +
                    "Lors du prochain démarrage de SelviVia Trésorerie, il sera nécessaire de sélectionner un Dossier.");
    }

    private void BasculeToasts()
    {
        string fichier = Path.Combine(Globales.RepDossier, "LOGINAUTO.ini");
        // afficher is true when messages are currently suppressed. Example: with _casToast = 1, it
        // writes "0", sets _casToast to 0 and changes the menu to offer hiding them again.
        bool afficher = _casToast != 0;
        if (!Outils.IniEcrit("LOGINAUTO", "TOAST", afficher ? "0" : "1", fichier))
        { Outils.Info("impossible d'écrire dans le répertoire du logiciel." + Environment.NewLine + Environment.NewLine + "Traitement annulé."); return; }
        // The field and the menu text change only after the INI write succeeds, so they never
        // disagree with the file.
        _casToast = afficher ? 0 : 1;
        ANNULE_TOASTS.Text = afficher ? "Ne pas faire apparaître les messages au démarrage sur l'automatisme"
                                      : "Faire apparaître les messages au démarrage sur l'automatisme";
        Outils.Info(afficher ? "Les messages sur l'automatisme seront bien affichés au démarrage du logiciel."
                             : "Les messages sur l'automatisme ne seront plus affichés au démarrage du logiciel.");
    }

    // En mode CS, la licence vit sur le serveur : seul le PC serveur (ou le PC lui-même pointé
    // par l'adresse) peut l'enregistrer.
    private static bool LicenceModifiableIci =>
        Globales.ModeFonctionnement != "CS" || Dossiers.ServeurSurCePC(Globales.gsNomBase)
        || AdresseDeCePC(Globales.gsAdresseServeur);

    private static bool AdresseDeCePC(string adresse)
    {
        // Null or blank gives false. Loopback names and addresses, and this machine's name
        // (case-insensitive), give true without any network call.
        adresse = (adresse ?? "").Trim();
        if (adresse == "") return false;
        if (adresse.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || adresse == "127.0.0.1" || adresse == "::1"
            || adresse.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            // Otherwise the address must parse as an IP and equal one of the addresses resolved
            // for this host. A host name other than the machine name never matches, and any DNS
            // failure gives false.
            var locales = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
            return System.Net.IPAddress.TryParse(adresse, out var ip) && locales.Any(l => l.Equals(ip));
        }
        catch (Exception) { return false; }
    }

    private void Enregistrement()
    {
        // Checked again at click time, since the menu's Enabled state was fixed when the menu was
        // built.
        if (!LicenceModifiableIci) return;
        if (!Droit("P_LICENCE")) return;
        // Only a change from unregistered to registered runs LicenceActivee and its backup check.
        // Any other outcome, deregistration included, just refreshes the status text.
        bool avant = Globales.gbActivé;
        using (var f = new Fen_Enregistrement()) f.ShowDialog(this);   // modal : attend la fin
        if (!avant && Globales.gbActivé) LicenceActivee();
        else AfficheDossier();
    }

    /// <summary>
    /// INI file whose LASTVALUES section InitialiseEcran reads and SauveEcran writes.
    /// </summary>
    private string FichierPeriode => Path.Combine(Globales.RepDossier, "PERIODE.INI");

    // ============================== Ecran : bandeau, familles, grille ==============================

    private void ConstruitEcran(Panel zone)
    {
        // Inside the box, droite is added before gauche, so the fixed 270-pixel left column docks
        // first and the right side fills what remains.
        var boite = new Panel { Dock = DockStyle.Fill, BackColor = Look.Fond, Padding = new Padding(0, 10, 0, 0) };
        var gauche = new Panel { Dock = DockStyle.Left, Width = 270, BackColor = Look.Fond, Padding = new Padding(0, 0, 10, 0) };
        var droite = new Panel { Dock = DockStyle.Fill, BackColor = Look.Fond };
        boite.Controls.Add(droite);
        boite.Controls.Add(gauche);
        zone.Controls.Add(boite);
        // The ribbon is added after the box, so it docks at the top first and the box fills the
        // space below it.
        zone.Controls.Add(ConstruitRuban());

        ConstruitColonneGauche(gauche);

        // ZR_COMPTE is the banner's tab container. RemplitComptes and MajOnglets work on it
        // directly.
        _bandeauComptes = new BandeauComptes { Dock = DockStyle.Top }; ZR_COMPTE = _bandeauComptes.Onglets;

        var cadreGrille = new Panel { Dock = DockStyle.Fill, BackColor = Look.Cadre, Padding = new Padding(1) };
        _grille = new GrilleTresorerie { Dock = DockStyle.Fill };
        cadreGrille.Controls.Add(_grille);
        _carteGrille = cadreGrille;
        // Stats and grid are both Fill and occupy the same area; AffichePlan shows one of them at
        // a time. The banner, added last, docks on top first.
        droite.Controls.Add(ConstruitStats());
        droite.Controls.Add(cadreGrille);
        droite.Controls.Add(_bandeauComptes);

        // Grid events become actions on the current account and month, each wrapped in Protege.
        _grille.OuvreOperation += id => Protege(() => ModifieOperation(id));
        _grille.DeplaceOperation += (id, d, dc) => Protege(() => DeplaceOperation(id, d, dc));
        _grille.DeposeSousFamille += (idSf, d, dc) => Protege(() => CreeOperation(idSf, d, dc));
        _grille.ChangeMois += sens => Protege(() => ChangeMois(sens));
        // The grid's statistics shortcut opens plan 2 (by sub-family) only with an account and the
        // analysis right.
        _grille.ClicStatistiques += () => Protege(() => { if (CompteExiste() && Droit("P_ANALYSE")) AffichePlan(2); });
        // Hover help from the grid goes straight into the middle status cell.
        _grille.AideSurvol += t => Case2.Text = t;
        _grille.SelectionModifiee += MajActionsSelection;
        _grille.ContextMenuStrip = MenuGrille();

        // The polling timer starts only once the window is shown, so it never ticks before
        // InitialiseEcran has set the fingerprint.
        _verifVersion.Tick += (s, e) => Protege(VerifVersion);
        Shown += (s, e) => _verifVersion.Start();
        FormClosed += (s, e) => _verifVersion.Stop();
    }

    private static string VersionOperations()
    {
        // One query returns the row count, latest DATEMODIF and highest id of OPERATION, plus the
        // count and highest id of DOCUMENT.
        var r = Bdd.Requete("SELECT COUNT(*) AS NB, MAX(DATEMODIF) AS DM, MAX(IDOPERATION) AS MI, (SELECT COUNT(*) FROM DOCUMENT) AS ND, (SELECT MAX(IDDOCUMENT) FROM DOCUMENT) AS MD FROM OPERATION").Rows[0];
        // Joined with "|" into one string. An added or removed row changes a count, and a newer
        // DATEMODIF or a new id changes a maximum, so any of these changes makes VerifVersion
        // reload.
        return Convert.ToString(r["NB"]) + "|" + Convert.ToString(r["DM"]) + "|" + Convert.ToString(r["MI"]) + "|" + Convert.ToString(r["ND"]) + "|" + Convert.ToString(r["MD"]);
    }

    private void VerifVersion()
    {
        // No polling while the window is hidden or minimised, or when no account is selected.
        if (!Visible || WindowState == FormWindowState.Minimized || _idCompte == 0) return;
        // Another window of the application is in front, such as a modal fiche, so the grid is not
        // reloaded behind it.
        if (ActiveForm != null && ActiveForm != this) return;
        // When the application is not in the foreground, a remote session skips the check; a local
        // one still refreshes in the background.
        if (ActiveForm == null && AccesDistant.Actif) return;
        // A held mouse button may be a drag in progress on the grid, so the reload waits for the
        // next tick.
        if (MouseButtons != MouseButtons.None) return;
        // The reload keeps the scroll position and selection. AfficheOperations stores the new
        // fingerprint, so the same change does not trigger twice.
        if (VersionOperations() != _versionOperations) AfficheOperations(garderPosition: true);
    }

    // ============================== Plan / Analyse du mois ==============================

    private Panel ConstruitStats()
    {
        // Hidden at first: the window opens on plan 1, the month grid.
        _stats = new Panel { Dock = DockStyle.Fill, BackColor = Look.Fond, Visible = false };
        var gras = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        BT_StatsHaut = new BoutonCampinGest { Dock = DockStyle.Top, Height = 34, Font = gras };
        BT_StatsBas = new BoutonCampinGest
        { Dock = DockStyle.Bottom, Height = 34, Font = gras, Text = "▼   Voir les statistiques par familles pour le mois en cours" };
        // The top button steps back one level. The bottom button, shown only on plan 2, jumps to
        // plan 3 (by families).
        BT_StatsHaut.Click += (s, e) => Protege(() => AffichePlan(_plan - 1));
        BT_StatsBas.Click += (s, e) => Protege(() => AffichePlan(3));

        var grille = new TableLayoutPanel
        { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = Look.Fond, Padding = new Padding(0, 8, 0, 0) };
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grille.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        grille.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        for (int i = 0; i < 4; i++)
        {
            _graphesStats[i] = new GrapheBarres { Dock = DockStyle.Fill };
            // Each chart is wrapped in a card. Example: i = 3 goes to column 1, row 1, the
            // bottom-right cell.
            grille.Controls.Add(Fen_AnalysePeriode.CarteGraphe(_graphesStats[i]), i % 2, i / 2);
        }

        // Bandeau du haut : le bouton pleine largeur, et l'option < sans les transferts > à droite.
        var haut = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Look.Fond };
        // Docked Top when created, the button is now set to fill the top strip so it spans the
        // width left of the switch.
        BT_StatsHaut.Dock = DockStyle.Fill;
        var droite = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 190, WrapContents = false, BackColor = Look.Fond };
        Int_StatsTransferts = new InterrupteurBascule { Margin = new Padding(12, 4, 4, 0) };
        new ToolTip().SetToolTip(Int_StatsTransferts, "Retire des graphiques les écritures des familles de type Transferts (de compte à compte)");
        // A change made by the user writes the setting it shares with the analysis windows, then
        // redraws the four charts.
        Int_StatsTransferts.CheckedChanged += (s, e) =>
        {
            if (_majTransferts) return;
            Protege(() => { Analyses.SansTransfertsRegle = Int_StatsTransferts.Checked; RemplitStats(); });
        };
        droite.Controls.Add(Int_StatsTransferts);
        droite.Controls.Add(new Label
        {
            Text = "Sans les transferts",
            AutoSize = true,
            Margin = new Padding(0, 9, 0, 0),
            ForeColor = Theme.Texte
        });
        // The button (Fill) is added before the right-docked flow panel, so the switch area keeps
        // its 190 pixels.
        haut.Controls.Add(BT_StatsHaut);
        haut.Controls.Add(droite);

        // Added in the order fill, bottom, top, so the two buttons claim their edges and the
        // charts take the middle.
        _stats.Controls.Add(grille);
        _stats.Controls.Add(BT_StatsBas);
        _stats.Controls.Add(haut);
        return _stats;
    }

    /// <summary>
    /// Plan 1 shows the grid and gives it focus. Plan 2 shows the stats by sub-family with a button
    /// to plan 3. Plan 3 shows the stats by family with no bottom button. Both stats plans refill
    /// the charts.
    /// </summary>
    private void AffichePlan(int p)
    {
        _plan = p;
        _carteGrille.Visible = p == 1;
        _stats.Visible = p != 1;
        if (p == 1) { _grille.Focus(); return; }
        BT_StatsHaut.Text = p == 2 ? "▲   Retourner aux opérations du mois" : "▲   Retourner aux statistiques par sous-familles";
        BT_StatsBas.Visible = p == 2;
        RemplitStats();
    }

    // Quatre graphiques : dépenses et recettes du mois en cours, dépenses et recettes
    // cumulées de l'année, pour le compte en cours, par sous-familles ou par familles.
    private void RemplitStats()
    {
        // Nothing to draw while the grid is shown. AfficheOperations calls this after every load,
        // so the charts follow the month and account only while they are visible.
        if (_plan == 1) return;
        var lng = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        DateTime debMois = Tresorerie.PremierJour(_annee, _mois);
        // Last day of the displayed month: the first day plus one month minus one day, for example
        // the 29th for February of a leap year.
        DateTime finMois = debMois.AddMonths(1).AddDays(-1);

        // La case suit le réglage partagé avec les analyses.
        _majTransferts = true;
        // The switch is aligned with the shared setting, which an analysis window may have
        // changed; the guard stops the switch's handler from running again.
        try { Int_StatsTransferts.Checked = Analyses.SansTransfertsRegle; }
        finally { _majTransferts = false; }

        var cr = new Analyses.Criteres { Filtre = _filtre, SansTransferts = Int_StatsTransferts.Checked };
        // With no account selected, the criteria's account list stays empty.
        if (_idCompte != 0) cr.Comptes.Add(_idCompte);
        var regroupement = _plan == 2 ? Analyses.Regroupement.SousFamille : Analyses.Regroupement.Famille;
        string niveau = _plan == 2 ? "sous-familles" : "familles";
        // The account name, trimmed and empty when missing, is added to the chart subtitles.
        string compte = _idCompte == 0 ? "" : Convert.ToString(Bdd.Valeur("SELECT NOMCOMPTE FROM COMPTE WHERE IDCOMPTE = @C",
            ("@C", _idCompte)) ?? "").Trim();
        string ctitre = "Mois de " + debMois.ToString("MMMM yyyy", lng) + (compte == "" ? "" : " - " + compte);
        string ctitre2 = "Du 1er janvier au " + finMois.ToString("d MMMM yyyy", lng) + (compte == "" ? "" : " - " + compte);

        Color dep = Fen_AnalysePeriode.Depenses, rec = Fen_AnalysePeriode.Recettes;
        // The argument before the criteria is 1 for expense charts and 2 for revenue charts,
        // matching their titles and colours.
        Fen_AnalysePeriode.Repartition(_graphesStats[0], "Répartition des dépenses par " + niveau, ctitre, regroupement, debMois, finMois, 1, cr, dep);
        Fen_AnalysePeriode.Repartition(_graphesStats[1], "Répartition des recettes par " + niveau, ctitre, regroupement, debMois, finMois, 2, cr, rec);
        // The year charts cover 1 January of _annee through the end of the displayed month.
        Fen_AnalysePeriode.Repartition(_graphesStats[2], "Dépenses par " + niveau + " cumulées de l'année " + _annee, ctitre2, regroupement, new DateTime(_annee, 1, 1), finMois, 1, cr, dep);
        Fen_AnalysePeriode.Repartition(_graphesStats[3], "Recettes par " + niveau + " cumulées de l'année " + _annee, ctitre2, regroupement, new DateTime(_annee, 1, 1), finMois, 2, cr, rec);
    }

    private void RepartAZero()
    {
        // The account id goes to 0 so RemplitComptes picks the first visible account. The filter
        // goes back to real entries only and the copy buffer is emptied, since the old ids may no
        // longer exist.
        _idCompte = 0;
        _filtre.Simulations.Clear(); _filtre.Reelles = true;
        _idCopie = 0;
        // Simulations are filled first so the checklist matches the reset filter. Accounts come
        // before AfficheOperations because RemplitComptes sets _idCompte.
        RemplitSimulations(); RemplitFamilles(); RemplitComptes(); AfficheOperations(garderPosition: false);
    }

    /// <summary>
    /// Restores the last screen from PERIODE.INI, attaches the display switches, and fills every
    /// list in dependency order, ending with the first grid load.
    /// </summary>
    private void InitialiseEcran()
    {
        string Lit(string cle) => Outils.IniLit("LASTVALUES", cle, "", FichierPeriode).Trim();
        // Month and year are taken only together, with month 1 to 12 and year 1901 to 2999. For
        // example, MOIS = 13 keeps today's month and year.
        if (int.TryParse(Lit("MOIS"), out var m) && m >= 1 && m <= 12
            && int.TryParse(Lit("ANNEE"), out var a) && a > 1900 && a < 3000) { _mois = m; _annee = a; }
        // A missing or invalid IDCOMPTE leaves 0; RemplitComptes then replaces it with the first
        // visible account.
        long.TryParse(Lit("IDCOMPTE"), out _idCompte);
        // Only an explicit "0" hides real entries, so a missing key shows them.
        _filtre.Reelles = Lit("AFFICHEREELLES") != "0";
        // Example: "3;;x;7" gives [3, 7]. The empty part is dropped and "x" parses to 0, which is
        // filtered out.
        _filtre.Simulations = Lit("ListeSimulation").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, out var v) ? v : 0).Where(v => v != 0).ToList();
        _filtre.QuePointees = Lit("QuePointees") == "1";
        _modeSimulation = Lit("ModeEcriture") == "2";
        long.TryParse(Lit("IDSimulation"), out var idSim);
        _grille.Reperes = Lit("AfficherSymbol") != "0"; // repères affichés sauf si on les a coupés (Off)
        Tresorerie.CouleursFranches = Lit("CouleursFranches") == "1"; // vraies couleurs des sous-familles, texte compris

        // The switches take their saved state before their handlers are attached, so restoring
        // them does not trigger reloads.
        Int_Pointe.Checked = _filtre.QuePointees;
        Int_Reperes.Checked = _grille.Reperes;
        // Only-pointed changes the rows loaded, so it needs a reload. Markers, on the next line,
        // only need a repaint.
        Int_Pointe.CheckedChanged += (s, e) => Protege(() => { _filtre.QuePointees = Int_Pointe.Checked; AfficheOperations(true); });
        Int_Reperes.CheckedChanged += (s, e) => { _grille.Reperes = Int_Reperes.Checked; _grille.Invalidate(); };
        Int_Franches.Checked = Tresorerie.CouleursFranches;
        Int_Franches.CheckedChanged += (s, e) => Protege(() =>
        {
            Tresorerie.CouleursFranches = Int_Franches.Checked;
            RemplitFamilles();     // les pastilles suivent le réglage
            _grille.Invalidate();
        });

        // The combo must be filled before it receives the saved simulation id.
        RemplitSimulations();
        Combo_SIMULATION.Valeur = idSim;
        AfficheModeCreation();
        RemplitFamilles();
        // Accounts are filled before the first load because RemplitComptes replaces a saved
        // account that is no longer visible.
        RemplitComptes();
        AfficheOperations(garderPosition: false);
        MajActionsSelection();
    }

    private void SauveEcran()
    {
        void Ecrit(string cle, string v) => Outils.IniEcrit("LASTVALUES", cle, v, FichierPeriode);
        // Skipped when no dossier is open or the grid has not been built. AfficheOperations,
        // Fermeture and the backup menu call it.
        if (Globales.RepDossier == "" || _grille == null) return;
        // The month is written with two digits, and InitialiseEcran reads it back with
        // int.TryParse.
        Ecrit("MOIS", _mois.ToString("00")); Ecrit("ANNEE", _annee.ToString());
        Ecrit("IDCOMPTE", _idCompte.ToString());
        Ecrit("AFFICHEREELLES", _filtre.Reelles ? "1" : "0");
        Ecrit("ListeSimulation", string.Join(";", _filtre.Simulations));
        Ecrit("QuePointees", _filtre.QuePointees ? "1" : "0");
        Ecrit("ModeEcriture", _modeSimulation ? "2" : "1");
        Ecrit("IDSimulation", Combo_SIMULATION.ValeurId.ToString());
        Ecrit("AfficherSymbol", _grille.Reperes ? "1" : "0");
        Ecrit("CouleursFranches", Tresorerie.CouleursFranches ? "1" : "0");
    }

    // ------------------------- Ruban du haut : toutes les actions -------------------------

    private Control ConstruitRuban()
    {
        // The 1-pixel padding on the Cadre-coloured panel shows as a border around the white
        // ribbon.
        var cadre = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Look.Cadre, Padding = new Padding(1) };
        var ruban = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, WrapContents = false, Padding = new Padding(0) };
        cadre.Controls.Add(ruban);

        // Période : mois précédent / mois affiché / mois suivant / retour au mois en cours
        var periode = Groupe(ruban, "Période", 330);
        // Both arrows and the "Ce mois" button change the displayed month and reload without
        // keeping the position.
        var precedent = Fleche("‹", "Mois précédent", () => ChangeMois(-1));
        var suivant = Fleche("›", "Mois suivant", () => ChangeMois(1));
        LIB_Mois = new Label
        {
            Size = new Size(150, 30), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = Look.TexteTitre, UseMnemonic = false, Margin = new Padding(4, 0, 4, 0), Cursor = Cursors.Hand
        };
        // Clicking the month label opens ChoisitMois, a calendar placed under the label.
        new ToolTip().SetToolTip(LIB_Mois, "Cliquez pour choisir le mois");
        LIB_Mois.Click += (s, e) => Protege(ChoisitMois);
        var ceMois = new BoutonCampinGest { Text = "Ce mois", Size = new Size(72, 30), Principal = true, Margin = new Padding(6, 0, 0, 0) };
        ceMois.Click += (s, e) => Protege(() =>
        {
            _annee = DateTime.Today.Year;
            _mois = DateTime.Today.Month;
            AfficheOperations(false);
        });
        periode.Controls.AddRange(new Control[] { precedent, LIB_Mois, suivant, ceMois });

        // Écriture sélectionnée : les boutons ne s'activent que s'il y a une sélection (sauf Coller)
        var ecriture = Groupe(ruban, "Écriture sélectionnée", 420);
        // The last flag marks buttons that need a selection. Coller is false because it works from
        // the copy buffer and the cell under the mouse.
        foreach (var (glyphe, texte, aide, action, selection) in new (string, string, string, Action, bool)[]
        {
            ("✓", "Pointer", "Pointer l'écriture sélectionnée (Ctrl+B)", Pointer, true),
            ("↶", "Dépointer", "Annuler le pointage de l'écriture sélectionnée (Ctrl+D)", Depointer, true),
            ("⧉", "Copier", "Copier l'écriture sélectionnée (Ctrl+C)", Copier, true),
            ("✂", "Couper", "Couper l'écriture sélectionnée (Ctrl+X)", Couper, true),
            ("⎘", "Coller", "Coller l'écriture copiée à l'endroit de la souris (Ctrl+V)", () => Coller(null), false),
            ("×", "Supprimer", "Supprimer l'écriture sélectionnée (Suppr)", Supprimer, true)
        })
        {
            var b = new BoutonRuban(glyphe, texte) { Margin = new Padding(0) };
            new ToolTip().SetToolTip(b, aide);
            b.Click += (s, e) => Protege(action);
            ecriture.Controls.Add(b);
            // These buttons start out governed by MajActionsSelection, which the grid calls
            // whenever its selection changes.
            if (selection) _actionsSelection.Add(b);
        }

        // Local factories for the small switches and their labels, so the three rows of the
        // Affichage table look alike.
        InterrupteurBascule Petit() =>
            new InterrupteurBascule { Size = new Size(36, 22), Anchor = AnchorStyles.Left, Margin = new Padding(0, 2, 6, 2) };
        Label Libelle(string texteLibelle, int droite) =>
            new Label { Text = texteLibelle, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, droite, 0), ForeColor = Theme.Texte };

        // Analyses
        var analyses = Groupe(ruban, "Analyses", 260);
        foreach (var (glyphe, texte, aide, action) in new (string, string, string, Action)[]
        {
            ("▤", "Plan de tréso.", "Plan de trésorerie", PlanDeTresorerie),
            ("▥", "Graphiques", "Analyses graphiques", AnalysesGraphiques),
            ("⌕", "Rechercher", "Rechercher une ou des écritures (F1)", Rechercher)
        })
        {
            var b = new BoutonRuban(glyphe, texte) { Margin = new Padding(0), Size = new Size(80, 56) };
            new ToolTip().SetToolTip(b, aide);
            b.Click += (s, e) => Protege(action);
            analyses.Controls.Add(b);
        }

        // Affichage : interrupteurs
        var affichage = Groupe(ruban, "Affichage", 450, true);
        // A 4-column, 2-row table: switch and label pairs, with only-pointed and markers in column
        // 0 and bright colours at column 2, row 0.
        var table = new TableLayoutPanel
        { AutoSize = true, ColumnCount = 4, RowCount = 2, Margin = new Padding(0, 2, 0, 0), Padding = new Padding(0), BackColor = Color.White };
        for (int i = 0; i < 4; i++) table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        Int_Pointe = Petit();
        Int_Reperes = Petit();
        Int_Franches = Petit();
        new ToolTip().SetToolTip(Int_Franches, "Vraies couleurs des sous-familles et couleur du texte choisie (sinon : couleurs pastel)");
        table.Controls.Add(Int_Pointe, 0, 0);
        table.Controls.Add(Libelle("Que les écritures pointées", 20), 1, 0);
        table.Controls.Add(Int_Reperes, 0, 1);
        table.Controls.Add(Libelle("Repères sur les écritures", 20), 1, 1);
        table.Controls.Add(Int_Franches, 2, 0);
        table.Controls.Add(Libelle("Couleurs franches", 0), 3, 0);
        affichage.Controls.Add(table);
        return cadre;
    }

    /// <summary>
    /// Adds a fixed-width box, 82 pixels high, to the ribbon. It has a title strip and a flow
    /// panel, and the flow panel is returned for the group's controls. A vertical separator is
    /// painted on the right edge unless the box is the last one.
    /// </summary>
    private static FlowLayoutPanel Groupe(FlowLayoutPanel ruban, string titre, int largeur, bool dernier = false)
    {
        var boite = new Panel { Size = new Size(largeur, 82), Margin = new Padding(0), BackColor = Color.White };
        if (!dernier) boite.Paint += (s, e) => { using var p = new Pen(Look.Cadre); e.Graphics.DrawLine(p, boite.Width - 1, 0, boite.Width - 1, boite.Height); };
        var bandeau = new Label
        {
            Text = titre, Dock = DockStyle.Top, Height = 20, BackColor = Look.FondTitre, ForeColor = Look.TexteTitre,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold), Padding = new Padding(10, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft
        };
        var flux = new FlowLayoutPanel
        { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(10, 4, 10, 0), BackColor = Color.White };
        boite.Controls.Add(flux);
        boite.Controls.Add(bandeau);
        ruban.Controls.Add(boite);
        return flux;
    }

    /// <summary>
    /// Ribbon arrow button. Its click runs the action through Protege.
    /// </summary>
    private BoutonCampinGest Fleche(string texte, string aide, Action action)
    {
        var b = new BoutonCampinGest
        { Text = texte, Size = new Size(32, 30), Font = new Font("Segoe UI", 13f), Margin = new Padding(0, 0, 0, 0) };
        new ToolTip().SetToolTip(b, aide);
        b.Click += (s, e) => Protege(action);
        return b;
    }

    // Déroule/enroule des familles : une barre sous la liste, avec des glyphes.
    private Control BarreDeroulement()
    {
        // A 2 x 2 table of flat buttons below the tree; the paint handler draws a top border and a
        // vertical line between the two columns.
        var barre = new TableLayoutPanel
        { Dock = DockStyle.Bottom, Height = 58, ColumnCount = 2, RowCount = 2, BackColor = Color.White, Padding = new Padding(4, 3, 4, 3) };
        barre.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        barre.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        barre.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        barre.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        // Petit filet vertical au milieu, comme les séparateurs du ruban du haut.
        barre.Paint += (s, e) =>
        {
            using var p = new Pen(Look.Cadre);
            e.Graphics.DrawLine(p, 0, 0, barre.Width, 0);
            int milieu = barre.Width / 2;
            e.Graphics.DrawLine(p, milieu, 8, milieu, barre.Height - 8);
        };
        var bulle = new ToolTip();
        void Bouton(int col, int ligne, string glyphe, string texte, string aide, Action action)
        {
            var b = new System.Windows.Forms.Button
            {
                Text = glyphe + " " + texte, Dock = DockStyle.Fill, Margin = new Padding(1, 0, 1, 0),
                Padding = Padding.Empty, FlatStyle = FlatStyle.Flat, AutoEllipsis = true,
                Font = new Font("Segoe UI", 8f), ForeColor = Color.FromArgb(74, 90, 108),
                BackColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false,
                TabStop = false, Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(234, 241, 250);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(216, 230, 246);
            bulle.SetToolTip(b, aide);
            b.Click += (s, e) => Protege(action);
            barre.Controls.Add(b, col, ligne);
        }
        // Nothing happens when no node is selected.
        Bouton(0, 0, "▾", "Dérouler", "Déroule la famille sélectionnée", () => TableFAMSSFAM.SelectedNode?.Expand());
        Bouton(1, 0, "▸", "Enrouler", "Enroule la famille sélectionnée", () =>
        {
            var n = TableFAMSSFAM.SelectedNode;
            // Si on est sur une sous-famille, on enroule sa famille — pas la sous-famille.
            if (n?.Tag is NoeudFamille nf && nf.Type == 'S') n = n.Parent;
            n?.Collapse();
        });
        // BeginUpdate and EndUpdate avoid a repaint for every node. The selected node is then
        // scrolled back into view.
        Bouton(0, 1, "⊞", "Tout ouvrir", "Déroule toutes les familles", () =>
        {
            TableFAMSSFAM.BeginUpdate();
            TableFAMSSFAM.ExpandAll();
            TableFAMSSFAM.EndUpdate();
            TableFAMSSFAM.SelectedNode?.EnsureVisible();
        });
        Bouton(1, 1, "⊟", "Tout fermer", "Enroule toutes les familles", () =>
        {
            TableFAMSSFAM.BeginUpdate();
            // Every family under each root is collapsed but the roots are re-expanded, so
            // Dépenses, Revenus and Transferts stay visible with their families listed.
            foreach (TreeNode racine in TableFAMSSFAM.Nodes) { foreach (TreeNode f in racine.Nodes) f.Collapse(); racine.Expand(); }
            TableFAMSSFAM.EndUpdate();
            if (TableFAMSSFAM.Nodes.Count > 0) TableFAMSSFAM.Nodes[0].EnsureVisible();
        });
        return barre;
    }

    // ------------------------- Colonne gauche : familles + écritures + nouvelles -------------------------

    private void ConstruitColonneGauche(Panel gauche)
    {
        // Carte returns the bordered panel and its title label; the + button goes on the label.
        var familles = Carte("Familles et sous-familles", out var bandeauFamilles);
        familles.Dock = DockStyle.Fill;
        PlusTitre(bandeauFamilles, "Ajouter une famille", () => AjouteFamille());

        TableFAMSSFAM = new TreeView
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, ShowLines = false, ShowRootLines = false,
            HideSelection = false, FullRowSelect = true, ItemHeight = 24, Font = Theme.Police, ImageList = _pastilles,
            Indent = 14, ForeColor = Theme.Texte
        };
        TableFAMSSFAM.ItemDrag += (s, e) =>
        {
            // Only sub-family nodes can be dragged. The payload is the sub-family id under a
            // custom format name, offered as a copy.
            if (e.Item is TreeNode n && n.Tag is NoeudFamille nf && nf.Type == 'S')
            {
                var data = new DataObject();
                data.SetData("SelviViaTresorerie.SousFamille", nf.Id);
                TableFAMSSFAM.DoDragDrop(data, DragDropEffects.Copy);
            }
        };
        // On mouse down: Mono opens the context menu before NodeMouseClick, so its items would follow the old node.
        TableFAMSSFAM.MouseDown += (s, e) =>
        {
            if (e.Button == MouseButtons.Right && TableFAMSSFAM.GetNodeAt(e.Location) is TreeNode n) TableFAMSSFAM.SelectedNode = n;
        };
        // A double-click edits either a family or a sub-family, depending on the node type; roots
        // do nothing.
        TableFAMSSFAM.NodeMouseDoubleClick += (s, e) => Protege(ModifieFamilleSelectionnee);
        TableFAMSSFAM.ContextMenuStrip = MenuFamilles();

        var aide = new Label
        {
            Dock = DockStyle.Bottom, Height = 48, BackColor = Color.FromArgb(243, 246, 250),
            ForeColor = Color.FromArgb(91, 107, 125), Font = new Font("Segoe UI", 8.25f),
            Padding = new Padding(8, 4, 8, 4),
            Text = "Glissez une sous-famille sur un jour, colonne Débit ou Crédit, pour créer une écriture."
        };
        // The tree is added first and then brought to front, so it fills the space left between
        // the title, the expand bar and the help text.
        familles.Controls.Add(TableFAMSSFAM);
        familles.Controls.Add(BarreDeroulement());
        familles.Controls.Add(aide);
        TableFAMSSFAM.BringToFront();

        var simulations = Carte("Écritures affichées", out var bandeauSim);
        simulations.Dock = DockStyle.Top; simulations.Height = 150;
        PlusTitre(bandeauSim, "Créer une simulation", () => NouvelleSimulation());

        TABLE_SIMULATION = new CheckedListBox
        { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, CheckOnClick = true, IntegralHeight = false, Font = Theme.Police };
        // ItemCheck fires before the check state changes, so SimulationsCochees is posted with
        // BeginInvoke and reads the states after the change.
        TABLE_SIMULATION.ItemCheck += (s, e) =>
        {
            if (_remplitSimulations) return; // remplissage : la boîte « Réelles » s'y coche d'elle-même
            BeginInvoke(() => Protege(SimulationsCochees));
        };
        TABLE_SIMULATION.DoubleClick += (s, e) => Protege(ModifieSimulation);
        TABLE_SIMULATION.ContextMenuStrip = MenuSimulations();
        // A right-click selects the item under the cursor, so the context menu's modify and delete
        // act on that simulation.
        TABLE_SIMULATION.MouseDown += (s, e) =>
        {
            if (e.Button == MouseButtons.Right)
            {
                int i = TABLE_SIMULATION.IndexFromPoint(e.Location);
                if (i >= 0) TABLE_SIMULATION.SelectedIndex = i;
            }
        };
        simulations.Controls.Add(TABLE_SIMULATION);
        TABLE_SIMULATION.BringToFront();

        var nouvelle = Carte("Nouvelles écritures", out var bandeauNouv);
        nouvelle.Dock = DockStyle.Top; nouvelle.Height = 104;
        var mode = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        BT_Reelles = new BoutonCampinGest { Text = "Réelles", Location = new Point(10, 8), Size = new Size(114, 30) };
        BT_Simulation = new BoutonCampinGest { Text = "Simulation", Location = new Point(126, 8), Size = new Size(114, 30) };
        // Switching mode only updates the button styles and the combo; no data is reloaded.
        BT_Reelles.Click += (s, e) => { _modeSimulation = false; AfficheModeCreation(); };
        BT_Simulation.Click += (s, e) => { _modeSimulation = true; AfficheModeCreation(); };
        // Sans libellé : sinon le nom s'écarte du combo (Padding est en dur dans Commun).
        Combo_SIMULATION = new ChampCombo { Libelle = "", LargeurLibelle = 0, Location = new Point(10, 44), Size = new Size(230, 26) };
        // Picking a simulation in the combo warns the user when that simulation is not shown in
        // the grid.
        Combo_SIMULATION.SelectionLigne += (s, e) => Protege(VerifieSimulationCreation);
        mode.Controls.AddRange(new Control[] { BT_Reelles, BT_Simulation, Combo_SIMULATION });
        nouvelle.Controls.Add(mode);
        mode.BringToFront();

        // The Fill card is added first. Top-docked controls added later dock first, so from the
        // top come the new-entries card, a gap, the simulations card, a gap, and the family card
        // filling the rest.
        gauche.Controls.Add(familles);       // Fill : ce qui reste
        gauche.Controls.Add(Espace());
        gauche.Controls.Add(simulations);
        gauche.Controls.Add(Espace());
        gauche.Controls.Add(nouvelle);
    }

    private static Control Espace() => new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Look.Fond };

    /// <summary>
    /// The card is a Cadre-coloured panel with 1-pixel padding, which shows as a border, around a
    /// white fill and a title strip. The white panel is sent to the back so that content the caller
    /// adds and brings to front sits above it.
    /// </summary>
    private static Panel Carte(string titre, out Label bandeau)
    {
        var carte = new Panel { BackColor = Look.Cadre, Padding = new Padding(1) };
        bandeau = new Label
        { Text = titre, Dock = DockStyle.Top, Height = 28, BackColor = Look.FondTitre, ForeColor = Look.TexteTitre,
          Font = Theme.PoliceTitre, Padding = new Padding(10, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
        var blanc = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        carte.Controls.Add(blanc);
        carte.Controls.Add(bandeau);
        blanc.SendToBack();
        return carte;
    }

    // Le signe + à droite, sur la ligne du titre.
    private Button PlusTitre(Label bandeau, string aide, Action action)
    {
        // The + is docked to the right inside the title label, so it stays on the title line at
        // any width.
        var plus = new BoutonCampinGest
        { Text = "+", Size = new Size(26, 24), Font = new Font("Segoe UI", 12f), Dock = DockStyle.Right, TextePerso = Look.TexteTitre };
        new ToolTip().SetToolTip(plus, aide);
        plus.Click += (s, e) => Protege(action);
        bandeau.Controls.Add(plus);
        return plus;
    }

    // ---------------- Bandeau des comptes : onglets cliquables + + Compte ----------------

    private void RemplitComptes()
    {
        // Every existing tab is removed and disposed before the rebuild, so no controls or
        // handlers are left over.
        ZR_COMPTE.SuspendLayout();
        foreach (var c in ZR_COMPTE.Controls.Cast<Control>().ToList()) { ZR_COMPTE.Controls.Remove(c); c.Dispose(); }
        // The query comes from ComptesVisibles.Sql, which gives the accounts this user may see.
        var dt = Bdd.Requete(ComptesVisibles.Sql("IDCOMPTE, NOMCOMPTE, NUMEROCOMPTE, LOGO", ""));
        // Le compte auquel on s'était arrêté n'est plus visible (décoché, supprimé depuis un
        // autre poste) : on prend le premier compte VISIBLE, pas celui d'indice 0.
        if (dt.Rows.Count > 0 && !dt.Rows.Cast<DataRow>().Any(r => Convert.ToInt64(r["IDCOMPTE"]) == _idCompte))
            _idCompte = Convert.ToInt64(dt.Rows[0]["IDCOMPTE"]);
        // Example: saved account 5 with visible accounts [2, 8] selects 2; no visible account at
        // all selects 0.
        if (dt.Rows.Count == 0) _idCompte = 0;
        foreach (DataRow r in dt.Rows)
        {
            long id = Convert.ToInt64(r["IDCOMPTE"]);
            var onglet = new OngletCompte(
                Convert.ToString(r["NOMCOMPTE"]).Trim(),
                r["NUMEROCOMPTE"] is DBNull ? "" : Convert.ToString(r["NUMEROCOMPTE"]).Trim(),
                Fiche_COMPTE.ImageCompte(r["LOGO"] as byte[]))
            { Selectionne = id == _idCompte, Margin = new Padding(0, 0, 4, 0) };
            // Clicking the tab already selected does nothing. Another tab only changes the
            // highlights, through MajOnglets, and reloads the grid without keeping the position.
            onglet.Click += (s, e) => Protege(() =>
            {
                if (_idCompte == id) return;
                _idCompte = id; MajOnglets(); AfficheOperations(garderPosition: false);
            });
            // Editing and deleting from the tabs are offered only to users who see every account.
            if (ComptesVisibles.Tous)
            {
                onglet.DoubleClick += (s, e) => Protege(() => ModifieCompte(id));
                var menu = new ContextMenuStrip { Font = Theme.Police };
                menu.Items.Add("Modifier le compte...", null, (s, e) => Protege(() => ModifieCompte(id)));
                menu.Items.Add("Supprimer le compte...", null, (s, e) => Protege(() => SupprimeCompte(id)));
                onglet.ContextMenuStrip = menu;
            }
            // The id in Tag is what MajOnglets reads back with a cast to long.
            onglet.Tag = id;
            ZR_COMPTE.Controls.Add(onglet);
        }
        // Le signe + gris pointillé, après les onglets — sauf pour les Collaborateurs à comptes
        // limités, qui ne peuvent pas en créer.
        var plus = new BoutonCampinGest
        {
            Text = "+ Compte", Size = new Size(96, 36), Margin = new Padding(4, 6, 0, 0),
            TextePerso = Theme.Bordeaux
        };
        // Draws a dashed border around the button.
        plus.Paint += (s, e) =>
        {
            using var p = new Pen(Color.FromArgb(159, 177, 196)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            e.Graphics.DrawRectangle(p, 0, 0, plus.Width - 1, plus.Height - 1);
        };
        new ToolTip().SetToolTip(plus, "Créer un nouveau compte");
        plus.Click += (s, e) => Protege(NouveauCompte);
        // Users with limited accounts get no + button; Fixe(null) clears the fixed slot and the
        // unused button is disposed.
        if (ComptesVisibles.Tous)
            _bandeauComptes.Fixe(plus);
        else
        { plus.Dispose(); _bandeauComptes.Fixe(null); }
        ZR_COMPTE.ResumeLayout();
        // Hands the selected tab, or null when there is none, to the banner.
        _bandeauComptes.MontreOnglet(ZR_COMPTE.Controls.OfType<OngletCompte>().FirstOrDefault(o => o.Selectionne));
    }

    // Changement de compte : on ne reconstruit pas tout le bandeau (moins de scintillement).
    private void MajOnglets()
    {
        // Only the Selectionne flags change; the tabs stay in place, which avoids rebuilding the
        // whole strip.
        foreach (OngletCompte o in ZR_COMPTE.Controls.OfType<OngletCompte>()) o.Selectionne = (long)o.Tag == _idCompte;
        _bandeauComptes.MontreOnglet(ZR_COMPTE.Controls.OfType<OngletCompte>().FirstOrDefault(o => o.Selectionne));
    }

    private void NouveauCompte()
    {
        // Needs the account right and full account visibility. An unregistered copy stops at two
        // accounts.
        if (!Droit("P_COMPTE")) return;
        if (!ComptesVisibles.Tous) { Outils.Info("Vos comptes sont limités : vous ne pouvez pas créer de compte."); return; }
        if (!Globales.gbActivé && Tresorerie.NbComptes() >= 2) { Outils.Info("Vous ne pouvez plus enregistrer dans cette version DEMO."); return; }
        using var f = new Fiche_COMPTE("Création", 0);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // The new account becomes current before the rebuild. If the user cannot see it,
        // RemplitComptes falls back to the first visible account and the message explains why.
        _idCompte = f.IdCree;
        RemplitComptes();
        if (!ComptesVisibles.Voit(f.IdCree))
            Outils.Info("Le compte est créé, mais vous ne le voyez pas : vos comptes sont limités." + Environment.NewLine +
                        "Cochez-le dans votre fiche collaborateur (Paramétrage > Collaborateurs, volet « Comptes »).");
        AfficheOperations(false);
    }

    /// <summary>
    /// Needs the same right and full visibility as creation. After OK the tabs are rebuilt, since
    /// the name, number or logo may have changed, and the grid reloads in place.
    /// </summary>
    private void ModifieCompte(long id)
    {
        if (!Droit("P_COMPTE")) return;
        if (!ComptesVisibles.Tous) { Outils.Info("Vos comptes sont limités : vous ne pouvez pas modifier de compte."); return; }
        using var f = new Fiche_COMPTE("Modif", id);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        RemplitComptes(); AfficheOperations(garderPosition: true);
    }

    private void SupprimeCompte(long id)
    {
        if (!Droit("P_COMPTE")) return;
        if (!ComptesVisibles.Tous) { Outils.Info("Vos comptes sont limités : vous ne pouvez pas supprimer de compte."); return; }
        // The question gains an extra line when documents are attached to operations of this
        // account, counted through a join on OPERATION.
        if (!Outils.OuiNon("Etes vous certain de vouloir supprimer ce compte ?" + Environment.NewLine + Environment.NewLine +
                           "ATTENTION : toutes les écritures affectées à ce compte seront également supprimées !!!" +
                           (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM DOCUMENT D JOIN OPERATION O ON O.IDOPERATION = D.IDOPERATION WHERE O.IDCOMPTE = @C", ("@C", id))) > 0
                            ? Environment.NewLine + "Les documents joints à ces écritures seront supprimés eux aussi." : "")))
            return;
        Bdd.Execute("DELETE FROM COMPTE WHERE IDCOMPTE = @C", ("@C", id));
        // Deleting the current account clears the selection, so RemplitComptes picks the first
        // remaining visible account.
        if (_idCompte == id) _idCompte = 0;
        RemplitComptes(); AfficheOperations(garderPosition: false);
    }

    // ---------------- Simulations (CheckedListBox : 1re ligne « Écritures réelles ») ----------------

    private void RemplitSimulations()
    {
        // The flag is cleared in finally, so an exception during filling cannot leave ItemCheck
        // ignored for good.
        _remplitSimulations = true;
        try
        {
            var dt = Bdd.Requete("SELECT IDSIMULATION, NOMSIMULATION FROM SIMULATION ORDER BY " + Bdd.Alpha("NOMSIMULATION"));
            TABLE_SIMULATION.Items.Clear();
            // Row 0 is the "real entries" pseudo-item with Id 0, checked according to
            // _filtre.Reelles; each simulation follows in alphabetical order.
            TABLE_SIMULATION.Items.Add(new ElementSimulation { Id = 0, Nom = "Écritures réelles" }, _filtre.Reelles);
            var existantes = new HashSet<long>();
            foreach (DataRow r in dt.Rows)
            {
                long id = Convert.ToInt64(r["IDSIMULATION"]);
                existantes.Add(id);
                TABLE_SIMULATION.Items.Add(new ElementSimulation { Id = id, Nom = Convert.ToString(r["NOMSIMULATION"]).Trim() }, _filtre.Simulations.Contains(id));
            }
            // Ids of simulations deleted since the filter was built are dropped, so the filter
            // lists only existing simulations.
            _filtre.Simulations.RemoveAll(id => !existantes.Contains(id));
            // The creation combo uses the same query result as the checklist.
            Combo_SIMULATION.Remplit(dt, "NOMSIMULATION", "IDSIMULATION", "");
        }
        finally { _remplitSimulations = false; }
    }

    /// <summary>
    /// Rebuilds the filter from the check states. Example: Réelles checked, simulation 4 unchecked
    /// and simulation 9 checked give Reelles = true and Simulations = [9].
    /// </summary>
    private void SimulationsCochees()
    {
        _filtre.Reelles = false;
        _filtre.Simulations.Clear();
        for (int i = 0; i < TABLE_SIMULATION.Items.Count; i++)
        {
            if (!TABLE_SIMULATION.GetItemChecked(i)) continue;
            var e = (ElementSimulation)TABLE_SIMULATION.Items[i];
            if (e.Id == 0) _filtre.Reelles = true; else _filtre.Simulations.Add(e.Id);
        }
        AfficheOperations(true);
    }

    private void NouvelleSimulation()
    {
        if (!Droit("P_SIMULATION")) return;
        using var f = new Fiche_SIMULATION("Création", 0);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        RemplitSimulations();
    }

    private ElementSimulation SimulationSelectionnee => TABLE_SIMULATION.SelectedItem as ElementSimulation;

    private void ModifieSimulation()
    {
        var e = SimulationSelectionnee;
        // The real-entries row (Id 0) cannot be edited or deleted, and nothing happens without a
        // selection.
        if (e == null || e.Id == 0 || !Droit("P_SIMULATION")) return;
        using var f = new Fiche_SIMULATION("Modif", e.Id);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        RemplitSimulations(); AfficheOperations(true);
    }

    private void SupprimeSimulation()
    {
        var e = SimulationSelectionnee;
        if (e == null || e.Id == 0 || !Droit("P_SIMULATION")) return;
        if (!Outils.OuiNon("Etes vous certain de vouloir supprimer cette simulation ?" + Environment.NewLine + Environment.NewLine +
                           "ATTENTION : toutes les écritures affectées à cette simulation seront également supprimées !!!")) return;
        Bdd.Execute("DELETE FROM SIMULATION WHERE IDSIMULATION = @S", ("@S", e.Id));
        // The id leaves the filter before the refill, so a stale id never reaches the next query.
        _filtre.Simulations.Remove(e.Id);
        RemplitSimulations(); AfficheOperations(true);
    }

    private ContextMenuStrip MenuSimulations()
    {
        var menu = new ContextMenuStrip { Font = Theme.Police };
        menu.Items.Add("Nouvelle simulation...", null, (s, e) => Protege(NouvelleSimulation));
        var modif = menu.Items.Add("Modifier la simulation...", null, (s, e) => Protege(ModifieSimulation));
        var suppr = menu.Items.Add("Supprimer la simulation...", null, (s, e) => Protege(SupprimeSimulation));
        // Modify and delete are enabled only for a real simulation, not for the real-entries row.
        menu.Opening += (s, e) =>
        {
            bool selectionnee = SimulationSelectionnee is { Id: not 0 };
            modif.Enabled = suppr.Enabled = selectionnee;
        };
        return menu;
    }

    /// <summary>
    /// List item for the checklist. ToString returns Nom, so the list shows the name.
    /// </summary>
    private sealed class ElementSimulation
    {
        public long Id;
        public string Nom = "";
        public override string ToString() => Nom;
    }

    private void AfficheModeCreation()
    {
        // Principal gives the active mode its highlighted style; Invalidate forces both buttons to
        // repaint. The combo is enabled only in simulation mode.
        BT_Reelles.Principal = !_modeSimulation;
        BT_Simulation.Principal = _modeSimulation;
        BT_Reelles.Invalidate(); BT_Simulation.Invalidate();
        Combo_SIMULATION.Enabled = _modeSimulation;
    }

    // Si on choisit un nom de simulation qui n'est pas coché dans la liste « Écritures affichées »,
    // on prévient : les écritures créées ne seraient pas affichées.
    private void VerifieSimulationCreation()
    {
        long id = Combo_SIMULATION.ValeurId;
        // No simulation chosen (0), or one already shown, needs no warning.
        if (id == 0 || _filtre.Simulations.Contains(id)) return;
        Outils.Info("ATTENTION : Vous venez de sélectionner un Nom de Simulation pour créer vos écritures que vous n'avez pas sélectionné dans la liste des noms de simulation pour la consultation de ces écritures." + Environment.NewLine + Environment.NewLine +
                    "Si vous créez des écritures sans sélectionner ce nom, vos écritures seront bien enregistrées mais ne seront pas affichées sur votre plan de trésorerie.");
    }

    // ---------------- Familles / sous-familles (TreeView : DEPENSES / REVENUS / TRANSFERTS) ----------------

    private void RemplitFamilles()
    {
        // Names of expanded nodes (such as "R1", "F12" or "S40") are kept so the rebuilt tree can
        // reopen them.
        var deplies = new HashSet<string>(TableFAMSSFAM.Nodes.Cast<TreeNode>().SelectMany(Tous).Where(n => n.IsExpanded).Select(n => n.Name));
        // On the first fill the tree is empty and every node is expanded.
        bool premierRemplissage = TableFAMSSFAM.Nodes.Count == 0;
        TableFAMSSFAM.BeginUpdate();
        TableFAMSSFAM.Nodes.Clear();
        // The swatches are rebuilt with the tree. "vide" is a blank image that keeps roots and
        // families aligned with sub-families that have a swatch.
        _pastilles.Images.Clear();
        _pastilles.Images.Add("vide", new Bitmap(14, 14));
        _grasFamilles ??= new Font(Theme.Police, FontStyle.Bold);
        // Index 0 is unused so DEPREVTRANS values 1 to 3 index the roots directly.
        string[] racines = { "", "Dépenses", "Revenus", "Transferts" };
        var nR = new TreeNode[4];
        for (int d = 1; d <= 3; d++)
        {
            nR[d] = new TreeNode(racines[d])
            {
                Name = "R" + d, Tag = new NoeudFamille { Type = 'R', DepRevTrans = d },
                NodeFont = _grasFamilles, ForeColor = Look.TexteTitre, ImageKey = "vide", SelectedImageKey = "vide"
            };
            TableFAMSSFAM.Nodes.Add(nR[d]);
        }
        var fams = new Dictionary<long, TreeNode>();
        foreach (DataRow r in Bdd.Requete("SELECT IDFAMILLE, FAMILLE, DEPREVTRANS FROM FAMILLE ORDER BY " + Bdd.Alpha("FAMILLE")).Rows)
        {
            // A null or out-of-range DEPREVTRANS puts the family under Dépenses (1).
            int d = r["DEPREVTRANS"] is DBNull ? 1 : Convert.ToInt32(r["DEPREVTRANS"]);
            if (d < 1 || d > 3) d = 1;
            long id = Convert.ToInt64(r["IDFAMILLE"]);
            var f = new TreeNode(Convert.ToString(r["FAMILLE"]).Trim())
            {
                Name = "F" + id, Tag = new NoeudFamille { Type = 'F', Id = id, IdFamille = id, DepRevTrans = d },
                NodeFont = _grasFamilles, ForeColor = Color.FromArgb(30, 58, 95), ImageKey = "vide", SelectedImageKey = "vide"
            };
            nR[d].Nodes.Add(f);
            fams[id] = f;
        }
        foreach (DataRow r in Bdd.Requete("SELECT IDSOUSFAMILLE, SOUSFAMILLE, IDFAMILLE, COULTYPE FROM SOUSFAMILLE ORDER BY " + Bdd.Alpha("SOUSFAMILLE")).Rows)
        {
            long idFam = r["IDFAMILLE"] is DBNull ? 0 : Convert.ToInt64(r["IDFAMILLE"]);
            // A sub-family whose family is missing from FAMILLE is skipped.
            if (!fams.TryGetValue(idFam, out var nFam)) continue;
            long id = Convert.ToInt64(r["IDSOUSFAMILLE"]);
            int coulType = r["COULTYPE"] is DBNull ? 0 : Convert.ToInt32(r["COULTYPE"]);
            // One swatch per colour type, shared by every sub-family of that type.
            string cle = "c" + coulType;
            if (!_pastilles.Images.ContainsKey(cle)) _pastilles.Images.Add(cle, Pastille(coulType));
            nFam.Nodes.Add(new TreeNode(Convert.ToString(r["SOUSFAMILLE"]).Trim())
            {
                Name = "S" + id, Tag = new NoeudFamille { Type = 'S', Id = id, IdFamille = idFam, DepRevTrans = ((NoeudFamille)nFam.Tag).DepRevTrans },
                ImageKey = cle, SelectedImageKey = cle
            });
        }
        foreach (TreeNode n in TableFAMSSFAM.Nodes.Cast<TreeNode>().SelectMany(Tous))
        {
            // Familles déroulées : on les retrouve au recalcul.
            if (!premierRemplissage && !deplies.Contains(n.Name) && (n.Tag as NoeudFamille)?.Type != 'R') continue;
            n.Expand();
        }
        TableFAMSSFAM.EndUpdate();
    }

    /// <summary>
    /// Pre-order enumeration of a node and all its descendants, used to save and restore the
    /// expanded state.
    /// </summary>
    private static IEnumerable<TreeNode> Tous(TreeNode n) => new[] { n }.Concat(n.Nodes.Cast<TreeNode>().SelectMany(Tous));

    private static Bitmap Pastille(int coulType)
    {
        // Puce rectangulaire pleine : couleur de la sous-famille et bord (Tresorerie.Fond/Bord).
        var bmp = new Bitmap(14, 14);
        // A filled 11 x 11 square with a border in the sub-family's colours, inset by one pixel in
        // the 14 x 14 image.
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var fond = new SolidBrush(Tresorerie.Fond(coulType));
        using var bord = new Pen(Tresorerie.Bord(coulType));
        g.FillRectangle(fond, 1, 1, 11, 11);
        g.DrawRectangle(bord, 1, 1, 11, 11);
        return bmp;
    }

    private NoeudFamille NoeudSelectionne => TableFAMSSFAM.SelectedNode?.Tag as NoeudFamille;

    /// <summary>
    /// Tag of each tree node. Type is 'R' for a root, 'F' for a family or 'S' for a sub-family. Id
    /// is the family or sub-family id, and 0 on roots. IdFamille is the owning family for F and S.
    /// DepRevTrans is 1 to 3.
    /// </summary>
    private sealed class NoeudFamille
    {
        public char Type;
        public long Id;
        public long IdFamille;
        public int DepRevTrans;
    }

    private ContextMenuStrip MenuFamilles()
    {
        var menu = new ContextMenuStrip { Font = Theme.Police };
        menu.Items.Add("Ajouter famille", null, (s, e) => Protege(AjouteFamille));
        var modF = menu.Items.Add("Modifier famille sélectionnée", null, (s, e) => Protege(ModifieFamille));
        var supF = menu.Items.Add("Supprimer famille sélectionnée", null, (s, e) => Protege(SupprimeFamille));
        menu.Items.Add(new ToolStripSeparator());
        var ajS = menu.Items.Add("Ajouter sous-famille", null, (s, e) => Protege(AjouteSousFamille));
        var modS = menu.Items.Add("Modifier sous-famille sélectionnée", null, (s, e) => Protege(ModifieSousFamille));
        var supS = menu.Items.Add("Supprimer sous-famille sélectionnée", null, (s, e) => Protege(SupprimeSousFamille));
        menu.Items.Add(new ToolStripSeparator());
        // Changing the sub-family of entries needs its own right, and the grid reloads only when
        // the window reports a change.
        menu.Items.Add("Changer la sous-famille des écritures", null, (s, e) => Protege(() =>
        {
            if (!Droit("P_CHANGEFAMILLE")) return;
            using var f = new Fen_ChangeFamille();
            f.ShowDialog(this);
            if (f.Modifie) AfficheOperations(garderPosition: true);
        }));
        // Items are enabled by node type. Adding a sub-family is allowed from a family or a
        // sub-family, since both carry IdFamille.
        menu.Opening += (s, e) =>
        {
            var n = NoeudSelectionne;
            modF.Enabled = supF.Enabled = n?.Type == 'F';
            ajS.Enabled = n?.Type == 'F' || n?.Type == 'S';
            modS.Enabled = supS.Enabled = n?.Type == 'S';
        };
        return menu;
    }

    // Gestion des familles
    private void AjouteFamille()
    {
        // A family created from a root, family or sub-family takes that node's category. With no
        // selection it defaults to 1.
        if (!Droit("P_FAMILLE")) return;
        // Une famille nouvelle prend le type du nœud sélectionné (à 1 par défaut).
        using var f = new Fiche_FAMILLE("Création", 0, NoeudSelectionne?.DepRevTrans ?? 1);
        if (f.ShowDialog(this) == DialogResult.OK) RemplitFamilles();
    }

    private void ModifieFamille()
    {
        var n = NoeudSelectionne;
        if (n?.Type != 'F') { Outils.Info("Vous n'avez pas sélectionné une famille."); return; }
        if (!Droit("P_FAMILLE")) return;
        // In modification mode the category argument is a fixed 1.
        using var f = new Fiche_FAMILLE("Modif", n.Id, 1);
        if (f.ShowDialog(this) == DialogResult.OK) RemplitFamilles();
    }

    private void ModifieFamilleSelectionnee()
    {
        switch (NoeudSelectionne?.Type)
        {
            case 'F': ModifieFamille(); break;
            case 'S': ModifieSousFamille(); break;
        }
    }

    private void SupprimeFamille()
    {
        var n = NoeudSelectionne;
        if (n?.Type != 'F') { Outils.Info("Vous n'avez pas sélectionné une famille."); return; }
        if (!Droit("P_FAMILLE")) return;
        // A family that still has sub-families cannot be deleted.
        if (Convert.ToInt64(Bdd.Valeur("SELECT COUNT(*) FROM SOUSFAMILLE WHERE IDFAMILLE = @F", ("@F", n.Id))) > 0)
        { Outils.Info("Cette famille contient des sous-familles." + Environment.NewLine + Environment.NewLine + "Vous ne pouvez pas la supprimer."); return; }
        if (!Outils.OuiNon("Etes vous certain de vouloir supprimer cette famille ?")) return;
        Bdd.Execute("DELETE FROM FAMILLE WHERE IDFAMILLE = @F", ("@F", n.Id));
        RemplitFamilles();
    }

    private void AjouteSousFamille()
    {
        var n = NoeudSelectionne;
        // From a sub-family node, the new sub-family goes into that node's family.
        if (n == null || n.Type == 'R') { Outils.Info("Vous ne pouvez ajouter une sous famille qu'à une famille."); return; }
        if (!Droit("P_FAMILLE")) return;
        using var f = new Fiche_SOUSFAMILLE("Création", 0, n.IdFamille);
        if (f.ShowDialog(this) == DialogResult.OK) RemplitFamilles();
    }

    private void ModifieSousFamille()
    {
        var n = NoeudSelectionne;
        if (n?.Type != 'S') { Outils.Info("Vous n'avez pas sélectionné une sous-famille"); return; }
        if (!Droit("P_FAMILLE")) return;
        using var f = new Fiche_SOUSFAMILLE("Modif", n.Id, 0);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // The grid reloads too, since its entries show the sub-family's name and colours.
        RemplitFamilles(); AfficheOperations(garderPosition: true);
    }

    private void SupprimeSousFamille()
    {
        var n = NoeudSelectionne;
        if (n?.Type != 'S') { Outils.Info("Vous n'avez pas sélectionné une sous-famille"); return; }
        if (!Droit("P_FAMILLE")) return;
        // A sub-family used by any operation cannot be deleted.
        if (Convert.ToInt64(Bdd.Valeur("SELECT COUNT(*) FROM OPERATION WHERE IDSOUSFAMILLE = @S", ("@S", n.Id))) > 0)
        { Outils.Info("Cette sous-famille a déjà été utilisée pour des écritures. Vous ne pouvez pas la supprimer."); return; }
        if (!Outils.OuiNon("Etes vous certain de vouloir supprimer cette sous-famille ?")) return;
        Bdd.Execute("DELETE FROM SOUSFAMILLE WHERE IDSOUSFAMILLE = @S", ("@S", n.Id));
        RemplitFamilles();
    }

    // ---------------- Grille : chargement, navigation, créations ----------------

    private void AfficheOperations(bool garderPosition)
    {
        var premier = Tresorerie.PremierJour(_annee, _mois);
        LIB_Mois.Text = premier.ToString("MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));
        // French month names are lowercase, so the first letter is capitalised for the label.
        LIB_Mois.Text = char.ToUpper(LIB_Mois.Text[0]) + LIB_Mois.Text[1..];
        // With no account, the grid shows an empty month with zero balances. The fingerprint,
        // stats and saved state are left untouched.
        if (_idCompte == 0)
        {
            _grille.Affiche(_annee, _mois, new List<Tresorerie.Operation>(), 0, 0, 0, garderPosition);
            MajActionsSelection();
            return;
        }
        // The fingerprint is taken before the rows are read. A change made during the load then
        // differs from it and triggers another reload on the next tick.
        _versionOperations = VersionOperations();
        var liste = Tresorerie.OperationsMois(_idCompte, _annee, _mois, _filtre);
        // Debit and credit totals before the first day of the month, both filtered, are passed to
        // the grid with the account's opening balance.
        var (d, c) = Tresorerie.CumulsAvant(_idCompte, premier, _filtre);
        _grille.Affiche(_annee, _mois, liste, Tresorerie.SoldeInitial(_idCompte), d, c, garderPosition);
        MajActionsSelection();
        RemplitStats();
        // Every load saves the screen state, so PERIODE.INI always holds the last month and filter
        // shown.
        SauveEcran();
    }

    private void ChangeMois(int sens)
    {
        // Going through AddMonths handles year changes: December plus 1 gives January of the next
        // year.
        var j = Tresorerie.PremierJour(_annee, _mois).AddMonths(sens);
        _annee = j.Year; _mois = j.Month;
        AfficheOperations(false);
    }

    // Clic sur le mois affiché : saut à n'importe quel mois.
    private void ChoisitMois()
    {
        // A small tool window placed under the month label. Choosing a date closes it with OK, and
        // closing it any other way cancels.
        using var fenetre = new Form
        { FormBorderStyle = FormBorderStyle.FixedToolWindow, Text = "Aller au mois",
          StartPosition = FormStartPosition.Manual, ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false,
          AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var cal = new MonthCalendar { MaxSelectionCount = 1, SelectionStart = Tresorerie.PremierJour(_annee, _mois), Location = new Point(0, 0) };
        cal.DateSelected += (s, e) => { fenetre.DialogResult = DialogResult.OK; fenetre.Close(); };
        fenetre.Controls.Add(cal);
        fenetre.Location = LIB_Mois.PointToScreen(new Point(0, LIB_Mois.Height));
        if (fenetre.ShowDialog(this) != DialogResult.OK) return;
        // Only the year and month of the chosen date are kept; the day is ignored.
        _annee = cal.SelectionStart.Year;
        _mois = cal.SelectionStart.Month;
        AfficheOperations(false);
    }

    private void MajActionsSelection()
    {
        // No selection (IdSelection 0) or a grid not built yet disables every selection button.
        bool selection = _grille != null && _grille.IdSelection != 0;
        foreach (BoutonRuban b in _actionsSelection) b.Enabled = selection;
    }

    private bool CompteExiste()
    {
        // With an account selected the check passes. Otherwise the message depends on whether the
        // user has limited accounts or simply has none yet.
        if (_idCompte != 0) return true;
        if (!ComptesVisibles.Tous)
        { Outils.Info("Aucun compte ne vous est ouvert.\r\n\r\nDemandez à votre responsable de cocher vos comptes dans votre fiche collaborateur (Paramétrage > Collaborateurs, volet « Comptes »)."); return false; }
        Outils.Info("Avant de réaliser des traitements dans SelviVia Trésorerie, vous devez créer un compte." + Environment.NewLine + Environment.NewLine + "Cliquez sur le bouton <+ Compte> au-dessus des écritures.");
        return false;
    }

    // ------------------------- Actions (Traitements + ruban) -------------------------

    private void Abonnements() => Parametrage(new Fen_AbonnementTableau());

    private void MontantsBudgets()
    {
        if (!CompteExiste() || !Droit("P_BUDGET")) return;
        // Budget amounts require at least one budget name in NOMBUDGET.
        if (Convert.ToInt64(Bdd.Valeur("SELECT COUNT(*) FROM NOMBUDGET")) == 0)
        { Outils.Info("Avant de gérer un budget, vous devez créer un nom de budget en sélectionnant le menu au dessus."); return; }
        using var f = new Fen_GestionBudget();
        f.ShowDialog(this);
    }

    private void PlanDeTresorerie()
    { if (!CompteExiste() || !Droit("P_PLAN")) return; using var f = new Fen_PlanTresorerie(); f.ShowDialog(this); }

    private void AnalysesGraphiques()
    { if (!CompteExiste() || !Droit("P_ANALYSE")) return; using var f = new Fen_AnalysePeriode(null, null, 0); f.ShowDialog(this); }

    private void AnalyseDesBudgets()
    { if (!CompteExiste() || !Droit("P_ANALYSEBUDGET")) return; using var f = new Fen_AnalyseBudget(); f.ShowDialog(this); }

    private void Rechercher()
    {
        if (!CompteExiste()) return;
        using var f = new Fen_Recherche();
        // OK with a target id moves to that operation. Otherwise, if the search window changed
        // data, the grid reloads in place.
        if (f.ShowDialog(this) == DialogResult.OK && f.IdAller != 0)
        {
            // Sauter à la date de l'opération ET au compte de l'opération (le filtre de la
            // grille est « écritures du compte en cours »).
            var op = Tresorerie.Lit(f.IdAller);
            // The target operation may have been deleted meanwhile.
            if (op == null) { Outils.Info("Impossible de se positionner sur l'opération sélectionnée."); return; }
            var dateOp = Convert.ToDateTime(op["DATE_"]);
            _annee = dateOp.Year; _mois = dateOp.Month;
            _idCompte = Convert.ToInt64(op["IDCOMPTE"]);
            // Both the month and the account change, because the grid only shows entries of the
            // current account.
            MajOnglets();
            AfficheOperations(garderPosition: false);
            _grille.Selectionne(f.IdAller);
            // Le filtre de la grille (simulations, pointées) peut masquer l'opération :
            // on prévient au lieu de rester muet.
            if (!_grille.Operations.Any(x => x.Id == f.IdAller))
                Outils.Info("L'écriture n'est pas affichée : vérifiez les écritures cochées (réelles, simulations) et l'interrupteur <Que les écritures pointées>.");
        }
        else if (f.Modifie) AfficheOperations(garderPosition: true);
    }

    private void ListeOperations()
    { if (!CompteExiste() || !Droit("P_LISTE")) return; using var f = new Fen_ListeOperations(_idCompte); f.ShowDialog(this); if (f.Modifie) AfficheOperations(garderPosition: true); }

    // Purge des documents joints
    private void PurgeDocuments()
    {
        if (!CompteExiste() || !Droit("S_DOC")) return;
        // The document purge is refused in a remote session.
        if (AccesDistant.Actif) { Outils.Info("La purge des documents se fait au bureau, pas à distance par Internet."); return; }
        using var f = new Fen_PurgeDocuments();
        f.ShowDialog(this);
        // Au retour, la liste est actualisée.
        AfficheOperations(garderPosition: true);
    }

    private void ImportExcelEcritures()
    { if (!CompteExiste() || !Droit("P_IMPORT")) return; using var f = new FEN_ImportOperation(_idCompte); f.ShowDialog(this); if (f.Importe) AfficheOperations(garderPosition: true); }

    /// <summary>
    /// The form is disposed in every case, even when CompteExiste stops it before it is shown.
    /// Families and the grid are then reloaded either way.
    /// </summary>
    private void Parametrage(System.Windows.Forms.Form tableau)
    { using (tableau) { if (!CompteExiste()) return; tableau.ShowDialog(this); } RemplitFamilles(); AfficheOperations(garderPosition: true); }

    // ------------------------- Opérations : modification / déplacement / création -------------------------
    // Pointées ou sans droit de modification : consultation seule.

    // Verrou posé par un autre poste : on prévient (l'opération est en cours d'utilisation).
    private bool BloqueeAilleurs(long id)
    {
        // An empty station name means no other station holds the lock.
        string poste = Verrous.BloquePar("OPERATION", id);
        if (poste == "") return false;
        var op = Tresorerie.Lit(id);
        // When the operation can still be read, the message names its date and amount; otherwise
        // that part is left out.
        string qui = op == null ? "" : "du " + Convert.ToDateTime(op["DATE_"]).ToString("dd/MM/yyyy") + " d'un montant de " + Tresorerie.Montant(Convert.ToDecimal(op["MONTANT"] is DBNull ? (object)0 : op["MONTANT"])) + " ";
        Outils.Info("L'opération " + qui + "est actuellement en cours d'utilisation sur le poste : " + poste + "." + Environment.NewLine + Environment.NewLine + "Vous ne pouvez pas y accéder pour le moment.");
        return true;
    }

    /// <summary>
    /// A missing row or a null POINTEE counts as not pointed; only the value 1 counts as pointed.
    /// </summary>
    private static bool EstPointee(long id) => Convert.ToInt32(Bdd.Valeur("SELECT COALESCE(POINTEE, 0) FROM OPERATION WHERE IDOPERATION = @I", ("@I", id)) ?? 0) == 1;

    private void ModifieOperation(long id)
    {
        // Pointed entries, or users without the modify right, get a read-only fiche with no lock
        // check, and the grid reloads afterwards.
        if (EstPointee(id) || !Droits.VerifGroupware("M_OPERATION"))
        {
            using var f = new Fiche_OPERATION("Consultation", id, null);
            f.ShowDialog(this);
            AfficheOperations(garderPosition: true);
            return;
        }
        if (BloqueeAilleurs(id)) return;
        using (var f = new Fiche_OPERATION("Modif", id, null))
        {
            // In modification mode the grid reloads only when the fiche returns OK.
            if (f.ShowDialog(this) == DialogResult.OK) AfficheOperations(garderPosition: true);
        }
    }

    // Déplacement par glisser-déposer vers un autre jour ou une autre colonne (débit/crédit) :
    // refusé pour une opération pointée ou issue d'un abonnement.
    private void DeplaceOperation(long id, DateTime date, int dc)
    {
        var row = Tresorerie.Lit(id);
        // A missing operation or a missing right reloads the grid, so the dragged entry goes back
        // to its place.
        if (row == null) { AfficheOperations(garderPosition: true); return; }
        if (!Droit("M_OPERATION")) { AfficheOperations(garderPosition: true); return; }
        if (BloqueeAilleurs(id)) return;
        if (Convert.ToInt32(row["POINTEE"] is DBNull ? (object)0 : row["POINTEE"]) == 1)
        { Outils.Info("Vous ne pouvez pas déplacer une opération pointée."); return; }
        if (!(row["IDABONNEMENT"] is DBNull) && Convert.ToInt64(row["IDABONNEMENT"]) != 0)
        { Outils.Info("Vous ne pouvez pas déplacer une opération issue d'un abonnement."); return; }
        // The move happens only after the lock, pointed and subscription checks pass.
        Tresorerie.Deplace(id, date, dc);
        AfficheOperations(garderPosition: true);
    }

    // Création d'une écriture en déposant une sous-famille sur un jour
    private void CreeOperation(long idSousFamille, DateTime date, int dc)
    {
        if (!Droit("A_OPERATION")) return;
        // Checks run in order: right, demo limit, only-pointed mode, an account, and a simulation
        // name when in simulation mode.
        if (Tresorerie.DemoBloqueOperation()) return; // plus de nouvelles écritures en version DEMO
        if (_filtre.QuePointees) { Outils.Info("Vous ne pouvez pas créer une opération en mode <Que écritures pointées>." + Environment.NewLine + Environment.NewLine + "Décochez l'interrupteur correspondant."); return; }
        if (_idCompte == 0) { Outils.Info(ComptesVisibles.Tous ? "Avant de créer des opérations, vous devez créer un compte." : "Aucun compte ne vous est ouvert.\r\n\r\nDemandez à votre responsable de cocher vos comptes dans votre fiche collaborateur (Paramétrage > Collaborateurs, volet « Comptes »)."); return; }
        // Mode simulation pour créer une opération sans avoir défini le nom de la simulation
        if (_modeSimulation && Combo_SIMULATION.ValeurId == 0) { Outils.Info("Vous avez sélectionné le mode <Simulation> pour créer vos écritures mais vous n'avez pas choisi un Nom de Simulation." + Environment.NewLine + Environment.NewLine + "Choisissez ce Nom dans la fenêtre en haut à gauche pour pouvoir créer des écritures en mode simulation ou créez un nouveau Nom de simulation."); return; }
        var sf = Bdd.LitRecherchePremier("SOUSFAMILLE", "IDSOUSFAMILLE", idSousFamille);
        if (sf == null) return;
        long idFamille = sf["IDFAMILLE"] is DBNull ? 0 : Convert.ToInt64(sf["IDFAMILLE"]);
        // The sub-family's family gives the category, with 1 when it is null.
        int depRevTrans = Convert.ToInt32(Bdd.Valeur("SELECT COALESCE(DEPREVTRANS, 1) FROM FAMILLE WHERE IDFAMILLE = @F", ("@F", idFamille)) ?? 1);
        // The fiche opens pre-filled with the drop's account, day and debit/credit column, the
        // sub-family name as label, its default payment mode and the creation mode.
        var d = new Fiche_OPERATION.Nouvelle
        {
            IdCompte = _idCompte, Date = date, DC = dc, IdSousFamille = idSousFamille, Libelle = Convert.ToString(sf["SOUSFAMILLE"]).Trim(),
            IdModePaiement = sf["IDMODEPAIEMENT"] is DBNull ? 0 : Convert.ToInt64(sf["IDMODEPAIEMENT"]),
            Simulation = _modeSimulation, IdSimulation = _modeSimulation ? Combo_SIMULATION.ValeurId : 0
        };
        long cible = 0;
        if (depRevTrans == 3) // les Transferts portent en plus le compte avec lequel on crée le miroir
        {
            using var c = new Popup_Compte(_idCompte);
            c.ShowDialog(this);
            // The account popup returns -2 when no target is taken; any other value marks the
            // entry as a transfer to that account.
            if (c.Valeur != -2) { cible = c.Valeur; d.Transfert = true; d.IdCompteTransfert = cible; }
        }
        using var f = new Fiche_OPERATION("Création", 0, d);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // The mirror entry on the target account is created only after the fiche is confirmed and
        // a target was chosen.
        if (cible != 0) Tresorerie.CreeMiroirTransfert(f.IdOperation, cible, _idCompte);
        AfficheOperations(garderPosition: true);
    }

    // Pointer/dépointer accessibles aussi par le menu contextuel SANS passer par la fiche
    // (demande utilisateurs) ; on ne peut pas pointer/dépointer une écriture de simulation.
    private void Pointer()
    {
        long id = _grille.IdSelection;
        if (id == 0) return;
        var op = Tresorerie.Lit(id);
        if (op == null) return;
        // Simulation entries cannot be pointed. An entry already pointed is left as it is without
        // a message; then the right and the lock are checked.
        if (Convert.ToInt32(op["SIMULATION"] is DBNull ? (object)0 : op["SIMULATION"]) == 1)
        { Outils.Info("Vous ne pouvez pas pointer une opération de simulation."); return; }
        if (EstPointee(id)) return; // déjà pointée : rien à faire
        if (!Droit("M_POINTE")) return;
        if (BloqueeAilleurs(id)) return;
        Tresorerie.Pointe(id, true);
        AfficheOperations(garderPosition: true);
    }

    private void Depointer()
    {
        long id = _grille.IdSelection;
        if (id == 0) return;
        // Unlike Pointer, an entry that is not pointed gets a message.
        if (!EstPointee(id)) { Outils.Info("Cette opération n'est pas pointée."); return; }
        if (!Droit("M_POINTE")) return;
        if (BloqueeAilleurs(id)) return; // on ne dépointe pas un verrou pris ailleurs
        Tresorerie.Pointe(id, false);
        AfficheOperations(garderPosition: true);
    }

    // Copier / Couper / Coller depuis la sélection de la grille : on colle après avoir déplacé
    // la souris sur le jour et la colonne voulus puis Ctrl+V (ou via le menu contextuel, au jour
    // sous le curseur)
    private void Copier()
    {
        if (_grille.IdSelection == 0) return;
        // Copying needs no right and never clears the buffer. Rights are checked when pasting.
        _idCopie = _grille.IdSelection;
        _couper = false;
        Case2.Text = "Écriture copiée : placez la souris sur un jour, puis Ctrl+V.";
    }

    private void Couper()
    {
        long id = _grille.IdSelection;
        if (id == 0) return;
        // Cutting refuses pointed entries and needs the delete right, since the original is
        // deleted at paste time.
        if (EstPointee(id)) { Outils.Info("Vous ne pouvez pas Couper/Coller une opération pointée."); return; }
        if (!Droit("S_OPERATION")) return;
        _idCopie = id;
        _couper = true;
        Case2.Text = "Écriture coupée : placez la souris sur un jour, puis Ctrl+V.";
    }

    // En coupé, l'écriture d'origine est supprimée après le collage.
    private void Coller((DateTime Jour, int Dc)? cible)
    {
        if (_idCopie == 0) { Outils.Info("Copiez ou coupez d'abord une écriture."); return; }
        // The target is the given cell (from the context menu), else the cell under the mouse.
        // DateTime.MinValue marks "no cell".
        var (jour, dc) = cible ?? _grille.CaseSousSouris() ?? (DateTime.MinValue, 0);
        if (jour == DateTime.MinValue)
        { Outils.Info("Placez la souris sur le jour et la colonne (débit ou crédit) où coller l'écriture, puis Ctrl+V."); return; }
        if (_idCompte == 0) return;
        if (!Droit("A_OPERATION")) return;
        if (Tresorerie.DemoBloqueOperation()) return; // plus de nouvelles écritures en version DEMO
        if (_couper && BloqueeAilleurs(_idCopie)) return; // l'original est en cours d'utilisation ailleurs
        // Colle returns the new id, or 0 when the paste did not happen; the buffer is then emptied
        // and the grid reloaded.
        long id = Tresorerie.Colle(_idCopie, jour, dc, _idCompte);
        if (id == 0) { _idCopie = 0; AfficheOperations(garderPosition: true); return; }
        // After a cut, the documents move to the copy, the original is deleted and the buffer is
        // emptied. After a copy the buffer stays, so the same entry can be pasted again.
        if (_couper)
        {
            DocumentsTresorerie.Deplace(_idCopie, id); // le document suit l'écriture collée
            Tresorerie.Supprime(_idCopie);
            _idCopie = 0; _couper = false;
        }
        AfficheOperations(garderPosition: true);
    }

    // Suppression
    private void Supprimer()
    {
        long id = _grille.IdSelection;
        if (id == 0) return;
        if (!Droit("S_OPERATION")) return;
        // The question includes the document warning for this entry. The pointed and lock checks
        // run after the user confirms.
        if (!Outils.OuiNon("Etes vous certain de vouloir supprimer l'écriture sélectionnée ?" + DocumentsTresorerie.AvertissementSuppression(DocumentsTresorerie.Nombre(id)))) return;
        if (EstPointee(id)) { Outils.Info("Vous ne pouvez pas supprimer une opération pointée."); return; }
        if (BloqueeAilleurs(id)) return;
        Tresorerie.Supprime(id);
        // The selection is cleared before the reload, since the selected id no longer exists.
        _grille.AnnuleSelection();
        AfficheOperations(garderPosition: true);
    }

    private ContextMenuStrip MenuGrille()
    {
        var menu = new ContextMenuStrip { Font = Theme.Police };
        (DateTime, int)? caseClic = null;
        var modif = menu.Items.Add("Modifier l'écriture...", null, (s, e) => Protege(() => ModifieOperation(_grille.IdSelection)));
        menu.Items.Add(new ToolStripSeparator());
        var pointer = menu.Items.Add("Pointer l'écriture sélectionnée", null, (s, e) => Protege(Pointer));
        var depointer = menu.Items.Add("Annuler le pointage de l'écriture sélectionnée", null, (s, e) => Protege(Depointer));
        menu.Items.Add(new ToolStripSeparator());
        var copier = menu.Items.Add("Copier", null, (s, e) => Protege(Copier));
        var couper = menu.Items.Add("Couper", null, (s, e) => Protege(Couper));
        var coller = menu.Items.Add("Coller ici", null, (s, e) => Protege(() => Coller(caseClic)));
        var suppr = menu.Items.Add("Supprimer", null, (s, e) => Protege(Supprimer));
        menu.Items.Add(new ToolStripSeparator());
        // Flipping the switch fires its own CheckedChanged handler, which updates and repaints the
        // grid.
        menu.Items.Add("Annuler/rétablir l'affichage des repères sur les écritures", null, (s, e) => Int_Reperes.Checked = !Int_Reperes.Checked);
        menu.Opening += (s, e) =>
        {
            // The target cell is read when the menu opens; by the time an item is clicked the
            // mouse is over the menu.
            caseClic = _grille.CaseSousSouris(); // « Coller ici » cible le jour et la colonne SOUS LA SOURIS (clic droit ou pas)
            bool selection = _grille.IdSelection != 0;
            modif.Enabled = pointer.Enabled = depointer.Enabled = copier.Enabled = couper.Enabled = suppr.Enabled = selection;
            // "Coller ici" needs both a copied entry and a cell under the mouse.
            coller.Enabled = _idCopie != 0 && caseClic != null;
        };
        return menu;
    }

    // Raccourcis clavier (F1 = rechercher).
    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, Keys keyData)
    {
        // Shortcuts are ignored while a text box, input field or combo has focus, so Ctrl+C,
        // Ctrl+V and Delete keep their editing meaning there.
        if (_grille != null && ActiveControl is not TextBoxBase && ActiveControl is not ChampSaisie && ActiveControl is not (ComboBox or ChampCombo))
        {
            // The left and right arrows change month except in the tree, where they keep expanding
            // and moving between nodes.
            Action k = keyData switch
            {
                Keys.Control | Keys.C => Copier,
                Keys.Control | Keys.X => Couper,
                Keys.Control | Keys.V => () => Coller(null),
                Keys.Control | Keys.D => Depointer,
                Keys.Control | Keys.B => Pointer,
                Keys.Delete => Supprimer,
                Keys.F1 => Rechercher,
                Keys.Left when ActiveControl is not TreeView => () => ChangeMois(-1),
                Keys.Right when ActiveControl is not TreeView => () => ChangeMois(1),
                _ => null
            };
            // A handled key returns true so the focused control does not also process it.
            if (k != null) { Protege(k); return true; }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
