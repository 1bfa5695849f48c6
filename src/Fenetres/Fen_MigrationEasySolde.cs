/*
 * Replaces the current data with a spreadsheet export read from a folder the user picks. The
 * import button checks that the folder holds the OPERATION table export and asks for confirmation.
 * It then writes a zip backup of the current data and runs the bulk import, whose callbacks update
 * a status label and a gauge. Finally it reports line counts and the backup path, and offers to
 * open the report file.
 */
using ZalriTix.Commun;
using System.Diagnostics;
using System.IO.Compression;

namespace ZalriTix.Fenetres
{
    // Fen_MigrationEasySolde — migration des données des clients qui étaient sous EasySolde, vers SoftyGest Trésorerie.
    // Le client a exporté ses données d'EasySolde en .xlsx dans un répertoire (cf ImportWinDev),
    // on les réimporte dans la base SoftyGest Trésorerie.

    public class Fen_MigrationEasySolde : FenetreTitre
    {
        private readonly ChampSaisie SAI_REP;
        private readonly Button BTN_SEL, BT_Import, BTN_Annuler;
        private readonly JaugeImport JAUGE;
        private readonly Label LIB_Etat;

        /// <summary>
        /// Line break used throughout the messages.
        /// </summary>
        private static readonly string RC = Environment.NewLine;

        /// <summary>Vrai si l'import a été fait (les données ont changé).</summary>
        public bool Importe { get; private set; }

        /// <summary>
        /// The window is fixed at 693 x 360.
        /// </summary>
        public Fen_MigrationEasySolde() : base("Migration des données de EasySolde vers SoftyGest Trésorerie®", 693, 360, false)
        {
            Libelle("Si vous utilisiez EasySolde, vous pouvez récupérer vos anciennes données. Une fois l'export des données d'EasySolde vers Excel" + RC +
                    "réalisé dans un répertoire, indiquez ci-dessous le répertoire et SoftyGest Trésorerie® récupérera toutes vos données :",
                23, 50, 650, 40, ContentAlignment.TopLeft);

            // Read-only, so the folder can only be set through BTN_SEL.
            SAI_REP = new ChampSaisie { Name = "SAI_REP", Location = new Point(23, 100), Size = new Size(607, 31), Libelle = "Répertoire :",
                                        LargeurLibelle = 80, LectureSeule = true };
            Controls.Add(SAI_REP);

            BTN_SEL = new Button { Name = "BTN_SEL", Location = new Point(631, 96), Size = new Size(40, 40) };
            Theme.StyleBoutonImage(BTN_SEL, "IA_recherche_fichier_disque_gris_24.png");
            Controls.Add(BTN_SEL);

            Libelle("ATTENTION : toutes les données actuelles du dossier (comptes, écritures, familles, budgets...) seront effacées" + RC +
                    "et remplacées par celles d'EasySolde. Une sauvegarde est faite juste avant (dans votre répertoire de sauvegarde).",
                23, 148, 650, 45, ContentAlignment.TopLeft, Theme.PoliceTitre);

            LIB_Etat = Libelle("", 23, 210, 645, 20, ContentAlignment.TopLeft);

            // The maximum is set later by the import's progress callback; the gauge stays hidden
            // until the import starts.
            JAUGE = new JaugeImport
            {
                Name = "JAUGE",
                Bounds = new Rectangle(23, 235, 645, 10),
                BorneMin = 0
            };
            Controls.Add(JAUGE);

            BT_Import = BoutonAction("Importer", "IA_ok_gris_24.png", 225, 290, 118, 45);
            BTN_Annuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 349, 290, 106, 45);

            BTN_SEL.Click += (s, e) => Protege(BTN_SEL_Clic);
            BT_Import.Click += (s, e) => Protege(BT_Import_Clic);
            BTN_Annuler.Click += (s, e) => Close();
            // Escape closes the form unless BTN_Annuler has been disabled during an import.
            CancelButton = BTN_Annuler;
        }

        private void Protege(Action a)
        {
            try { a(); }
            catch (Exception ex)
            {
                // The cursor is reset first, because a failure may occur while the wait cursor is
                // shown.
                Cursor = Cursors.Default;
                JournalErreurs.Affiche(ex);
            }
        }

