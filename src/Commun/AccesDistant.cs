using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZalriTix.Commun;

/// <summary>
/// L'accès à distance au PC serveur à travers un tunnel chiffré passant par le relais.
/// Quand le serveur n'est pas joignable sur le réseau, des portes locales laissent passer
/// les appels vers le serveur par le tunnel : le code de base ne voit pas la différence.
/// </summary>
public static class AccesDistant
{
    /// <summary>Fichier chiffré de l'identité d'appairage du dossier.</summary>
    private const string NomFichier = "ACCESDISTANT.dat";

    /// <summary>
    /// Port of the Firebird server that Cible redirects; it is set only in Choisit.
    /// </summary>
    private static int _portFirebirdServeur;
    private static TcpListener? _porteFirebird;
    private static TcpListener? _porteLicence;
    /// <summary>
    /// Identity used by the open ports. Porte copies it, so each connection keeps the identity that
    /// was current when its port opened.
    /// </summary>
    private static (string, byte[], string) _identite;

    /// <summary>
    /// L'identité enregistrée par l'appairage (identifiant, clé, identifiant du relais).
    /// Absente tant que l'appairage n'a pas eu lieu ou si le fichier est illisible.
    /// </summary>
    public static (string Id, byte[] Cle, string Relais)? Identite(string dossier)
    {
        try
        {
            string fichier = Fichier(dossier);
            if (!File.Exists(fichier)) return null;
            // Reverse of the call in Enregistre. The lines are expected to be the identifier (32
            // hex characters), the key (64 hex characters, 32 bytes) and the relay identifier,
            // which may be empty.
            string[] l = Encoding.UTF8.GetString(MotDePasseServeur.Dpapi(File.ReadAllBytes(fichier), false))
                                  .Split('\n');
            // A short or malformed file means not paired. Any exception below gives the same
            // result, so a damaged file behaves like no file.
            if (l.Length < 3 || !TunnelTelephone.Hexa(l[0], 32) || !TunnelTelephone.Hexa(l[1], 64)) return null;
            return (l[0], System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary.Parse(l[1]).Value, l[2].Trim());
        }
        catch (Exception) { return null; }
    }

    private static string Fichier(string dossier) => Path.Combine(Dossiers.Rep(dossier), NomFichier);

    /// <summary>Écrit l'identité chiffrée (le fichier ne contient jamais la clé en clair).</summary>
    private static void Enregistre(string dossier, string idTel, byte[] cle, string idRelais)
    {
        // The folder directory may not exist yet for a folder that was just created.
        Directory.CreateDirectory(Dossiers.Rep(dossier));
        File.WriteAllBytes(Fichier(dossier),
            MotDePasseServeur.Dpapi(Encoding.UTF8.GetBytes(idTel + "\n"
                + BitConverter.ToString(cle).Replace("-", "") + "\n" + idRelais), true));
    }

