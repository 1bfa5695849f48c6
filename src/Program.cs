using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace ZalriTix
{
    internal static class Program
    {
        static long _precedent;

#pragma warning disable CA1416 // fonctions Windows, appelées seulement quand on est sous Windows
        const int SW_RESTORE = 9;
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(nint hWnd, int nCmdShow);
        [DllImport("user32.dll")] static extern bool IsIconic(nint hWnd);
#pragma warning restore CA1416

        /// <summary>Point d'entrée de l'application.</summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Hébergé dans un service Windows : la boucle du service, et rien d'autre
            // (pas d'interface, donc pas de vérification de licence ni de mise à jour)
            if (args.Length > 0)
            {
                // Only the first argument counts. It is trimmed and lower-cased, so "/SERVICE"
                // also matches.
                string mode = args[0].Trim().ToLowerInvariant();
                if (mode == "/service")
                {
                    // Run blocks while the service is running. The return keeps the service
                    // process away from the interface.
                    ServiceBase.Run(new ServiceLicence());
                    return;
                }
                if (mode == "/installservice" || mode == "/desinstallservice"
                    || mode == "/installserveur")
                {
                    // Installation : relancé en administrateur si nécessaire
                    if (!ServiceLicence.EstAdministrateur())
                    {
                        // The elevated copy receives the same mode. This process exits without
                        // doing the work itself.
                        ServiceLicence.RelanceEnAdministrateur(mode);
                        return;
                    }
                    if (mode == "/installservice")
                    {
                        // Le mot de passe du serveur est préparé avant l'installation du service
                        MotDePasseServeur.Prepare();
                        ServiceLicence.Installe();
                    }
                    else if (mode == "/desinstallservice")
                    {
                        ServiceLicence.Desinstalle();
                    }
                    else
                    {
                        InstallationServeur.Installe();
                    }
                    return;
                }
                // Lancé en administrateur par l'installeur pour créer le mot de passe SYSDBA
                if (mode == "/initsysdba")
                {
                    // The exit code is passed back to whoever launched this mode.
                    Environment.ExitCode = InstallationServeur.InitialiseSysdba();
                    return;
                }
            }
            // Vérifie si on ouvre une nouvelle session avec le même nom
            Mutex mtx = new Mutex(true, @"Local\PRIDATOR_Instance", out bool bOk);
            // The try covers all of start-up, so every return goes through the finally, which
            // disposes the mutex without ReleaseMutex. A /changedossier instance waiting on it
            // therefore gets AbandonedMutexException, which is handled below.
            try
            {
                // Changement de société : l'instance précédente peut encore être là,
                // on attend donc un peu qu'elle ait fermé
                bool changeDossier = args.Length > 0
                    && args[0].Trim().Equals("/changedossier", StringComparison.OrdinalIgnoreCase);
                if (!bOk && changeDossier)
                {
                    // Waits up to 10 s for the previous instance to let go of the mutex. An
                    // abandoned mutex still gives ownership to this thread, so it counts as
                    // success.
                    try { bOk = mtx.WaitOne(10000); }
                    catch (AbandonedMutexException) { bOk = true; }
                }
                // Changement de société : pas d'ouverture automatique du dossier
                Fen_ChoixSociete.SansOuvertureAutomatique = changeDossier;
                if (!bOk)
                {
                    // The second instance exits before settings are loaded.
                    ActiveInstanceExistante();   // amène l'autre à l'avant-plan, puis quitte
                    return;
                }

                // Charge les réglages
                Parametres.Charger();

                // CLÉ SYNCFUSION : lue dans les secrets de l'application
                string cleSyncfusion = SecretsDll.Lit("CleSyncfusion");
                if (cleSyncfusion != "")
                {
                    Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense(cleSyncfusion);
                }

                // Traduction Syncfusion
                Syncfusion.Windows.Forms.LocalizationProvider.Provider =
                    new TraductionSyncfusion();
                // Must run before the first window is created, because WinForms refuses the
                // text-rendering and DPI settings after that.
                ApplicationConfiguration.Initialize();

                CasesTelralor.Active();
                // Une erreur sur une fenêtre n'arrête plus le programme : le message est
                // écrit dans le journal avec le détail, et on revient à l'application
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) =>
                    JournalErreurs.Affiche(e.Exception, "Une erreur est survenue dans la fenêtre");
                /************* fin de l'init de l'application**************/

                // Installe la base d'exemple si elle est absente
                BaseExemple.InstalleSiPremierLancement();

                // Choix de la société (dossier) en premier : ses réglages choisissent
                // soit la base Firebird locale (ses données), soit un serveur
                using (Fen_ChoixSociete choix = new Fen_ChoixSociete())
                    if (choix.ShowDialog() != DialogResult.OK)
                        return;

                // Base Firebird LOCALE : mot de passe indispensable avant toute connexion
                // (la base embarquée incluse dans l'application ne demande rien)
                if (Bdd.BaseLocale && !Bdd.Embarque)
                {
                    // An empty password and the literal METTRE_MOT_DE_PASSE_ICI both stop start-up
                    // before any connection is tried.
                    if (Parametres.MotDePasse == "" ||
                        Parametres.MotDePasse == "METTRE_MOT_DE_PASSE_ICI")
                    {
                        Outils.Erreur("Indiquez le mot de passe Firebird (SYSDBA) dans le fichier connexion.ini,"
                                      + Environment.NewLine + "à côté de "
                                      + Path.GetFileName(Application.ExecutablePath) + ".");
                        return;
                    }
                }

                // Crée la base Firebird du dossier la première fois, met à jour sa structure
                try
                {
                    // The structure update comes first. The version is written only after it and
                    // the procedures have succeeded.
                    Bdd.MetAJourBase();
                    Procedures.CreationBases();
                    Dossiers.EcritVersion();
                    // Duplicate values do not stop start-up. The keys that could not be created
                    // are only listed.
                    if (Bdd.IndexNonCrees.Count > 0)
                    {
                        Outils.Erreur("Certaines clés uniques n'ont pas pu être créées"
                            + " (valeurs en double dans la base) :"
                            + Environment.NewLine + Environment.NewLine
                            + string.Join(Environment.NewLine, Bdd.IndexNonCrees));
                    }
                }
                catch (VersionPosteException ex)   // version du poste trop ancienne
                {
                    Outils.Erreur(ex.Message);
                    return;
                }
                catch (Exception ex)
                {
                    Outils.Erreur("Impossible d'ouvrir ou de mettre à jour la base Firebird."
                                  + Environment.NewLine + Environment.NewLine
                                  + ex.Message
                                  + Environment.NewLine + Environment.NewLine
                                  + "Vérifiez que Firebird est installé et démarré,"
                                  + " et le mot de passe dans connexion.ini.");
                    return;
                }

                // Vérification de la licence
                if (!Licence.ControleDemarrage())
                    return;
                if (Globales.ModeFonctionnement == "CS" && Globales.gbActivé && !Licence.ControleAcces())
                    return;
                if (Globales.ModeFonctionnement != "CS" && Globales.gbActivé && !Licence.ControleAccesMonoposte())
                    return;
                // The access checks run only once activated. "CS" gets a network check, and every
                // other mode gets the single-station one.
                if (Globales.ModeFonctionnement == "CS")
                    Licence.ControlePCouServeur();
                if (Globales.ModeFonctionnement == "MN")   // mono-poste : il est aussi serveur
                    Globales.PCServeur = true;

                // Demande d'activation automatique si pas encore renseignée
                if (!Globales.gbActivé)
                    ActivationAuto.Demarre();

                // Libellés de fenêtres et options d'affichage
                Demarrage.LitReglages();

                // Fenêtre de login : l'utilisateur doit réussir la connexion avant d'entrer
                using (Fen_Login login = new Fen_Login())
                    if (login.ShowDialog() != DialogResult.OK)
                        return;

                // Contrôle de la sauvegarde automatique à l'ouverture
                if (!SauvegardeAuto.ControleOuverture())
                    return;

                // Tant que le programme s'ouvre, une petite fenêtre indique l'action en cours.
                // Elle est plus large que haute : une fenêtre large s'affiche intacte même avec
                // l'agrandissement d'affichage de Windows, une fenêtre haute non
                Form ouverture = FenetreOuverture();
                ouverture.Show();
                // The message loop only starts at Application.Run, so the splash window is painted
                // by hand here. Otherwise it would stay blank.
                ouverture.Refresh();
                Cursor.Current = Cursors.WaitCursor;

                // Client/serveur : on note la présence de ce poste
                if (Globales.ModeFonctionnement == "CS")
                    Licence.NotePoste();

                // Actions d'après connexion : abandon si elles échouent
                if (!Demarrage.ApresLogin())
                {
                    ouverture.Close();
                    return;
                }

                // Fenêtre principale créée sans être affichée ;
                // son Shown referme la petite fenêtre d'ouverture.
                Fen_Demarrage principale = new Fen_Demarrage();
                // This handler is attached before Application.Run so it is in place when Shown
                // fires.
                principale.Shown += (s, e) =>
                {
                    // La petite fenêtre reste affichée jusqu'à ce que la fenêtre principale passe au premier plan
                    ouverture.Close();
                    Cursor.Current = Cursors.Default;
                    // Setting TopMost on and then off brings the window to the front without
                    // leaving it always on top.
                    principale.TopMost = true;
                    principale.TopMost = false;
                    principale.Activate();
                };
                CopieTables.Installe();
                // Surveillance des mises à jour (dossier « treso-pc »)
                MiseAJour.Surveille(principale, "treso-pc", "PRIDATOR.msi");
                // Programme principal : la boucle démarre ici, pas dans Fen_Demarrage
                Application.Run(principale);
            }
            finally { mtx.Dispose(); }
        }

        /// <summary>
        /// Etape's totals count from when this static field is initialized.
        /// </summary>
        private static readonly Stopwatch _chrono = Stopwatch.StartNew();