        private void BTN_SEL_Clic()
        {
            using var d = new FolderBrowserDialog
            {
                Description = "Sélectionnez un répertoire...",
                SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            // A cancelled dialog or an empty path leaves the field unchanged.
            if (d.ShowDialog(this) == DialogResult.OK && d.SelectedPath != "")
            {
                SAI_REP.Valeur = d.SelectedPath;
            }
        }

        /// <summary>Sauvegarde les données actuelles avant de les remplacer (répertoire de sauvegarde, sinon Documents).
        /// Retourne le chemin du fichier créé.</summary>
        private string SauvegardeAvant()
        {
            // The time-of-day prefix (HHmmss) separates runs that would otherwise get the same
            // archive name.
            string nom = "Avant EasySolde - " + DateTime.Now.ToString("HHmmss") + " - " + SauvegardeFirebird.NomArchive();
            var dossiers = new List<string>();

            // Candidate folders are tried in the order added here.
            if (Globales.ModeFonctionnement == "CS")
            {
                dossiers.Add(SauvegardeAuto.Dossier());
            }
            if (!string.IsNullOrEmpty(Globales.RepDossier))
            {
                // The folder named in SAUVEGARDE.INI; a missing key gives "" and is skipped by the
                // loop.
                dossiers.Add(Outils.IniLit("SAUVEGARDE", "REPERTOIRE", "", Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI")).Trim());
            }
            // Documents comes before the fallback subfolder of the data folder.
            dossiers.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            if (!string.IsNullOrEmpty(Globales.RepDossier))
            {
                dossiers.Add(Path.Combine(Globales.RepDossier, "Sauvegardes avant EasySolde"));
            }

            Exception derniere = null;
            foreach (string dossier in dossiers)
            {
                // Empty entries are skipped without counting as failures.
                if (string.IsNullOrEmpty(dossier)) continue;
                string chemin = Path.Combine(dossier, nom);
                try
                {
                    Directory.CreateDirectory(dossier);
                    using (var fs = File.Create(chemin))
                    using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
                    {
                        // The archive is disposed before its path is returned, so the zip is
                        // complete when the import starts.
                        SauvegardeFirebird.Sauvegarde(zip);
                    }
                    return chemin;
                }
                catch (Exception ex)
                {
                    derniere = ex;
                    // A partial file is removed and the next folder is tried; an error during that
                    // removal is ignored.
                    try { if (File.Exists(chemin)) File.Delete(chemin); } catch { /* sans importance */ }
                }
            }

            // If every folder fails, the last error is rethrown; if no folder was tried, an
            // IOException is thrown.
            throw derniere ?? new IOException("Aucun répertoire disponible pour la sauvegarde.");
        }

        private void BT_Import_Clic()
        {
            string rep = SAI_REP.Valeur.Trim();
            if (rep == "" || !Directory.Exists(rep))
            {
                Outils.Info("Vous n'avez pas sélectionné le répertoire où se trouvent les fichiers Excel d'EasySolde.");
                return;
            }
            // Only the OPERATION export is checked here; other missing tables surface in the
            // import result.
            if (!File.Exists(ImportWinDev.FichierEasySolde(rep, "OPERATION")))
            {
                Outils.Info("Ce répertoire ne contient pas les fichiers exportés d'EasySolde (« Table OPERATION.xlsx » est absent).");
                return;
            }

            if (!Outils.OuiNon("Etes vous certain de vouloir importer vos données émanant d'EasySolde dans SoftyGest Trésorerie® ?" + RC + RC +
                               "ATTENTION : les données actuelles seront totalement effacées." + RC +
                               "(une sauvegarde est faite juste avant, dans votre répertoire de sauvegarde)"))
            {
                return;
            }

            // Buttons and the close box are disabled because DoEvents in the progress callback
            // keeps processing user input during the import.
            BT_Import.Enabled = BTN_Annuler.Enabled = BTN_SEL.Enabled = false;
            ControlBox = false;
            Cursor = Cursors.WaitCursor;

            try
            {
                // 1) sauvegarde des données actuelles
                LIB_Etat.Text = "Sauvegarde des données actuelles...";
                LIB_Etat.Update();
                string fichier;
                try
                {
                    // If the backup fails, the method returns before any import starts, and the
                    // finally block re-enables the controls.
                    fichier = SauvegardeAvant();
                }
                catch (Exception ex)
                {
                    Cursor = Cursors.Default;
                    Outils.Erreur("La sauvegarde des données actuelles a échoué : l'import n'est pas fait." + RC + RC + ex.Message);
                    return;
                }

                // 2) import en masse
                JAUGE.Visible = true;
                // Both callbacks run during the import; the first updates the status text and the
                // second sets the gauge range and position.
                var r = ImportWinDev.ImporteEasySolde(Bdd.ChaineConnexion(), rep,
                    etat =>
                    {
                        LIB_Etat.Text = etat;
                        LIB_Etat.Update();
                        // Lets the window repaint between steps of the long import.
                        System.Windows.Forms.Application.DoEvents();
                    },
                    (fait, total) =>
                    {
                        JAUGE.BorneMax = total;
                        JAUGE.Valeur = fait;
                    });
                Cursor = Cursors.Default;

                // A partial import still counts as a change, so Importe is true whenever any table
                // was imported.
                Importe = r.Reussi || r.Tables.Count > 0;

                // With nothing imported and no success, only the error is shown and the form stays
                // open.
                if (!r.Reussi && r.Tables.Count == 0)
                {
                    Outils.Info(r.Erreur);
                    return;
                }

                // 3) compte rendu
                string msg = r.Reussi
                    ? "Vos données ont bien été importées dans SoftyGest Trésorerie® : " + r.TotalImportees + " lignes importées, " + r.TotalRejetees + " refusées." + RC + RC +
                      "Vos données d'avant l'import sont dans la sauvegarde :" + RC + fichier
                    : "L'import a été interrompu :" + RC + RC + r.Erreur + RC + RC +
                      "Vos données d'avant l'import sont dans la sauvegarde :" + RC + fichier;
                if (Outils.OuiNon(msg + RC + RC + "Le compte rendu est enregistré dans :" + RC + r.FichierCompteRendu + RC + RC +
                                  "Voulez-vous l'afficher ?"))
                {
                    try
                    {
                        // notepad.exe is given the quoted report path; if it cannot start, the
                        // path is shown instead.
                        Process.Start(new ProcessStartInfo("notepad.exe", "\"" + r.FichierCompteRendu + "\"") { UseShellExecute = true });
                    }
                    catch (Exception)
                    {
                        Outils.Info("Le compte rendu n'a pas pu être ouvert. Il se trouve ici :" + RC + r.FichierCompteRendu);
                    }
                }

                // The finally block still runs after Close and restores the controls.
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
}