    /// <summary>
    /// Appairage de ce PC auprès du service de licence du PC serveur, puis récupération de
    /// l'adresse courante du relais, consignée dans le fichier protégé du dossier.
    /// </summary>
    public static string AppaireCePC()
    {
        string hote = Parametres.Serveur;
        // Only the second item of the new code is used. alea2 is sent in the clear and salts the
        // pairing key derived from the code.
        string code = Telephones.CreeCode().Item2;
        // alea becomes this PC's identifier and is stored as the first line of the identity.
        string alea = ProtocoleTelephone.NouvelAlea();
        string alea2 = ProtocoleTelephone.NouvelAlea();
        byte[] comptoir = ProtocoleTelephone.CleAppairage(code, alea2);
        string nomPC = ProtocoleTelephone.NomVersReseau("PC " + Environment.MachineName);
        // Sent straight to the server host on 3095, without the relay. The proof ties the key to
        // alea and to the decoded PC name.
        string reponse = Demande(hote, ServiceLicence.Port,
            "TELRALOR-TEL-APPAIRE " + alea + " " + alea2 + " " + nomPC + " "
            + ProtocoleTelephone.Preuve(comptoir, alea, ProtocoleTelephone.NomDepuisReseau(nomPC)));
        if (reponse == "" || reponse == "REFUS")
            throw new InvalidOperationException(
                "Le PC serveur a refusé l'autorisation de ce PC."
                + Environment.NewLine + Environment.NewLine
                + "Vérifiez que le service « SelviViaTresorerieLicence » tourne sur le PC serveur.");
        // Only the first line of the decrypted answer is used: the key in hex.
        byte[] cle = System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary.Parse(
            ProtocoleTelephone.Dechiffre(comptoir, reponse).Split('\n')[0]).Value;
        // An empty relay identifier is still stored. Choisit fills it in later, when the server
        // answers on the local network.
        string idRelais = DemandeIdRelais(hote, alea, cle);
        // Stored under the current folder, replacing any previous identity.
        Enregistre(Globales.gsNomBase, alea, cle, idRelais);
        string fin = Environment.NewLine;
        return idRelais != ""
            ? "Ce PC est autorisé à se connecter à distance à ce dossier."
              + fin + fin + "Hors du bureau (hôtel, 4G...), il passera tout seul par le relais d'BELVIDEX. à l'ouverture du dossier."
            : "Ce PC est autorisé, mais l'accès à distance n'est pas encore coché pour ce dossier."
              + fin + fin + "Cochez « Accès à distance » ici, puis ouvrez une fois le dossier au bureau sur ce PC : il recevra alors l'adresse du relais.";
    }

