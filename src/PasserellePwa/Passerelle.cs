using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using ZalriTix.Commun;

namespace PasserellePwa;

/// <summary>
/// La passerelle de l'application web, dans le service de licence : une WebSocket sortante
/// vers le relais, par laquelle il annonce les sessions des téléphones, les lignes d'appairage
/// et les tunnels des appareils ; chacun repart sur sa propre connexion vers le relais.
/// </summary>
public static class Passerelle
{
    private static ClientWebSocket? _controle;
    private static readonly SemaphoreSlim Envoi = new(1, 1);

    /// <summary>Quelques lignes sur ce PC serveur pour le journal.</summary>
    public static string Presentation() =>
        "PC serveur : " + Environment.MachineName + Environment.NewLine
        + "Identifiant auprès du relais : " + ServiceLicence.IdServeur + Environment.NewLine
        + "Licence : " + ServiceLicence.LigneLicence();

    /// <summary>Reste reliée au relais jusqu'à l'annulation ou la perte de la connexion.</summary>
    public static async Task TourneAsync(string adresse, CancellationToken jeton)
    {
        adresse = adresse.TrimEnd('/');
        string hote = new Uri(adresse).Host;
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(adresse + "/passerelle/" + ServiceLicence.IdServeur), jeton);
        Journal.Ecrit("Relié au relais " + adresse + ".");
        _controle = ws;
        using (jeton.Register(() => ws.Abort()))
        {
            foreach (string e in ServiceLicence.EmpreintesEnAttente()) await EnvoieAsync("CODE " + e);
            string m;
            while ((m = await Relais.LitTexteAsync(ws, 65536)) != null)
            {
                string[] mot = m.Split(' ');
                // "-" stands for a place the relay could not tell.
                string lieu = mot.Length > 2 && mot[2] != "-" ? mot[2] : "";
                if (mot[0] == "SESSION" && mot.Length == 3)
                    _ = Task.Run(() => SessionAsync(adresse, mot[1], lieu));
                else if (mot[0] == "LIGNE" && mot.Length > 3)
                    _ = Task.Run(() => EnvoieAsync("REPONSE " + mot[1] + " "
                        + ServiceLicence.Repond(string.Join(" ", mot.Skip(3)), lieu != "BUREAU")));
                else if (mot[0] == "TUNNEL" && mot.Length == 5 && mot[3].Length == 1)
                    new Thread(() => Tunnel(hote, mot[1], mot[2], mot[3][0], mot[4])) { IsBackground = true, Name = "Tunnel" }.Start();
            }
        }
        _controle = null;
        Journal.Ecrit("Liaison avec le relais terminée.");
    }

    /// <summary>Signale au relais un nouveau code d'appairage (par son empreinte seule).</summary>
    internal static void AnnonceCode(string empreinte)
    {
        if (_controle != null) _ = EnvoieAsync("CODE " + empreinte);
    }

    private static async Task EnvoieAsync(string texte)
    {
        var ws = _controle;
        if (ws == null) return;
        await Envoi.WaitAsync();
        try { await Relais.EnvoieAsync(ws, texte); }
        catch (Exception) { }
        finally { Envoi.Release(); }
    }

    /// <summary>Une session de téléphone, sur sa propre WebSocket vers le relais.</summary>
    private static async Task SessionAsync(string adresse, string numero, string lieu)
    {
        try
        {
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri(adresse + "/reprise/" + numero), CancellationToken.None);
            using (var s = new SessionAppareil(ws, lieu)) await s.DerouleAsync();
            try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch (Exception) { }
        }
        catch (Exception e) { Journal.Ecrit("Session de téléphone interrompue : " + e.Message); }
    }

    /// <summary>
    /// Un tunnel d'un appareil appairé vers la licence ('L'), Firebird ('F') ou les documents
    /// ('D') de son dossier. Un appareil inconnu n'a pas de réponse, et le relais l'abandonne.
    /// </summary>
    private static void Tunnel(string hote, string numero, string idTel, char cible, string alea)
    {
        try
        {
            idTel = idTel.ToUpperInvariant();
            if (ServiceLicence.Cherche(idTel) is not { } a) return;
            var (c, flux, envoi, reception) = TunnelTelephone.Reprend(hote, numero, a.Item1.Cle, alea);
            using (c)
            {
                Stream local;
                if (cible == 'D')
                {
                    var (x, y) = TunnelTelephone.PaireLocale();
                    string chaine = ServiceLicence.ChaineConnexion(ServiceLicence.Base(a.Item1.Dossier), "PRIDATOR-ANDROID-" + idTel);
                    new Thread(() => { using var s = new NetworkStream(y, true); DocumentsDistants.Sert(s, chaine); })
                        { IsBackground = true, Name = "Documents" }.Start();
                    local = new NetworkStream(x, true);
                }
                else if (cible == 'L' || cible == 'F')
                {
                    var t = new TcpClient { NoDelay = true };
                    t.Connect("127.0.0.1", cible == 'L' ? ServiceLicence.Port : 3090);
                    local = t.GetStream();
                }
                else return;
                TunnelTelephone.Relie(flux, local, envoi, reception);
            }
        }
        catch (Exception e) { Journal.Ecrit("Tunnel " + cible + " interrompu : " + e.Message); }
    }
}
