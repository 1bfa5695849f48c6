// Remplaçant (stubs/) : le relais Internet du fabricant, réduit à ce que ses appelants attendent,
// sur 127.0.0.1 seulement. Écrit d'après les appelants (Passerelle, AccesDistant, TunnelTelephone).
//
//   wss://ADRESSE:8443  /passerelle/<id>  la passerelle d'un PC serveur (messages de contrôle)
//                       /reprise/<n>      la jambe serveur d'une session de téléphone
//                       /telephone/<id>   un téléphone qui ouvre une session vers le PC serveur <id>
//                       /appaire          un téléphone qui s'appaire avec un code
//   tcp://ADRESSE:443   APPAIRE <empreinte> | TUNNEL <id> <idTel> <cible> <alea> | REPRISE <n>
//
// Le lieu d'un appareil est "BUREAU" quand son adresse IP est celle de la passerelle de son PC
// serveur, "-" sinon. Certificat TLS auto-signé, gardé dans le dossier --dossier (relais.crt à
// faire accepter par les clients).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var options = args.Select((a, i) => (a, i)).Where(x => x.a.StartsWith("--") && x.i + 1 < args.Length)
                  .ToDictionary(x => x.a[2..], x => args[x.i + 1]);
var adresse = IPAddress.Parse(options.GetValueOrDefault("adresse", "127.0.0.1"));
if (!IPAddress.IsLoopback(adresse)) { Console.Error.WriteLine("Le relais local n'écoute que sur une adresse de bouclage."); return 1; }
int portWs = int.Parse(options.GetValueOrDefault("port-ws", "8443"));
int portLignes = int.Parse(options.GetValueOrDefault("port-lignes", "443"));
var certificat = Certificat(options.GetValueOrDefault("dossier", Path.Combine(AppContext.BaseDirectory, "relais-donnees")));

var serveurs = new ConcurrentDictionary<string, Serveur>();
var codes = new ConcurrentDictionary<string, string>();
var reprisesWs = new ConcurrentDictionary<string, TaskCompletionSource<(WebSocket Ws, TaskCompletionSource Fin)>>();
var reprisesTcp = new ConcurrentDictionary<string, TaskCompletionSource<Socket>>();
var reponses = new ConcurrentDictionary<string, TaskCompletionSource<string>>();
int numero = 0;
string Nouveau() => Interlocked.Increment(ref numero).ToString();
void Note(string s) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + s);

var ecouteWs = new TcpListener(adresse, portWs);
var ecouteLignes = new TcpListener(adresse, portLignes);
ecouteWs.Start();
ecouteLignes.Start();
Note($"Relais local : wss://{adresse}:{portWs}, lignes tcp://{adresse}:{portLignes}");
_ = Task.Run(async () => { while (true) { var s = await ecouteLignes.AcceptSocketAsync(); _ = Task.Run(() => Lignes(s)); } });
while (true) { var s = await ecouteWs.AcceptSocketAsync(); _ = Task.Run(() => WebSocketAsync(s)); }

async Task WebSocketAsync(Socket s)
{
    try
    {
        var ssl = new SslStream(new NetworkStream(s, true));
        await ssl.AuthenticateAsServerAsync(certificat);
        // The HTTP upgrade request: the path and the key are all that is needed.
        var entete = new StringBuilder();
        while (!entete.ToString().EndsWith("\r\n\r\n")) { int c = ssl.ReadByte(); if (c < 0) return; entete.Append((char)c); }
        var lignes = entete.ToString().Split("\r\n");
        string chemin = lignes[0].Split(' ')[1];
        string cle = lignes.First(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))[18..].Trim();
        string accepte = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(cle + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await ssl.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                                                     + "Sec-WebSocket-Accept: " + accepte + "\r\n\r\n"));
        var ws = WebSocket.CreateFromStream(ssl, true, null, TimeSpan.FromSeconds(30));
        string ip = ((IPEndPoint)s.RemoteEndPoint).Address.ToString();
        string[] p = chemin.Trim('/').Split('/');
        if (p[0] == "passerelle" && p.Length == 2) await PasserelleAsync(p[1], ip, ws);
        else if (p[0] == "reprise" && p.Length == 2 && reprisesWs.TryRemove(p[1], out var attente))
        {
            var fin = new TaskCompletionSource();
            attente.SetResult((ws, fin));
            await fin.Task;
        }
        else if (p[0] == "telephone" && p.Length == 2) await TelephoneAsync(p[1], ip, ws);
        else if (p[0] == "appaire") await AppaireWsAsync(ip, ws);
    }
    catch (Exception e) { Note("WebSocket : " + e.Message); }
    finally { s.Dispose(); }
}

