/*
 * An import window for the data of an earlier version. The user picks a folder through the
 * browser, since the field is read-only, and confirms. BT_Import_Clic then runs
 * ImportWinDev.Importe against the open dossier's connection string with two callbacks: one
 * updates a status line, the other the progress gauge. If nothing was imported, the error is shown
 * and the window stays open. Otherwise a success or interruption message offers to open the report
 * file, and the window closes. Importe is set from the result's success flag for the caller.
 */
using System.Diagnostics;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Reprise des données de l'ancienne version : elle les a extraites dans un répertoire,
/// un fichier CSV « ; » par table, que ImportWinDev insère dans la base du dossier ouvert.
/// </summary>
public class Fen_ImportWinDev : FenetreTitre
{
    static readonly string RC = Environment.NewLine;
    readonly ChampSaisie SAI_REP;
    readonly Button BTN_SEL, BT_Import, BTN_Annuler;
    readonly JaugeImport JAUGE;
    readonly Label LIB_Etat;

    /// <summary>Vrai après un import réussi : la fenêtre principale repart à zéro.</summary>
    public bool Importe { get; private set; }

    public Fen_ImportWinDev() : base("Import des données d'une ancienne version", 693, 340, false)
    {
        Libelle("Indiquez le répertoire où l'ancienne version de SelviVia Trésorerie a extrait ses données" + RC
                + "(un fichier .csv par table) :", 23, 50, 650, 40, ContentAlignment.TopLeft);
        SAI_REP = new ChampSaisie { Name = "SAI_REP", Location = new Point(23, 100), Size = new Size(607, 31), Libelle = "Répertoire :", LargeurLibelle = 80, LectureSeule = true };
        Controls.Add(SAI_REP);
        BTN_SEL = new Button { Name = "BTN_SEL", Location = new Point(631, 96), Size = new Size(40, 40) };
        Theme.StyleBoutonImage(BTN_SEL, "IA_recherche_fichier_disque_gris_24.png");
        Controls.Add(BTN_SEL);
        Libelle("ATTENTION : l'import ne se fait que dans un dossier sans aucune écriture ; ses données actuelles" + RC
                + "(comptes, familles, budgets...) sont remplacées par celles de l'ancienne version.", 23, 140, 650, 60, ContentAlignment.TopLeft, Theme.PoliceTitre);
        LIB_Etat = Libelle("", 23, 212, 645, 20, ContentAlignment.TopLeft);
        // BorneMin is fixed at 0. BorneMax is reset from the total passed to each progress
        // callback.
        JAUGE = new JaugeImport { Name = "JAUGE", Bounds = new Rectangle(23, 237, 645, 10), BorneMin = 0 };
        Controls.Add(JAUGE);
        BT_Import = BoutonAction("Importer", "IA_ok_gris_24.png", 225, 275, 118, 45);
        BTN_Annuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 349, 275, 106, 45);

        BTN_SEL.Click += (s, e) =>
        {
            // The browser starts in My Documents, not at the current field value. An empty
            // selection leaves the field unchanged.
            using var d = new FolderBrowserDialog { Description = "Sélectionnez un répertoire...", SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
            if (d.ShowDialog(this) == DialogResult.OK && d.SelectedPath != "") SAI_REP.Valeur = d.SelectedPath;
        };
        BT_Import.Click += (s, e) => BT_Import_Clic();
        BTN_Annuler.Click += (s, e) => Close();
        CancelButton = BTN_Annuler;
    }

    void BT_Import_Clic()
    {
        string rep = SAI_REP.Valeur.Trim();
        if (rep == "" || !Directory.Exists(rep)) { Outils.Info("Vous n'avez pas sélectionné le répertoire des données de l'ancienne version."); return; }
        if (!Outils.OuiNon("Etes-vous certain de vouloir importer les données de l'ancienne version dans le dossier « " + Globales.gsNomBase + " » ?")) return;

        // DoEvents runs in the progress callbacks: the buttons stay off until the end.
        BT_Import.Enabled = BTN_Annuler.Enabled = BTN_SEL.Enabled = false;
        // ControlBox is turned off as well, so the window's title-bar buttons are gone while
        // Application.DoEvents lets input through.
        ControlBox = false;
        Cursor = Cursors.WaitCursor;
        try
        {
            JAUGE.Visible = true;
            var r = ImportWinDev.Importe(Bdd.ChaineConnexion(), rep,
                etat => { LIB_Etat.Text = etat; LIB_Etat.Update(); Application.DoEvents(); },
                (fait, total) => { JAUGE.BorneMax = total; JAUGE.Valeur = fait; });
            Cursor = Cursors.Default;
            // Importe is set before the early return below, so an import that wrote nothing still
            // reads false.
            Importe = r.Reussi;
            // Nothing imported (non-empty folder, missing files...): the window stays open.
            if (!r.Reussi && r.Tables.Count == 0) { Outils.Info(r.Erreur); return; }
            string msg = r.Reussi
                ? "Les données de l'ancienne version ont bien été importées : " + r.TotalImportees + " lignes importées, " + r.TotalRejetees + " refusées."
                : "L'import a été interrompu :" + RC + RC + r.Erreur;
            // For example, success with 1200 rows imported and 3 refused gives "1200 lignes
            // importées, 3 refusées", followed by the report path and the question.
            if (Outils.OuiNon(msg + RC + RC + "Le compte rendu est enregistré dans :" + RC + r.FichierCompteRendu + RC + RC + "Voulez-vous l'afficher ?"))
            {
                // The report opens in notepad with the path quoted, so spaces in it survive. Any
                // failure to start falls back to showing the path.
                try { Process.Start(new ProcessStartInfo("notepad.exe", "\"" + r.FichierCompteRendu + "\"") { UseShellExecute = true }); }
                catch (Exception) { Outils.Info("Le compte rendu n'a pas pu être ouvert. Il se trouve ici :" + RC + r.FichierCompteRendu); }
            }
            // This is reached on success and on an interrupted import alike. The finally block
            // re-enables the buttons and ControlBox on every path, including the early return
            // where the window stays open.
            Close();
        }
        finally
        {
            Cursor = Cursors.Default;
            BT_Import.Enabled = BTN_Annuler.Enabled = BTN_SEL.Enabled = true;
            ControlBox = true;
        }
    }
}