#pragma warning restore CA1416 // fonctions Windows

        /// <summary>Petite fenêtre « Ouverture du dossier » affichée pendant le démarrage.</summary>
        private static Form FenetreOuverture()
        {
            // Plus large que haute : le message (nom du dossier) entier s'affiche sur deux lignes
            Form f = new()
            {
                Text = "SelviVia Trésorerie",
                Size = new(380, 120),
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterScreen,
                ShowInTaskbar = true,
                BackColor = Theme.Bordeaux,
                Padding = new Padding(2)
            };
            // The form has no border, so the 2 px padding shows the form colour around the white
            // panel as a frame.
            Panel panneau = new() { Dock = DockStyle.Fill, BackColor = Color.White };
            // UseMnemonic is false so an "&" in the company name shows as typed.
            panneau.Controls.Add(new Label
            {
                Text = "SelviVia Trésorerie" + Environment.NewLine + Environment.NewLine
                       + "Ouverture du dossier " + Globales.gsNomBase + ", un instant...",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = Theme.PoliceTitre,
                ForeColor = Theme.Texte,
                UseMnemonic = false
            });
            f.Controls.Add(panneau);
            return f;
        }

        /// <summary>
        /// Mesure du temps de chaque étape du démarrage :
        /// une ligne dans diag_demarrage.txt, « étape » = temps depuis l'étape précédente.
        /// Ne sert qu'au diagnostic d'une lenteur au lancement ; non compilée en release.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void Etape(string nom)
        {
            try
            {
                // Nothing is written unless this folder exists on the machine.
                string dossier = @"C:\PROJETS_DEV\SELVIVIATRESORERIE";
                if (!Directory.Exists(dossier)) return;
                long total = _chrono.ElapsedMilliseconds;
                string ligne = DateTime.Now.ToString("HH:mm:ss.fff") + "  total " + total
                    + " ms  étape " + (total - _precedent) + " ms  " + nom + Environment.NewLine;
                // The next step is measured from here. For example, totals of 120 ms and then 450
                // ms log a step of 330 ms.
                _precedent = total;
                File.AppendAllText(Path.Combine(dossier, "diag_demarrage.txt"), ligne);
            }
            catch (Exception) { } // diagnostic : un écart ne doit jamais arrêter le programme
        }

        /// <summary>
        /// Seconde lancement : on va chercher la fenêtre de l'instance déjà ouverte
        /// (l'exe a le même nom que ce démarrage), on la restaure si elle est réduite
        /// et on la passe au premier plan.
        /// </summary>
        private static void ActiveInstanceExistante()
        {
#pragma warning disable CA1416                   // fonctions Windows, appelées seulement sous Windows
            using Process nous = Process.GetCurrentProcess();
            // Processes are matched by name only. The first other process with a main window is
            // activated, and each process object is disposed, including skipped ones.
            foreach (Process autre in Process.GetProcessesByName(nous.ProcessName))
            {
                using (autre)
                {
                    if (autre.Id == nous.Id) continue;                // pas nous
                    nint fenetre = autre.MainWindowHandle;
                    if (fenetre == IntPtr.Zero) continue;             // pas de fenêtre ouverte
                    // A minimized window is restored first, so it reappears instead of only being
                    // activated.
                    if (IsIconic(fenetre)) ShowWindow(fenetre, SW_RESTORE);
                    SetForegroundWindow(fenetre);
                    return;
                }
            }
#pragma warning restore CA1416
        }
    }
}