async Task PasserelleAsync(string id, string ip, WebSocket ws)
{
    var serveur = new Serveur(ws, ip);
    serveurs[id] = serveur;
    Note($"PC serveur {id[..8]} relié depuis {ip}");
    string m;
    while ((m = await LitAsync(ws)) != null)
    {
        string[] mot = m.Split(' ', 3);
        if (mot[0] == "CODE" && mot.Length == 2) codes[mot[1]] = id;
        else if (mot[0] == "REPONSE" && mot.Length >= 2 && reponses.TryRemove(mot[1], out var r)) r.SetResult(mot.Length == 3 ? mot[2] : "");
    }
    serveurs.TryRemove(new KeyValuePair<string, Serveur>(id, serveur));
    Note($"PC serveur {id[..8]} déconnecté");
}

string Lieu(Serveur s, string ip) => s.Ip == ip ? "BUREAU" : "-";

async Task TelephoneAsync(string id, string ip, WebSocket ws)
{
    if (!serveurs.TryGetValue(id, out var serveur)) { await ws.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "absent", default); return; }
    string n = Nouveau();
    var attente = new TaskCompletionSource<(WebSocket Ws, TaskCompletionSource Fin)>();
    reprisesWs[n] = attente;
    await serveur.EnvoieAsync($"SESSION {n} {Lieu(serveur, ip)}");
    if (await Task.WhenAny(attente.Task, Task.Delay(10000)) != attente.Task) { reprisesWs.TryRemove(n, out _); return; }
    var autre = attente.Task.Result;
    Note($"Session de téléphone {n} ({Lieu(serveur, ip)})");
    // Text frames go through unchanged both ways until one side closes.
    await Task.WhenAny(PompeAsync(ws, autre.Ws), PompeAsync(autre.Ws, ws));
    ws.Abort();
    autre.Ws.Abort();
    autre.Fin.TrySetResult();
}

async Task PompeAsync(WebSocket de, WebSocket vers)
{
    string m;
    while ((m = await LitAsync(de)) != null)
        await vers.SendAsync(Encoding.UTF8.GetBytes(m), WebSocketMessageType.Text, true, default);
}

async Task AppaireWsAsync(string ip, WebSocket ws)
{
    async Task<string> Ligne(string l) { await ws.SendAsync(Encoding.UTF8.GetBytes(l), WebSocketMessageType.Text, true, default); return l; }
    string[] mot = (await LitAsync(ws) ?? "").Split(' ');
    var (id, serveur) = Cherche(mot);
    if (serveur == null) { await Ligne("INCONNU"); return; }
    await Ligne("OK " + id);
    await Ligne(await TransmetAsync(serveur, ip, await LitAsync(ws) ?? ""));
}

(string, Serveur) Cherche(string[] mot)
{
    // A code serves once: its fingerprint is forgotten when it is used.
    if (mot.Length == 2 && mot[0] == "APPAIRE" && codes.TryRemove(mot[1], out var id) && serveurs.TryGetValue(id, out var s)) return (id, s);
    return (null, null);
}

async Task<string> TransmetAsync(Serveur serveur, string ip, string ligne)
{
    string n = Nouveau();
    var r = new TaskCompletionSource<string>();
    reponses[n] = r;
    await serveur.EnvoieAsync($"LIGNE {n} {Lieu(serveur, ip)} {ligne}");
    return await Task.WhenAny(r.Task, Task.Delay(20000)) == r.Task ? r.Task.Result : "";
}

