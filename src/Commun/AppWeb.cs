using PasserellePwa;
using QRCoder;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZalriTix.Commun;

/// <summary>
/// Application web SelviVia : passerelle sortante vers l'application web, tournant en tâche de fond
/// tant que l'interrupteur est allumé, avec un journal dans un fichier partagé, et QR code de liaison
/// (l'adresse de l'application accompagnée du code dans le fragment).
/// </summary>
public static class AppWeb
{
    /// <summary>Adresse de l'application web SelviVia.</summary>
    public const string Adresse = "https://app.selvivia.com/";

    private static Thread? _fil;
    /// <summary>
    /// The field is volatile so the loop thread sees a stop request set from another thread.
    /// </summary>
    private static volatile bool _arret;
    /// <summary>
    /// This lets Arrete wake the loop at once instead of waiting out the 30-second pause.
    /// </summary>
    private static readonly AutoResetEvent Reveil = new(false);

    private static string Dossier => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SELVIVIAPWA");

    private static string FichierJournal => Path.Combine(Dossier, "journal_PRIDATOR.txt");

    public static bool Allumee => true;

    /// <summary>Image du QR code de liaison : adresse de l'application web suivie du code normalisé.</summary>
    public static Image QrCode(string code)
    {
        using var qrGenerator = new QRCodeGenerator();
        // The normalised code goes in the fragment after "#code=", with error correction level M.
        using var qrCodeData = qrGenerator.CreateQrCode(Adresse + "#code=" + ProtocoleTelephone.Normalise(code),
                                                        QRCodeGenerator.ECCLevel.M);
        using var mem = new MemoryStream(new PngByteQRCode(qrCodeData).GetGraphic(8, true));
        using Image image = Image.FromStream(mem);
        // The image is copied into a new Bitmap because Image.FromStream needs its stream kept
        // open, and this stream is disposed.
        return new Bitmap(image);
    }

    public static void Demarre()
    {
        _arret = false;
        _fil = new Thread(Boucle) { IsBackground = true, Name = "AppWeb" };
        _fil.Start();
    }

    public static void Arrete()
    {
        _arret = true;
        Reveil.Set();
    }

    private static void Boucle()
    {
        CancellationTokenSource? marche = null;
        Task? tache = null;
        while (!_arret)
        {
            // Any failure in a round is swallowed, so the loop keeps retrying every 30 seconds.
            try { Tour(ref marche, ref tache); } catch { }
            Reveil.WaitOne(TimeSpan.FromSeconds(30));
        }
        // Arrêt propre : on laisse la passerelle conclure avant de laisser le processus tomber
        if (marche != null)
        {
            marche.Cancel();
            // This waits at most five seconds for the gateway to finish after cancellation.
            try { tache?.Wait(TimeSpan.FromSeconds(5)); } catch { }
        }
    }

    private static void Tour(ref CancellationTokenSource? marche, ref Task? tache)
    {
        bool allumee = Allumee;
        // A finished or faulted gateway task is cleared so that a later round starts a new one.
        if (tache != null && tache.IsCompleted)
        {
            marche?.Dispose();
            marche = null;
            tache = null;
        }
        if (allumee && tache == null)
        {
            // Journal output is redirected to the shared file before the first line is written.
            Journal.Sortie = EcritFichier;
            Journal.Ecrit("----- Passerelle de l'app web démarrée dans le service de licence (SelviVia Trésorerie).");
            try
            {
                foreach (string l in Passerelle.Presentation().Split(new[] { Environment.NewLine }, StringSplitOptions.None))
                    Journal.Ecrit(l);
            }
            catch (Exception e)
            {
                Journal.Ecrit("Présentation impossible : " + e.Message);
            }
            marche = new CancellationTokenSource();
            CancellationToken jeton = marche.Token;
            tache = Task.Run(() => Passerelle.TourneAsync("wss://" + Outils.IniLit("RELAIS", "ADRESSE", "127.0.0.1", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connexion.ini")) + ":8443", jeton));
            // The stop check is left to a later round.
            return;
        }
        if (!allumee && tache != null && !marche!.IsCancellationRequested)
        {
            Journal.Ecrit("Interrupteur retiré : arrêt de la passerelle.");
            marche.Cancel();
        }
    }

    /// <summary>Ajoute une ligne au journal de la passerelle, plafonné à 1 Mo avec une copie de secours.</summary>
    private static void EcritFichier(string ligne)
    {
        Directory.CreateDirectory(Dossier);
        FileInfo info = new(FichierJournal);
        // Past 1,048,576 bytes the log becomes the .old.txt copy, replacing any previous one, and
        // a new file is started.
        if (info.Exists && info.Length > 1048576)
        {
            File.Delete(Path.ChangeExtension(FichierJournal, ".old.txt"));
            File.Move(FichierJournal, Path.ChangeExtension(FichierJournal, ".old.txt"));
        }
        File.AppendAllText(FichierJournal, ligne + Environment.NewLine, Encoding.UTF8);
    }
}
