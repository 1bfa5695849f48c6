using ZalriTix.Commun;
using WinForms = System.Windows.Forms;

namespace ZalriTix.Fenetres;

/// <summary>Surveille les copies de travail des documents ouverts et propose de
/// conserver la version modifiée dans la base.
///
/// On observe le dossier temporaire et on DEMANDE confirmation dès qu'un fichier change vraiment
/// (empreinte différente de celle en base). Un document pointé n'est pas remplacé, et le droit de
/// remplacer est vérifié au moment de l'enregistrement.</summary>
internal static class SurveillanceDocuments
{
    /// <summary>
    /// Guards _enAttente and _refuse: watcher events arrive on worker threads while the timer runs
    /// on the UI thread.
    /// </summary>
    private static readonly object Verrou = new();
    /// <summary>
    /// Document id mapped to the time of its last file event, used to wait until writing has
    /// settled.
    /// </summary>
    private static readonly Dictionary<long, DateTime> _enAttente = [];
    /// <summary>Documents pour lesquels l'utilisateur a déjà refusé une modification donnée — sinon
    /// la boîte de dialogue reviendrait à chaque passage.</summary>
    private static readonly Dictionary<long, string> _refuse = [];
    private static FileSystemWatcher? _veille;
    private static WinForms.Timer? _minuterie;
    /// <summary>
    /// The Yes/No dialog pumps messages, so the timer keeps ticking; this stops Propose from
    /// running again inside itself.
    /// </summary>
    private static bool _enCours;

    /// <summary>Notifié quand des documents ont changé : les zones qui les affichent se mettent à jour
    /// sans rouvrir l'écriture.</summary>
    public static Action? Modifies;

    public static void Surveille(long id)
    {
        // Reopening a document clears an earlier refusal, so the next change is proposed again.
        lock (Verrou) _refuse.Remove(id);
        // A single watcher and timer serve the whole process; they are created on the first call.
        if (_veille != null) return;
        Directory.CreateDirectory(DocumentsTresorerie.RacineTemporaire);
        _veille = new FileSystemWatcher(DocumentsTresorerie.RacineTemporaire)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
        };
        _veille.Changed += Change;
        _veille.Created += Change;
        // Editors often save by renaming a temporary file, so the new name counts as a change.
        _veille.Renamed += (_, e) => Change(null, e);
        _veille.EnableRaisingEvents = true;
        _minuterie = new WinForms.Timer { Interval = 1000 };
        _minuterie.Tick += (_, _) => Propose();
        _minuterie.Start();
    }

    /// <summary>Fichiers de verrou, cachés ou temporaires des éditeurs : ignorés.</summary>
    private static bool Ignore(string nom) => nom.StartsWith("~", StringComparison.Ordinal) || nom.StartsWith(".", StringComparison.Ordinal) || nom.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);

    private static void Change(object? sender, FileSystemEventArgs e)
    {
        string[] morceaux = e.FullPath.Substring(DocumentsTresorerie.RacineTemporaire.Length).TrimStart(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
        // Only files directly inside a numbered folder count. For example, "42\facture.pdf" gives
        // id 42, while deeper or root-level paths are ignored.
        if (morceaux.Length != 2 || !long.TryParse(morceaux[0], out long id) || Ignore(morceaux[1])) return;
        lock (Verrou) _enAttente[id] = DateTime.Now;
    }

    private static void Propose()
    {
        // Waits while no form of the application is active, so the question is never asked over
        // another program.
        if (_enCours || WinForms.Form.ActiveForm == null) return;
        List<KeyValuePair<long, DateTime>> ids;
        // An id is examined once no event has arrived for 1.5 s. With an event at t = 0, the first
        // tick at or after t = 1.5 s takes it.
        lock (Verrou) ids = [.. _enAttente.Where(kv => (DateTime.Now - kv.Value).TotalSeconds >= 1.5)];
        if (ids.Count == 0) return;
        _enCours = true;
        try
        {
            // Only the event that was examined is removed: one that came while the question was
            // open stays, so its newer content is proposed in turn.
            foreach (var kv in ids)
                if (Examine(kv.Key)) lock (Verrou) ((ICollection<KeyValuePair<long, DateTime>>)_enAttente).Remove(kv);
        }
        catch (Exception ex)
        {
            JournalErreurs.Affiche(ex, "Une erreur est survenue avec les documents");
        }
        finally { _enCours = false; }
    }

    /// <summary>Vérifie le fichier d'un document précis et, s'il est modifié, propose de le rejoindre
    /// dans la base. Retourne true s'il n'y a plus rien à surveiller pour cet identifiant.</summary>
    private static bool Examine(long id)
    {
        string dossier = DocumentsTresorerie.DossierTemporaire(id);
        if (!Directory.Exists(dossier)) return true;
        // When several files are present, the most recently written allowed one is taken.
        var fichier = new DirectoryInfo(dossier).GetFiles().Where(f => !Ignore(f.Name) && !DocumentsDistants.TypeInterdit(f.Name)).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        if (fichier == null) return true;
        string? empreinte = DocumentsTresorerie.EmpreinteFichier(fichier.FullName);
        // An unreadable file, typically still held open by its editor, is retried later.
        if (empreinte == null) return false;

        var lignes = Bdd.Requete("SELECT D.NOMFICHIER, D.EMPREINTE, D.AJOUTPAR, COALESCE(O.POINTEE, 0) AS POINTEE FROM DOCUMENT D JOIN OPERATION O ON O.IDOPERATION = D.IDOPERATION WHERE D.IDDOCUMENT = @I", ("@I", id));
        if (lignes.Rows.Count == 0) return true;
        // The same fingerprint as in the database means the content did not really change.
        if (string.Equals(empreinte, Convert.ToString(lignes.Rows[0]["EMPREINTE"]), StringComparison.OrdinalIgnoreCase)) return true;
        // A document of a pointed operation is never replaced.
        if (Convert.ToInt32(lignes.Rows[0]["POINTEE"]) != 0) return true;

        // The refusal applies to this exact content only; a later, different edit asks again.
        lock (Verrou) { if (_refuse.TryGetValue(id, out string? empreinteRefusee) && empreinteRefusee == empreinte) return true; }
        string nomActuel = Convert.ToString(lignes.Rows[0]["NOMFICHIER"])!;
        if (!Outils.OuiNon("Le document « " + nomActuel + " » a été modifié sur ce PC." + Environment.NewLine + Environment.NewLine + "Enregistrer la nouvelle version dans SelviVia Trésorerie ? L'ancienne sera remplacée."))
        { lock (Verrou) _refuse[id] = empreinte; return true; }

        // Without the right, this content is recorded as refused so the question does not come
        // back.
        if (!DocumentsTresorerie.DroitRemplacer(lignes.Rows[0]["AJOUTPAR"])) { lock (Verrou) _refuse[id] = empreinte; return true; }
        byte[]? donnees = DocumentsTresorerie.LitFichier(fichier.FullName);
        if (donnees == null) return true;
        // On garde le nom d'origine, avec l'extension du fichier modifié si elle a changé.
        string extension = fichier.Extension;
        // If "ticket.jpeg" comes back as a .png file, it is stored as "ticket.png"; a change in
        // case only keeps the original name.
        string nom = string.Equals(Path.GetExtension(nomActuel), extension, StringComparison.OrdinalIgnoreCase) ? nomActuel : Path.GetFileNameWithoutExtension(nomActuel) + extension;
        DocumentsTresorerie.Enregistre(id, nom, donnees);
        Toast.Affiche("Document « " + nom + " » enregistré.");
        return true;
    }
}