async Task Lignes(Socket s)
{
    var f = new NetworkStream(s, true);
    bool garde = false;
    try
    {
        string ip = ((IPEndPoint)s.RemoteEndPoint).Address.ToString();
        string[] mot = LitLigne(f).Trim().Split(' ');
        if (mot[0] == "APPAIRE")
        {
            var (id, serveur) = Cherche(mot);
            if (serveur == null) { Ecrit(f, "INCONNU"); return; }
            Ecrit(f, "OK " + id);
            Ecrit(f, await TransmetAsync(serveur, ip, LitLigne(f).Trim()));
            Note($"Appairage d'un PC transmis à {id[..8]}");
        }
        else if (mot[0] == "REPRISE" && mot.Length == 2 && reprisesTcp.TryRemove(mot[1], out var attente))
        {
            garde = true;
            attente.SetResult(s);
        }
        else if (mot[0] == "TUNNEL" && mot.Length == 5)
        {
            if (!serveurs.TryGetValue(mot[1], out var serveur)) { Ecrit(f, "ABSENT"); return; }
            string n = Nouveau();
            var attente2 = new TaskCompletionSource<Socket>();
            reprisesTcp[n] = attente2;
            await serveur.EnvoieAsync($"TUNNEL {n} {mot[2]} {mot[3]} {mot[4]}");
            if (await Task.WhenAny(attente2.Task, Task.Delay(10000)) != attente2.Task) { reprisesTcp.TryRemove(n, out _); Ecrit(f, "REFUS"); return; }
            Ecrit(f, "OK");
            using var autre = new NetworkStream(attente2.Task.Result, true);
            Note($"Tunnel {mot[3]} {n} vers {mot[1][..8]}");
            // Bytes go through unchanged: the relay sees only what the two ends sealed.
            await Task.WhenAny(f.CopyToAsync(autre), autre.CopyToAsync(f));
        }
    }
    catch (Exception e) { Note("Lignes : " + e.Message); }
    finally { if (!garde) f.Dispose(); }
}

static async Task<string> LitAsync(WebSocket ws)
{
    var tampon = new byte[65536];
    var m = new MemoryStream();
    try
    {
        while (true)
        {
            var r = await ws.ReceiveAsync(tampon, default);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            m.Write(tampon, 0, r.Count);
            if (r.EndOfMessage) return Encoding.UTF8.GetString(m.ToArray());
        }
    }
    catch (Exception) { return null; }
}

static string LitLigne(Stream f)
{
    var m = new MemoryStream();
    int c;
    while ((c = f.ReadByte()) >= 0 && c != '\n') m.WriteByte((byte)c);
    return Encoding.UTF8.GetString(m.ToArray());
}

static void Ecrit(Stream f, string l) { var b = Encoding.UTF8.GetBytes(l + "\n"); f.Write(b); f.Flush(); }

static X509Certificate2 Certificat(string dossier)
{
    string pfx = Path.Combine(dossier, "relais.pfx");
    if (!File.Exists(pfx))
    {
        Directory.CreateDirectory(dossier);
        using var rsa = RSA.Create(2048);
        var demande = new CertificateRequest("CN=relais local", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var noms = new SubjectAlternativeNameBuilder();
        noms.AddIpAddress(IPAddress.Loopback);
        noms.AddDnsName("localhost");
        // Mono checks an address given as host name against the DNS names.
        noms.AddDnsName("127.0.0.1");
        demande.CertificateExtensions.Add(noms.Build());
        demande.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var c = demande.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
        File.WriteAllBytes(pfx, c.Export(X509ContentType.Pfx));
        File.WriteAllText(Path.Combine(dossier, "relais.crt"), c.ExportCertificatePem());
    }
    return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
}

/// <summary>La passerelle d'un PC serveur reliée au relais.</summary>
sealed class Serveur(WebSocket ws, string ip)
{
    private readonly SemaphoreSlim _envoi = new(1, 1);
    public string Ip { get; } = ip;

    public async Task EnvoieAsync(string m)
    {
        await _envoi.WaitAsync();
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(m), WebSocketMessageType.Text, true, default); }
        finally { _envoi.Release(); }
    }
}