    /// <summary>
    /// Première connexion avec le code du bureau : le relais retrouve le PC serveur par
    /// l'empreinte du code, l'appairage passe par lui, puis un dossier client/serveur est
    /// créé avec l'identité reçue. Renvoie le nom du dossier créé.
    /// </summary>
    public static string RejointAvecCode(string code)
    {
        string alea = ProtocoleTelephone.NouvelAlea();
        string alea2 = ProtocoleTelephone.NouvelAlea();
        byte[] comptoir = ProtocoleTelephone.CleAppairage(code, alea2);
        string nomTel = ProtocoleTelephone.NomVersReseau("PC " + Environment.MachineName);
        string demande = "TELRALOR-TEL-APPAIRE " + alea + " " + alea2 + " " + nomTel + " "
                         + ProtocoleTelephone.Preuve(comptoir, alea, ProtocoleTelephone.NomDepuisReseau(nomTel));
        string reponse;
        string idRelais;
        using (var c = new System.Net.Sockets.TcpClient())
        {
            // No server address is known before joining, so the relay is the only way in.
            if (!c.ConnectAsync(Outils.IniLit("RELAIS", "ADRESSE", "127.0.0.1", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connexion.ini")), TunnelTelephone.PortRelais).Wait(10000))
                throw new InvalidOperationException(
                    "Impossible de joindre le relais d'BELVIDEX. Vérifiez la connexion Internet de ce PC.");
            c.ReceiveTimeout = 20000;
            c.SendTimeout = 10000;
            var f = c.GetStream();
            // The relay receives only the fingerprint of the code. It answers "OK" and its own
            // identifier as two words; any other answer means the code was not found.
            TunnelTelephone.EcritLigne(f, "APPAIRE " + ProtocoleTelephone.EmpreinteCode(code));
            string[] mots = TunnelTelephone.LitLigne(f).Trim().Split(' ');
            if (mots.Length != 2 || mots[0] != "OK")
                throw new InvalidOperationException(
                    "Code inconnu ou expiré."
                    + Environment.NewLine + Environment.NewLine
                    + "Vérifiez le code (il ne sert qu'une fois et n'est valable que 5 minutes), ou demandez-en un nouveau au bureau. L'accès à distance doit aussi être activé sur le PC serveur.");
            idRelais = mots[1];
            // The pairing request travels on the same relay connection, which is closed before the
            // answer is decrypted.
            TunnelTelephone.EcritLigne(f, demande);
            reponse = TunnelTelephone.LitLigne(f).Trim();
        }
        if (reponse == "NONDISTANT")
            throw new InvalidOperationException(
                "Ce dossier n'est pas ouvert à l'accès à distance.\n\nDemandez à votre bureau de l'activer sur le PC (menu Paramétrage, Accès à distance), puis ressaisissez le même code.");
        if (reponse == "" || reponse == "REFUS")
            throw new InvalidOperationException(
                "Le PC serveur a refusé ce code. Demandez-en un nouveau au bureau.");
        // The decrypted lines are the key in hex, the folder name and the server address. Only the
        // folder name is required.
        string[] id = ProtocoleTelephone.Dechiffre(comptoir, reponse).Split('\n');
        byte[] cle = System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary.Parse(id[0]).Value;
        string nomDossier = id.Length > 1 ? id[1].Trim() : "";
        string serveur = id.Length > 2 ? id[2].Trim() : "";
        if (nomDossier == "")
            throw new InvalidOperationException("Réponse incomplète du PC serveur.");
        string alea3 = ProtocoleTelephone.NouvelAlea();
        // A fresh value makes the connection key for the folder details differ from the pairing
        // key.
        string reponse2 = DemandeParRelais(idRelais, alea, cle, "TELRALOR-TEL-MDP " + alea + " " + alea3);
        if (reponse2 == "" || reponse2 == "INCONNU")
            throw new InvalidOperationException(
                "Le PC serveur ne reconnaît pas ce PC.");
        string[] info = ProtocoleTelephone.Dechiffre(
            ProtocoleTelephone.CleConnexion(cle, alea3), reponse2).Split('\n');
        // The third line gives the database path on the server. When it is empty, the path is
        // derived from the folder name.
        string base_ = info.Length > 2 ? info[2].Trim() : "";
        string nomLocal = nomDossier;
        // Avoids overwriting a local folder of the same name: "Compta" becomes "Compta 2", then
        // "Compta 3".
        for (int n = 2; Dossiers.Existe(nomLocal); n++) nomLocal = nomDossier + " " + n;
        Dossiers.Cree(nomLocal, "CS");
        // The globals are filled before the connection of the new folder is recorded.
        Globales.gsAdresseServeur = serveur != "" ? serveur : "localhost";
        Globales.gnPort = 3090;
        Globales.gsCheminBaseServeur = base_ != "" ? base_ : Dossiers.BaseSurServeur(nomDossier);
        Dossiers.EnregistreConnexionClientServeur(nomLocal);
        // The identity is written last. If anything above fails, no identity file exists and
        // Choisit treats the folder as not paired.
        Enregistre(nomLocal, alea, cle, idRelais);
        return nomLocal;
    }

    /// <summary>
    /// Une ligne envoyée au service de licence du PC serveur par une connexion jetable à
    /// travers le relais, la ligne reçue en réponse.
    /// </summary>
    private static string DemandeParRelais(string idRelais, string idTel, byte[] cle, string ligne)
    {
        // 'L' opens the tunnel toward the licence service.
        var (cote, fluxRelais, idChiffre, cleTransport) =
            TunnelTelephone.OuvreDepuisTelephone(idRelais, idTel, cle, 'L');
        // Two connected local sockets. The thread pumps one end through the tunnel, and this
        // method uses the other end as a plain stream.
        var (tunnel, local) = TunnelTelephone.PaireLocale();
        var relie = new Thread(() => TunnelTelephone.Relie(fluxRelais, new NetworkStream(tunnel, true), idChiffre, cleTransport))
        { IsBackground = true };
        relie.Start();
        try
        {
            local.ReceiveTimeout = 20000;
            using var f = new NetworkStream(local, true);
            byte[] l = Encoding.UTF8.GetBytes(ligne + "\n");
            f.Write(l, 0, l.Length);
            return TunnelTelephone.LitLigne(f).Trim();
        }
        finally
        {
            // Waits at most 2 s for the relay thread, then closes the tunnel so it does not
            // outlive the request.
            relie.Join(2000);
            cote.Dispose();
        }
    }

    /// <summary>
    /// Connexion jetable au service de licence pour obtenir l'adresse du relais actuelle.
    /// "" si le PC serveur ne reconnaît pas ce PC ou si l'accès à distance n'est pas actif.
    /// </summary>
    private static string DemandeIdRelais(string hote, string idTel, byte[] cle, int port = ServiceLicence.Port)
    {
        string alea = ProtocoleTelephone.NouvelAlea();
        string reponse = Demande(hote, port, "TELRALOR-TEL-MDP " + idTel + " " + alea, 5000);
        if (reponse == "" || reponse == "INCONNU") return "";
        string[] l = ProtocoleTelephone.Dechiffre(ProtocoleTelephone.CleConnexion(cle, alea), reponse).Split('\n');
        // The relay identifier is the fifth line; a shorter answer gives "".
        return l.Length >= 5 ? l[4].Trim() : "";
    }

    /// <summary>Une ligne envoyée à un service du PC serveur, la ligne reçue en réponse.</summary>
    internal static string Demande(string hote, int port, string ligne, int delai = 5000)
    {
        using var c = new System.Net.Sockets.TcpClient();
        // The connection time is limited by delai, and reads and writes are then limited to 15 s
        // each.
        if (!c.ConnectAsync(hote, port).Wait(delai))
            throw new IOException("Le service de licence du PC serveur ne répond pas.");
        c.ReceiveTimeout = 15000;
        c.SendTimeout = 15000;
        using var f = c.GetStream();
        byte[] l = Encoding.UTF8.GetBytes(ligne + "\n");
        f.Write(l, 0, l.Length);
        return TunnelTelephone.LitLigne(f).Trim();
    }

    /// <summary>
    /// À l'ouverture d'une base serveur : si le PC serveur répond sur le réseau local, son
    /// identité de relais est rafraîchie dans le fichier protégé. Sinon, si le dossier est
    /// appairé, les portes locales prennent le relais pour la base et la licence.
    /// </summary>
    public static void Choisit(string dossier, string serveur, int portFirebird)
    {
        // Ports from the previously opened folder are closed first, even when this folder turns
        // out not to be paired.
        Arrete();
        var identite = Identite(dossier);
        if (identite == null) return;
        var (id, cle, relais) = identite.Value;
        // A 1.5 s probe of the licence port decides between direct access and the tunnel.
        if (!ForcerRelais && Joignable(serveur, ServiceLicence.Port, 1500))
        {
            // Serveur joignable directement : seule l'identité du relais est mise à jour.
            try
            {
                string recu = DemandeIdRelais(serveur, id, cle);
                if (recu != relais) Enregistre(dossier, id, cle, recu);
            }
            catch (Exception) { } // réponse illisible : on n'écrase rien
            // Direct access: no local port is opened, and Actif stays false.
            return;
        }
        if (relais == "") return; // appairé mais adresse du relais pas encore connue : rien à faire
        try
        {
            // Test opening, closed at once. If the relay fails, the user gets one message here
            // instead of a failure on every later connection.
            TunnelTelephone.OuvreDepuisTelephone(relais, id, cle, 'L').Item1.Dispose();
        }
        catch (Exception ex)
        {
            // Ni sur le réseau, ni via Internet : pas de porte locale.
            Outils.Info(
                "Le PC serveur n'est pas joignable sur le réseau, ni à distance par Internet."
                + Environment.NewLine + Environment.NewLine + ex.Message);
            return;
        }
        // These are set before the ports open because Porte copies _identite. Actif is set last,
        // so Cible never redirects to a port that is not listening yet.
        _identite = (id, cle, relais);
        _serveur = serveur;
        _portFirebirdServeur = portFirebird;
        _porteFirebird = Porte('F');
        _porteLicence = Porte('L');
        Actif = true;
    }

    private static bool Joignable(string hote, int port, int delai)
    {
        try
        {
            using var c = new TcpClient();
            // Connected is checked as well as the result of the wait.
            return c.ConnectAsync(hote, port).Wait(delai) && c.Connected;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Coupe les portes locales (changement de dossier, déconnexion) : les connexions déjà
    /// en cours au serveur continuent, mais les nouvelles passent par le réseau normal.
    /// </summary>
    public static void Arrete()
    {
        // Cleared first so that Cible sends new connections to the real address while the ports
        // close. Stop makes AcceptSocket throw, which ends each accept loop.
        Actif = false;
        try { _porteFirebird?.Stop(); } catch (Exception) { }
        try { _porteLicence?.Stop(); } catch (Exception) { }
        _porteLicence = null;
        _porteFirebird = null;
    }

    /// <summary>Vrai quand les portes locales du tunnel sont ouvertes.</summary>
    public static bool Actif { get; private set; }
    /// <summary>Passage forcé par le relais même si le serveur est joignable (désactivé).</summary>
    public static bool ForcerRelais { get => false; }

    /// <summary>
    /// Aiguillage du code d'accès : adresse réelle si l'accès à distance n'est pas utilisé
    /// ou si l'hôte n'est pas le serveur du dossier appairé, porte locale du tunnel sinon
    /// (licence sur 3095 et port Firebird du serveur).
    /// </summary>
    public static (string Hote, int Port) Cible(string hote, int port)
    {
        // Host names are compared trimmed and case-insensitively. Any other host, or any port
        // other than the licence and Firebird ones, goes direct.
        if (!Actif || !string.Equals(hote?.Trim(), _serveur?.Trim(), StringComparison.OrdinalIgnoreCase)) return (hote, port);
        if (port == ServiceLicence.Port && _porteLicence != null)
            return ("127.0.0.1", ((IPEndPoint)_porteLicence.LocalEndpoint).Port);
        if (port == _portFirebirdServeur && _porteFirebird != null)
            return ("127.0.0.1", ((IPEndPoint)_porteFirebird.LocalEndpoint).Port);
        return (hote, port);
    }

    private static string _serveur = "";

    /// <summary>
    /// Flux de transfert des documents à travers le tunnel chiffré.
    /// </summary>
    public static Stream FluxDocuments()
    {
        // Needs the identity set by Choisit; 'D' targets document transfer.
        var (t, flux, idChiffre, cleTransport) =
            TunnelTelephone.OuvreDepuisTelephone(_identite.Item3, _identite.Item1, _identite.Item2, 'D');
        var (cote, tunnel) = TunnelTelephone.PaireLocale();
        // The thread owns the tunnel and disposes it when the relay ends. The caller closes its
        // own end by disposing the returned stream, which owns the socket.
        new Thread(() => { using (t) TunnelTelephone.Relie(flux, new NetworkStream(tunnel, true), idChiffre, cleTransport); })
            { IsBackground = true, Name = "AccesDistantDocuments" }.Start();
        return new NetworkStream(cote, true);
    }

    /// <summary>
    /// Defined only while the ports are open, and built from this PC's identifier.
    /// </summary>
    public static string? NomProgramme => Actif ? "PRIDATOR-ANDROID-" + _identite.Item1 : null;

    private static TcpListener Porte(char cible)
    {
        // Listens on loopback only. Port 0 lets the system choose a free port, which Cible reads
        // back.
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        // Copied so that connections accepted later keep this identity even if Choisit changes
        // _identite.
        var identite = _identite;
        new Thread(() =>
        {
            while (true)
            {
                Socket s;
                try { s = ecoute.AcceptSocket(); } catch (Exception) { break; }
                // One thread per local connection, and each opens its own tunnel.
                new Thread(() => Relie(s, cible, identite)) { IsBackground = true, Name = "AccesDistant" }.Start();
            }
        })
        { IsBackground = true, Name = "AccesDistantPorte" }.Start();
        return ecoute;
    }

    private static void Relie(Socket s, char cible, (string, byte[], string) identite)
    {
        try
        {
            // Nagle's algorithm is disabled so that small database messages are not held back.
            s.NoDelay = true;
            var (t, flux, idChiffre, cleTransport) =
                TunnelTelephone.OuvreDepuisTelephone(identite.Item3, identite.Item1, identite.Item2, cible);
            // If the tunnel fails to open, the accepted socket is closed, so the local client sees
            // its connection drop.
            using (t) TunnelTelephone.Relie(flux, new NetworkStream(s, true), idChiffre, cleTransport);
        }
        catch (Exception) { try { s.Dispose(); } catch (Exception) { } }
    }
}
