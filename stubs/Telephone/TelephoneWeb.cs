// Remplaçant (stubs/) : l'application web du téléphone, réduite à son protocole (appairage par
// code à travers le relais, ouverture de session, messages chiffrés numérotés). Écrit d'après
// SessionAppareil, Passerelle et ProtocoleTelephone ; sert aux essais. Ses sessions partent d'une
// adresse de bouclage au choix : une autre que celle du PC serveur (127.0.0.2) le met hors du bureau.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using ZalriTix.Commun;

namespace Remplacants;

/// <summary>Un téléphone appairé : le relais qui mène à son PC serveur, son identifiant et sa clé.</summary>
public sealed class TelephoneWeb : IDisposable
{
    public string Relais { get; }
    public string IdRelais { get; }
    public string Id { get; }
    public byte[] Cle { get; }
    /// <summary>L'adresse de bouclage d'où partent ses sessions : une autre que celle du PC serveur, il est hors du bureau.</summary>
    public IPAddress Origine { get; set; } = IPAddress.Loopback;
    private WebSocket _ws;
    private byte[] _cleSession;
    private long _n;

    public TelephoneWeb(string relais, string idRelais, string id, byte[] cle) => (Relais, IdRelais, Id, Cle) = (relais, idRelais, id, cle);

    /// <summary>Appairage avec le code du bureau (ce que fait le QR code) ; l'exception dit le refus.</summary>
    public static async Task<TelephoneWeb> AppaireAsync(string relais, string code, string nom)
    {
        using var ws = await ConnecteAsync(relais, "/appaire", IPAddress.Loopback);
        await EnvoieAsync(ws, "APPAIRE " + ProtocoleTelephone.EmpreinteCode(code));
        string[] ok = (await LitAsync(ws) ?? "").Split(' ');
        if (ok.Length != 2 || ok[0] != "OK") throw new InvalidOperationException("Code inconnu du relais.");
        string id = ProtocoleTelephone.NouvelAlea(), alea2 = ProtocoleTelephone.NouvelAlea();
        byte[] comptoir = ProtocoleTelephone.CleAppairage(code, alea2);
        await EnvoieAsync(ws, "TELRALOR-TEL-APPAIRE " + id + " " + alea2 + " " + ProtocoleTelephone.NomVersReseau(nom) + " "
                              + ProtocoleTelephone.Preuve(comptoir, id, nom));
        string reponse = await LitAsync(ws) ?? "";
        if (reponse == "" || reponse == "REFUS" || reponse == "NONDISTANT") throw new InvalidOperationException("Refus : " + reponse);
        string cle = ProtocoleTelephone.Dechiffre(comptoir, reponse).Split('\n')[0];
        return new TelephoneWeb(relais, ok[1], id, Enumerable.Range(0, 32).Select(i => Convert.ToByte(cle.Substring(2 * i, 2), 16)).ToArray());
    }

    /// <summary>Ouvre la session (BONJOUR) ; la réponse du PC serveur, ou "ok":false avec "message" si INCONNU.</summary>
    public async Task<JsonObject> BonjourAsync(string mot = "BONJOUR")
    {
        _ws?.Dispose();
        _ws = await ConnecteAsync(Relais, "/telephone/" + IdRelais, Origine);
        string alea = ProtocoleTelephone.NouvelAlea();
        _cleSession = ProtocoleTelephone.CleConnexion(Cle, alea);
        _n = 0;
        await EnvoieAsync(_ws, mot + " " + Id + " " + alea);
        if (mot == "ADIEU") return await DemandeAsync(new JsonObject { ["op"] = "adieu" });
        string r = await LitAsync(_ws);
        return r == null || r == "INCONNU" ? new JsonObject { ["ok"] = false, ["message"] = r ?? "connexion fermée" }
                                           : (JsonObject)JsonNode.Parse(ProtocoleTelephone.Dechiffre(_cleSession, r));
    }

    /// <summary>Une demande numérotée (n croissant), sa réponse déchiffrée ; null si la session est close.</summary>
    public async Task<JsonObject> DemandeAsync(JsonObject demande)
    {
        demande["n"] = ++_n;
        await EnvoieAsync(_ws, ProtocoleTelephone.Chiffre(_cleSession, demande.ToJsonString()));
        string r = await LitAsync(_ws);
        return r == null ? null : (JsonObject)JsonNode.Parse(ProtocoleTelephone.Dechiffre(_cleSession, r));
    }

    public void Dispose() => _ws?.Dispose();

    private static async Task<WebSocket> ConnecteAsync(string relais, string chemin, IPAddress origine)
    {
        // The relay sees the address the connection comes from, so the socket is bound to it.
        var c = new TcpClient(new IPEndPoint(origine, 0));
        await c.ConnectAsync(relais, 8443);
        var ssl = new SslStream(c.GetStream(), false);
        await ssl.AuthenticateAsClientAsync(relais);
        byte[] demande = Encoding.ASCII.GetBytes("GET " + chemin + " HTTP/1.1\r\nHost: " + relais + ":8443\r\nUpgrade: websocket\r\n"
            + "Connection: Upgrade\r\nSec-WebSocket-Version: 13\r\nSec-WebSocket-Key: " + Convert.ToBase64String(ProtocoleTelephone.Octets(16)) + "\r\n\r\n");
        await ssl.WriteAsync(demande, 0, demande.Length);
        var reponse = new StringBuilder();
        for (int o; !reponse.ToString().EndsWith("\r\n\r\n") && (o = ssl.ReadByte()) >= 0;) reponse.Append((char)o);
        if (!reponse.ToString().StartsWith("HTTP/1.1 101")) throw new InvalidOperationException(reponse.ToString());
        return WebSocket.CreateClientWebSocket(ssl, null, 65536, 65536, TimeSpan.FromSeconds(30), false, WebSocket.CreateClientBuffer(65536, 65536));
    }

    private static Task EnvoieAsync(WebSocket ws, string t) =>
        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(t)), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<string> LitAsync(WebSocket ws)
    {
        var tampon = new byte[65536];
        var m = new System.IO.MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(new ArraySegment<byte>(tampon), CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            m.Write(tampon, 0, r.Count);
            if (r.EndOfMessage) return Encoding.UTF8.GetString(m.ToArray());
        }
    }
}
