/*
 * Manages the files attached to an accounting entry (an OPERATION row), stored in the DOCUMENT
 * table or, when AccesDistant.Actif, sent to and read from a server through DocumentsDistants.
 * Files are picked with Choisit, filtered and loaded by Prepare into EnAttente records, then
 * written by Ajoute. Ouvre writes a copy into a per-document temporary folder, compares it by
 * SHA-256 with the stored EMPREINTE and starts SurveillanceDocuments before launching it. Remplace
 * goes through Enregistre, which raises SurveillanceDocuments.Modifies. Remote transfers go
 * through AvecJauge, which blocks the active window behind a progress gauge until the background
 * task ends.
 */
namespace ZalriTix.Fenetres
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using ZalriTix.Commun;

    /// <summary>
    /// Pièces jointes d'une écriture (facture, relevé…) — au plus <see cref="TailleMaxi"/> chacune.
    ///
    /// Le contenu est enregistré dans la base (ou envoyé au serveur en accès distant) ; pour être
    /// ouvert, un document est déposé dans un dossier temporaire.
    /// </summary>
    internal static class DocumentsTresorerie
    {
        /// <summary>Taille maximale d'un document : 5 Mo.</summary>
        public const long TailleMaxi = 1048576L * 5;

        /// <summary>Où <see cref="Ouvre"/> dépose les fichiers à ouvrir.</summary>
        private static string Racine =>
            Path.Combine(Path.GetTempPath(), "SelviViaTresorerie", "Documents");

        /// <summary>Dossier temporaire où s'ouvre un document.</summary>
        internal static string DossierTemporaire(long id) => Path.Combine(Racine, id.ToString());
        /// <summary>La racine des dossiers temporaires.</summary>
        internal static string RacineTemporaire => Racine;

        /// <summary>
        /// Les documents rattachés à une écriture, plus récent en dernier. Sans
        /// CONTENU : la liste et la grille n'ont pas à charger les fichiers.
        /// </summary>
        public static DataTable Liste(long idOperation)
        {
            // The LEFT JOINs keep documents whose AJOUTPAR or MODIFPAR is NULL or matches no
            // PERSONNE, with a null name. Ties on DATEAJOUT are ordered by IDDOCUMENT, so the
            // order stays stable between reloads.
            DataTable dt = Bdd.Requete(
                @"SELECT D.IDDOCUMENT, D.NOMFICHIER, D.TAILLE, D.AJOUTPAR, D.DATEAJOUT, D.DATEMODIF,
                         A.NOMPRENOM AS AJOUTPARNOM, M.NOMPRENOM AS MODIFPARNOM
                   FROM DOCUMENT D
                   LEFT JOIN PERSONNE A ON A.PECLEUNIK = D.AJOUTPAR
                   LEFT JOIN PERSONNE M ON M.PECLEUNIK = D.MODIFPAR
                   WHERE D.IDOPERATION = @O
                   ORDER BY D.DATEAJOUT, D.IDDOCUMENT",
                ("@O", idOperation));
            // The readable size is computed on the client. For example, 5 242 880 bytes gives "5.0
            // Mo", with the decimal separator following the current culture. A NULL TAILLE gives
            // an empty text.
            dt.Columns.Add("TAILLETXT", typeof(string));
            foreach (DataRow dr in dt.Rows)
                dr["TAILLETXT"] = dr["TAILLE"] is DBNull ? "" : TailleTexte(Convert.ToInt64(dr["TAILLE"]));
            // AcceptChanges marks the rows as unchanged again after the added column is filled, so
            // they do not appear as modified.
            dt.AcceptChanges();
            return dt;
        }

        /// <summary>(existe, pointée, simulation)</summary>
        internal static (bool Existe, bool Pointee, bool Simulation) Etat(long idOperation)
        {
            // COALESCE turns NULL flags into 0, so Convert.ToInt32 never receives DBNull.
            DataTable ecr = Bdd.Requete(
                "SELECT COALESCE(POINTEE, 0) AS P, COALESCE(SIMULATION, 0) AS S FROM OPERATION WHERE IDOPERATION = @O",
                ("@O", idOperation));
            // A missing entry yields (false, false, false). Ajoute tests Existe before it reads
            // the other flags.
            return ecr.Rows.Count == 0
                ? (false, false, false)
                : (true, Convert.ToInt32(ecr.Rows[0]["P"]) != 0, Convert.ToInt32(ecr.Rows[0]["S"]) != 0);
        }

        /// <summary>Écriture d'un document ; 0 s'il n'existe plus.</summary>
        private static long EcritureDu(long idDocument)
        {
            // Bdd.Valeur is tested for both null (no row) and DBNull (NULL column). Either case
            // maps to 0, which matches no OPERATION.
            object o = Bdd.Valeur("SELECT IDOPERATION FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", idDocument));
            return o == null || o is DBNull ? 0 : Convert.ToInt64(o);
        }

        /// <summary>
        /// Une fois l'écriture pointée, ses documents ne sont plus modifiables ni supprimables.
        /// </summary>
        private static bool Modifiable(long idDocument)
        {
            // Follows the chain document → entry → pointed flag. A document that no longer exists
            // gives entry 0, so Pointee is false and this returns true. The caller's own checks
            // then deal with the missing row.
            if (!Etat(EcritureDu(idDocument)).Pointee)
                return true;
            // Adding stays possible on a pointed entry because Ajoute checks only Existe and
            // Simulation.
            Outils.Info("Cette écriture est pointée : on peut encore y joindre un document, mais plus en retirer ni en remplacer.");
            return false;
        }

        /// <summary>« 213 Ko », « 4,8 Mo »…</summary>
        public static string TailleTexte(long octets) =>
            octets < 1024 ? octets + " o"
            : octets < 1048576 ? (octets / 1024.0).ToString("0") + " Ko"
            : (octets / 1048576.0).ToString("0.0") + " Mo";

        /// <summary>Le contenu d'un fichier, à condition d'être dans les limites ; sinon null.</summary>
        internal static byte[] LitFichier(string chemin)
        {
            // The size is read from FileInfo before opening, so an oversized file is never loaded.
            // Exactly 5 242 880 bytes is accepted; one more byte is refused. The message and the
            // null result let Prepare and Remplace skip the file.
            try
            {
                FileInfo info = new(chemin);
                if (info.Length > TailleMaxi)
                {
                    Outils.Erreur("Le fichier « " + info.Name + " » est trop gros (" + TailleTexte(info.Length) + ")."
                        + Environment.NewLine + "Taille maximale d'un document : " + TailleTexte(TailleMaxi) + ".");
                    return null;
                }
                using FileStream fs = new(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // The buffer is sized from the stream length at the moment of opening.
                // FileShare.ReadWrite | Delete lets the file be read while another program holds
                // it open.
                byte[] donnees = new byte[fs.Length];
                new BinaryReader(fs).Read(donnees, 0, donnees.Length);
                return donnees;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are reported here; any other exception reaches the
                // caller.
                Outils.Erreur("Impossible de lire le fichier « " + Path.GetFileName(chemin) + " »."
                    + Environment.NewLine + Environment.NewLine + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// L'empreinte SHA-256 (hexadécimale) d'un fichier ; null s'il ne peut pas être lu.
        /// </summary>
        internal static string EmpreinteFichier(string chemin)
        {
            try
            {
                using FileStream fs = new(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // BitConverter gives uppercase hex pairs separated by dashes; removing the dashes
                // leaves 64 characters. Ouvre compares this value case-insensitively with the
                // stored EMPREINTE.
                return BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(fs)).Replace("-", "");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A null result is read by Ouvre as "no local change to report".
                return null;
            }
        }

        /// <summary>
        /// Limits the file name to 250 characters while keeping the extension. For example, a
        /// 300-character name ending in ".pdf" keeps its first 246 characters, then ".pdf".
        /// </summary>
        internal static string Nom(string chemin)
        {
            string nom = Path.GetFileName(chemin);
            return nom.Length > 250
                ? nom[..(250 - Path.GetExtension(nom).Length)] + Path.GetExtension(nom)
                : nom;
        }

        /// <summary>
        /// User 0 is stored as NULL in AJOUTPAR or MODIFPAR. Liste then shows a null name, and
        /// DroitRemplacer treats the document as someone else's.
        /// </summary>
        private static object Utilisateur => Globales.gnUtilisateur == 0 ? DBNull.Value : Globales.gnUtilisateur;

        /// <summary>Un document prêt à enregistrer.</summary>
        internal sealed record EnAttente(string Nom, byte[] Donnees);

        /// <summary>
        /// Les fichiers choisis devenus des documents : les programmes, scripts et raccourcis,
        /// les dossiers et les fichiers trop gros sont écartés.
        /// </summary>
        public static List<EnAttente> Prepare(IEnumerable<string> fichiers)
        {
            // Each rejected path is reported on its own and the loop goes on. The result can be
            // empty.
            List<EnAttente> prets = [];
            foreach (string chemin in fichiers)
            {
                // The checks run in this order: folders first, then forbidden types, and only then
                // the read. A forbidden or folder path is never loaded. LitFichier shows its own
                // message when it returns null.
                if (Directory.Exists(chemin))
                    Outils.Info("« " + Path.GetFileName(chemin) + " » est un dossier : seuls les fichiers peuvent être ajoutés.");
                else if (DocumentsDistants.TypeInterdit(chemin))
                    Outils.Info("« " + Path.GetFileName(chemin) + " » n'est pas ajouté."
                        + Environment.NewLine + Environment.NewLine
                        + "Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).");
                else if (LitFichier(chemin) is { } donnees)
                    prets.Add(new EnAttente(Nom(chemin), donnees));
            }
            return prets;
        }

        /// <summary>Les fichiers demandés, prêts à enregistrer (liste vide si annulé).</summary>
        public static List<EnAttente> Choisit(IWin32Window parent)
        {
            using OpenFileDialog choix = new();
            choix.Title = "Joindre des documents à l'écriture";
            choix.Multiselect = true;
            choix.Filter = "Tous les fichiers (*.*)|*.*";
            // A cancelled dialog returns an empty list, so Ajoute then records nothing.
            return choix.ShowDialog(parent) == DialogResult.OK ? Prepare(choix.FileNames) : [];
        }

        /// <summary>Ajoute les documents (liste de <see cref="Prepare"/>) à l'écriture. Les écritures
        /// de simulation n'en reçoivent pas. Retourne le nombre enregistré.</summary>
        public static int Ajoute(long idOperation, IEnumerable<EnAttente> documents)
        {
            // The entry is checked once, before any document is written.
            var etat = Etat(idOperation);
            if (!etat.Existe)
            {
                Outils.Info("Cette écriture n'existe plus : elle a dû être supprimée sur un autre poste.");
                return 0;
            }
            if (etat.Simulation)
            {
                Outils.Info("Les écritures de simulation ne reçoivent pas de documents : ce ne sont pas de vraies dépenses.");
                return 0;
            }
            int nb = 0;
            foreach (EnAttente doc in documents)
            {
                // In remote mode, the same DocumentsDistants.Envoie is used by Enregistre, with
                // the document id in the third id position and 0 for the entry. Here the entry id
                // is first and the document id is 0.
                if (AccesDistant.Actif)
                    AvecJauge("Envoi de « " + doc.Nom + " »", p => DocumentsDistants.Envoie(
                        AccesDistant.FluxDocuments, idOperation, 0L, 0L, Globales.gnUtilisateur, doc.Nom, doc.Donnees, p));
                else
                    Bdd.Execute(
                        "INSERT INTO DOCUMENT (IDOPERATION, NOMFICHIER, TAILLE, EMPREINTE, CONTENU, AJOUTPAR, DATEAJOUT) VALUES (@O, @N, @L, @E, @D, @P, @H)",
                        ("@O", idOperation),
                        ("@N", doc.Nom),
                        ("@L", (long)doc.Donnees.Length),
                        ("@E", BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(doc.Donnees)).Replace("-", "")),
                        ("@D", doc.Donnees),
                        ("@P", Utilisateur),
                        ("@H", DateTime.Now));
                // nb counts every document handled by the loop, in either mode.
                nb++;
            }
            return nb;
        }

        /// <summary>
        /// Ouvre le document avec le programme associé au type : on le dépose dans un dossier
        /// temporaire. Si une copie déjà déposée là a été modifiée sur ce PC, on demande laquelle
        /// ouvrir.
        /// </summary>
        public static void Ouvre(long id)
        {
            // An id of 0 means no document, and the method does nothing.
            if (id == 0)
                return;
            DataTable doc = Bdd.Requete("SELECT NOMFICHIER, EMPREINTE FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
            if (doc.Rows.Count == 0)
            {
                Outils.Info("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");
                return;
            }
            DataRow dr = doc.Rows[0];

            // One folder per document id keeps two documents with the same name apart. The same
            // document reuses its folder, so a local edit survives until it is opened again.
            string dossier = DossierTemporaire(id);
            Directory.CreateDirectory(dossier);
            // Splitting on invalid file-name characters and joining the pieces removes those
            // characters. On Windows, "a/b:c.pdf" becomes "abc.pdf". An empty result falls back to
            // "document".
            string nom = string.Concat(Convert.ToString(dr["NOMFICHIER"]).Split(Path.GetInvalidFileNameChars()));
            if (nom == "")
                nom = "document";
            // The stored name is checked again before anything is written to disk or handed to the
            // shell.
            if (DocumentsDistants.TypeInterdit(nom))
            {
                Outils.Info("Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).");
                return;
            }
            string chemin = Path.Combine(dossier, nom);

            bool garder = false;
            // A NULL EMPREINTE converts to "", which never equals a computed hash, so an existing
            // copy then triggers the question. An unreadable copy (null hash) is overwritten
            // without asking.
            if (File.Exists(chemin))
            {
                string empreinte = EmpreinteFichier(chemin);
                if (empreinte != null && !empreinte.Equals(Convert.ToString(dr["EMPREINTE"]), StringComparison.OrdinalIgnoreCase))
                    garder = Outils.OuiNon("Ce document a été modifié sur ce PC, mais la modification n'est pas encore enregistrée dans le logiciel."
                        + Environment.NewLine + Environment.NewLine
                        + "Oui : ouvrir la copie modifiée (pour l'enregistrer ensuite avec « Remplacer »)."
                        + Environment.NewLine + "Non : ouvrir le document tel qu'il est dans le logiciel (la modification sera perdue).");
            }
            if (!garder)
            {
                // A NULL or non-binary CONTENU becomes an empty array. In remote mode, only the
                // content part (Item2) of the result is kept.
                byte[] contenu = !AccesDistant.Actif
                    ? Bdd.Valeur("SELECT CONTENU FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id)) as byte[] ?? []
                    : AvecJauge("Lecture de « " + nom + " »", p => DocumentsDistants.Lit(
                        AccesDistant.FluxDocuments, id, p).Item2);
                // When another program has the file open, the write fails and the copy already on
                // disk is opened unchanged.
                try { File.WriteAllBytes(chemin, contenu); }
                catch (IOException) { } // le fichier est ouvert ailleurs
            }

            // The watch on the document is registered before the program is launched.
            SurveillanceDocuments.Surveille(id);
            try
            {
                // UseShellExecute = true opens the file with the program associated with its
                // extension instead of trying to run it as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(chemin) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Outils.Erreur("Aucun programme de ce PC ne sait ouvrir ce type de document ("
                    + Path.GetExtension(nom) + ")."
                    + Environment.NewLine + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>Le document de quelqu'un d'autre ne se remplace qu'avec un droit propre.</summary>
        internal static bool DroitRemplacer(object ajoutPar)
        {
            // A null or DBNull adder counts as someone else, so M_DOCAUTRE is required.
            bool sien = ajoutPar != null && !(ajoutPar is DBNull) && Convert.ToInt64(ajoutPar) == Globales.gnUtilisateur;
            return Droits.Autorise(sien ? "M_DOC" : "M_DOCAUTRE");
        }

        /// <summary>Remplace le contenu du document (fichier choisi). False si annulé ou refusé.</summary>
        public static bool Remplace(IWin32Window parent, long id)
        {
            if (id == 0)
                return false;
            // The checks run in this order: existence, pointed entry, then rights. Modifiable
            // shows its own message when it refuses.
            DataTable doc = Bdd.Requete("SELECT NOMFICHIER, AJOUTPAR FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
            if (doc.Rows.Count == 0)
            {
                Outils.Info("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");
                return false;
            }
            if (!Modifiable(id) || !DroitRemplacer(doc.Rows[0]["AJOUTPAR"]))
                return false;
            string ancien = Convert.ToString(doc.Rows[0]["NOMFICHIER"]);

            string dossier = DossierTemporaire(id);
            using OpenFileDialog choix = new();
            choix.Title = "Remplacer « " + ancien + " » par...";
            choix.Filter = "Tous les fichiers (*.*)|*.*";
            // Starting in the temporary folder lets the user pick the copy edited after Ouvre.
            if (Directory.Exists(dossier))
                choix.InitialDirectory = dossier;
            if (choix.ShowDialog(parent) != DialogResult.OK)
                return false;
            // The type is checked before the file is read.
            if (DocumentsDistants.TypeInterdit(choix.FileName))
            {
                Outils.Info("Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).");
                return false;
            }
            if (LitFichier(choix.FileName) is not { } donnees)
                return false;
            if (!Outils.OuiNon("Remplacer le document « " + ancien + " » par « " + Path.GetFileName(choix.FileName) + " » ?"
                + Environment.NewLine + Environment.NewLine + "L'ancien contenu sera perdu."))
                return false;
            // The stored name also becomes the new file's name, limited by Nom.
            Enregistre(id, Nom(choix.FileName), donnees);
            return true;
        }

        /// <summary>
        /// Replaces a document's name, size, hash and content, and sets MODIFPAR and DATEMODIF in
        /// local mode. Both paths then raise Modifies; with no subscriber, ?. skips the call.
        /// </summary>
        internal static void Enregistre(long id, string nom, byte[] donnees)
        {
            if (AccesDistant.Actif)
                AvecJauge("Envoi de « " + nom + " »", p => DocumentsDistants.Envoie(
                    AccesDistant.FluxDocuments, 0L, 0L, id, Globales.gnUtilisateur, nom, donnees, p));
            else
                Bdd.Execute(
                    "UPDATE DOCUMENT SET NOMFICHIER = @N, TAILLE = @L, EMPREINTE = @E, CONTENU = @D, MODIFPAR = @P, DATEMODIF = @H WHERE IDDOCUMENT = @I",
                    ("@N", nom),
                    ("@L", (long)donnees.Length),
                    ("@E", BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(donnees)).Replace("-", "")),
                    ("@D", donnees),
                    ("@P", Utilisateur),
                    ("@H", DateTime.Now),
                    ("@I", id));
            SurveillanceDocuments.Modifies?.Invoke();
        }

        /// <summary>Supprime un document (confirmation ; droit S_DOC). False si non supprimé.</summary>
        public static bool Supprime(long id, string nom)
        {
            // Short-circuit order: id 0 returns before any query, and the pointed check (with its
            // message) comes before the S_DOC right.
            if (id == 0 || !Modifiable(id) || !Droits.Autorise("S_DOC"))
                return false;
            if (!Outils.OuiNon("Voulez-vous vraiment supprimer le document « " + nom + " » ?"))
                return false;
            // The DELETE is not checked against the row count, so a document already gone still
            // returns true.
            Bdd.Execute("DELETE FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
            return true;
        }

        /// <summary>Nombre de documents rattachés à l'écriture (pour les messages d'avertissement).</summary>
        public static int Nombre(long idOperation) =>
            Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM DOCUMENT WHERE IDOPERATION = @O", ("@O", idOperation)));

        /// <summary>Phrase d'avertissement ajoutée aux messages de suppression ; chaîne vide s'il n'y a
        /// rien à avertir.</summary>
        public static string AvertissementSuppression(int nb) =>
            nb == 0 ? ""
                : Environment.NewLine + Environment.NewLine + "ATTENTION : "
                + (nb == 1 ? "le document joint à cette écriture sera supprimé avec elle."
                    : "les " + nb + " documents joints à cette écriture seront supprimés avec elle.");

        /// <summary>Rattache tous les documents d'une écriture à une autre.</summary>
        public static void Deplace(long idSource, long idCible) =>
            Bdd.Execute("UPDATE DOCUMENT SET IDOPERATION = @C WHERE IDOPERATION = @S",
                ("@C", idCible), ("@S", idSource));

        /// <summary>Attend un transfert en tâche de fond sous une jauge ; la fenêtre active est
        /// désactivée pendant ce temps.</summary>
        private static T AvecJauge<T>(string titre, Func<Action<long, long>, T> transfert)
        {
            // The active form is captured before the gauge opens, so the gauge itself is not the
            // one disabled.
            Form appelant = Form.ActiveForm;
            if (appelant != null)
                appelant.Enabled = false;
            Fen_Jauge jauge = Fen_Jauge.OuvreFille(appelant);
            try
            {
                // dernier is shared by the progress callbacks on the worker thread. The gauge is
                // updated only when the whole percentage changes. For example, 512 000 of 1 024
                // 000 bytes gives 50, and further callbacks at 50 are skipped.
                long dernier = -1;
                Task<T> tache = Task.Run(() => transfert((fait, total) =>
                {
                    // A total of 0 or less counts as 100 %, which avoids dividing by zero.
                    long pourcent = total <= 0 ? 100 : fait * 100 / total;
                    if (pourcent == dernier || jauge.IsDisposed)
                        return;
                    dernier = pourcent;
                    try
                    {
                        // BeginInvoke moves the update onto the UI thread. The
                        // InvalidOperationException raised when the gauge has no window handle is
                        // ignored.
                        jauge.BeginInvoke(new Action(() =>
                            jauge.Progression((int)pourcent, 100, titre + " : " + pourcent + " %")));
                    }
                    catch (InvalidOperationException) { }
                }));
                // The UI thread waits here while pumping messages, so the gauge repaints and
                // queued BeginInvoke calls run. The 20 ms sleep keeps the loop from spinning.
                while (!tache.IsCompleted)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                // GetResult rethrows the task's own exception rather than an AggregateException.
                // The finally block still closes the gauge and re-enables the caller.
                return tache.GetAwaiter().GetResult();
            }
            finally
            {
                jauge.Close();
                jauge.Dispose();
                // The caller is re-enabled and activated only if it still exists.
                if (appelant != null && !appelant.IsDisposed)
                {
                    appelant.Enabled = true;
                    appelant.Activate();
                }
            }
        }
    }
}
