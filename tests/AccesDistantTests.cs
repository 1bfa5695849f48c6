/*
 * Exercises remote access from end to end: sealed messages, pairing codes answered by the licence
 * service, a phone session and a laptop tunnel through the relay stub run as a separate process,
 * and the server-side windows and installed service. The tests share global state. ServeurPret
 * writes connexion.ini and checks that InstallationServeur.InitialiseSysdba returns 0.
 * OuvreDossierServeur points Globales at a client/server folder with a new base in the temp
 * folder. Ferme disposes every open form, calls Bdd.FermeLecture and deletes the ini, so each test
 * calls it in its finally block before the next test resets those globals. Tests that need the
 * relay wrap it in RelaisLocal, whose Dispose stops the process and puts back the Mono certificate
 * stores.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using Remplacants;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

public class AccesDistantTests
{
    [Fact]
    public void UnMessageAbimeEstRefuse()
    {
        byte[] cle = ProtocoleTelephone.CleConnexion(new byte[32], ProtocoleTelephone.NouvelAlea());
        byte[] abime = Convert.FromBase64String(ProtocoleTelephone.Chiffre(cle, "{\"op\":\"mois\",\"n\":1}"));
        // Flipping one bit of the decoded message must make Dechiffre throw. ThrowsAny accepts
        // CryptographicException or any type derived from it.
        abime[20] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => ProtocoleTelephone.Dechiffre(cle, Convert.ToBase64String(abime)));
    }

    [Fact]
    public void UnDossierMonoposteNeDonneAucunCode()
    {
        // Its base is held by the embedded engine, out of reach of the devices' sessions.
        Globales.ModeFonctionnement = "MN";
        // ModeFonctionnement is a global and stays "MN" after this test. Tests that need a server
        // folder set it again through OuvreDossierServeur.
        Assert.Throws<InvalidOperationException>(() => Telephones.CreeCode());
    }

    [Fact]
    public void UnCodeAppaireUneFoisEtLeServiceDonneLaBase()
    {
        // Taking the first six characters of a fresh random value gives each run a distinct folder
        // name.
        string dossier = "Essai " + ProtocoleTelephone.NouvelAlea().Substring(0, 6);
        // The second argument of Repond is false for a request made at the office and true for one
        // coming through the relay. The trailing 0 is the remote-access flag, which the phone test
        // sets to 1.
        Assert.Equal("OK", ServiceLicence.Repond("TELRALOR-TEL-CODE JKLM-NPQR " + ProtocoleTelephone.NomVersReseau(dossier)
                                                 + " /srv/essai.fdb 0", false));
        string id = ProtocoleTelephone.NouvelAlea(), alea2 = ProtocoleTelephone.NouvelAlea();
        // The code is registered as "JKLM-NPQR" but the phone side gives "jklmnpqr". Pairing
        // therefore works from that lower-case form without the dash, and both sides must derive
        // the same key from it and alea2.
        byte[] comptoir = ProtocoleTelephone.CleAppairage("jklmnpqr", alea2);
        // The device name travels URL-encoded ("PC%20portable"), while the proof is computed over
        // the plain name "PC portable".
        string demande = "TELRALOR-TEL-APPAIRE " + id + " " + alea2 + " PC%20portable " + ProtocoleTelephone.Preuve(comptoir, id, "PC portable");

        // Through the relay from outside the office, a folder without remote access refuses the code.
        Assert.Equal("NONDISTANT", ServiceLicence.Repond(demande, true));
        // The code is registered again before the attempts made from the office, which pass false.
        Assert.Equal("OK", ServiceLicence.Repond("TELRALOR-TEL-CODE JKLM-NPQR " + ProtocoleTelephone.NomVersReseau(dossier)
                                                 + " /srv/essai.fdb 0", false));
        // Swapping the device name while keeping the proof computed for "PC portable" gets REFUS.
        // The code stays usable, because the next request with the right name succeeds.
        Assert.Equal("REFUS", ServiceLicence.Repond(demande.Replace(" PC%20portable ", " Autre "), false));
        // A successful answer is sealed with the pairing key. Once opened, its first line is the
        // device key as 64 hex characters (32 bytes, parsed below) and its second line is the
        // folder name.
        string[] recu = ProtocoleTelephone.Dechiffre(comptoir, ServiceLicence.Repond(demande, false)).Split('\n');
        Assert.Equal(64, recu[0].Length);
        Assert.Equal(dossier, recu[1]);
        // Sending the same request a second time after it succeeded is refused, so a code pairs
        // only once.
        Assert.Equal("REFUS", ServiceLicence.Repond(demande, false));

        // SoapHexBinary turns the 64 hex characters into the 32-byte key from which CleConnexion
        // derives the session key.
        byte[] cle = System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary.Parse(recu[0]).Value;
        string alea = ProtocoleTelephone.NouvelAlea();
        // A key is set and the activation server stays silent: the login asks it nothing.
        var muet = new TcpListener(IPAddress.Loopback, 0);
        muet.Start();
        string ini = Path.Combine(AppContext.BaseDirectory, "connexion.ini");
        Outils.IniEcrit("LICENCE", "SERVEUR", "127.0.0.1:" + ((IPEndPoint)muet.LocalEndpoint).Port, ini);
        Outils.IniEcrit("LICENCE", "CLE", "ABCD-EFGH-1234", ini);
        string[] mdp;
        try
        {
            // Fields 0, 2, 3 and 4 of the opened answer are checked below: the licence name, the
            // base path, the folder and an empty field. Field 1 is not checked.
            mdp = ProtocoleTelephone.Dechiffre(ProtocoleTelephone.CleConnexion(cle, alea),
                                               ServiceLicence.Repond("TELRALOR-TEL-MDP " + id + " " + alea, false)).Split('\n');
            Assert.False(muet.Pending());
        }
        finally
        {
            // The two LICENCE entries are emptied even when an assertion fails, so later logins do
            // not wait on this port.
            muet.Stop();
            Outils.IniEcrit("LICENCE", "SERVEUR", "", ini);
            Outils.IniEcrit("LICENCE", "CLE", "", ini);
        }
        Assert.Equal(new[] { "DEMO", "/srv/essai.fdb", dossier, "" }, new[] { mdp[0], mdp[2], mdp[3], mdp[4] });
        // After RetireAppareil, the same password request from the removed device gets INCONNU.
        Assert.True(ServeurLocal.RetireAppareil(id));
        Assert.Equal("INCONNU", ServiceLicence.Repond("TELRALOR-TEL-MDP " + id + " " + alea, false));
    }

    [Fact]
    public async Task UnTelephoneOuvreUneSessionParLeRelaisEtTravailleSurLaBase()
    {
        // The relay is started before the service and disposed last, even when an assertion fails.
        using var relais = RelaisLocal.Demarre();
        string ini = ServeurPret();
        OuvreDossierServeur("Essai");
        long superviseur = Convert.ToInt64(Bdd.Valeur("SELECT PECLEUNIK FROM PERSONNE"));
        // This UPDATE has no WHERE clause, so every PERSONNE row gets the hash of "secret" as its
        // LOGIN.
        Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L", ("@L", Demarrage.EmpreinteMotDePasse("secret")));
        long compte = Bdd.AjouteId("COMPTE", new Dictionary<string, object> { ["NOMCOMPTE"] = "Courant" }, "IDCOMPTE");
        long mode = Bdd.AjouteId("MODEPAIEMENT", new Dictionary<string, object> { ["NOMMODEPAIEMENT"] = "Prélèvement" }, "IDMODEPAIEMENT");
        long sousFamille = Bdd.AjouteId("SOUSFAMILLE", new Dictionary<string, object> { ["SOUSFAMILLE"] = "Box" }, "IDSOUSFAMILLE");
        ServiceLicence.Demarre();
        try
        {
            // The trailing 1 turns remote access on for this folder, and the base path is sent in
            // its network-encoded form.
            Assert.Equal("OK", ServeurLocal.Demande("TELRALOR-TEL-CODE STUV-WXYZ Essai " + ProtocoleTelephone.NomVersReseau(Globales.gsCheminBaseServeur) + " 1"));
            TelephoneWeb tel = null;
            // The gateway may still be joining the relay; it passes the pending codes once joined.
            for (int i = 0; tel == null; i++)
                try { tel = await TelephoneWeb.AppaireAsync("127.0.0.1", "stuv wxyz", "Téléphone d'essai"); }
                catch (InvalidOperationException) when (i < 20) { await Task.Delay(500); }
            using (tel)
            {
                // Away from the office, remote access ticked, the DEMO licence that the service checks refuses it.
                tel.Origine = IPAddress.Parse("127.0.0.2");
                Assert.StartsWith("Vous n'êtes pas connecté au wifi", (string)(await tel.BonjourAsync())["message"]);
                // Going back to loopback, the phone's address equals the gateway's, so the session
                // counts as at the office and the greeting succeeds.
                tel.Origine = IPAddress.Loopback;
                JsonObject bonjour = await tel.BonjourAsync();
                Assert.True((bool)bonjour["ok"], bonjour.ToJsonString());
                Assert.Equal("Essai", (string)bonjour["dossier"]);
                // Builds the request object {"op": op, ...} from name/value pairs and sends it
                // over the open session.
                Task<JsonObject> Demande(string op, params (string, JsonNode)[] champs)
                {
                    var d = new JsonObject { ["op"] = op };
                    foreach (var (cle, valeur) in champs) d[cle] = valeur;
                    return tel.DemandeAsync(d);
                }
                Assert.Equal("Superviseur", (string)(await Demande("collaborateurs"))["liste"][0]["nom"]);
                Assert.True((bool)(await Demande("login", ("id", superviseur), ("empreinte", Demarrage.EmpreinteMotDePasse("faux"))))["mauvais"]);
                Assert.True((bool)(await Demande("login", ("id", superviseur), ("empreinte", Demarrage.EmpreinteMotDePasse("secret"))))["ok"]);

                // The amount goes in as the string "12.50", and the query below finds it as
                // MONTANT = 12.5.
                JsonObject ajout = await Demande("ajoute", ("idCompte", compte), ("dc", 1), ("montant", "12.50"), ("date", "2026-12-01"), ("libelle", "Pain"));
                Assert.True((bool)ajout["ok"], ajout.ToJsonString());
                long id = Convert.ToInt64(Bdd.Valeur("SELECT IDOPERATION FROM OPERATION WHERE LIBELLE = 'Pain' AND MONTANT = 12.5"));
                JsonObject r = await Demande("pointe", ("id", id), ("pointee", true));
                Assert.True((bool)r["ok"], r.ToJsonString());
                Assert.Equal(1, Convert.ToInt32(Bdd.Valeur("SELECT POINTEE FROM OPERATION WHERE IDOPERATION = @I", ("@I", id))));
                // A document goes up in pieces and comes back whole.
                byte[] ticket = System.Text.Encoding.UTF8.GetBytes("ticket de caisse");
                // BitConverter writes bytes as "AB-CD-…", so removing the hyphens gives the
                // upper-case hex SHA-256 that the server is expected to report back through
                // docinfo.
                string empreinte = BitConverter.ToString(SHA256.Create().ComputeHash(ticket)).Replace("-", "");
                // "ticket de caisse" is 16 bytes. docenvoi announces that size, then docmorceau
                // sends bytes 0–5 and 6–15, and docfin returns the new document's id.
                await Demande("docenvoi", ("idOperation", id), ("taille", ticket.Length), ("nom", "ticket.txt"), ("empreinte", empreinte));
                await Demande("docmorceau", ("contenu", Convert.ToBase64String(ticket, 0, 6)));
                await Demande("docmorceau", ("contenu", Convert.ToBase64String(ticket, 6, ticket.Length - 6)));
                long document = (long)(await Demande("docfin"))["id"];
                Assert.Equal(empreinte, (string)(await Demande("docinfo", ("id", document)))["empreinte"]);
                // A read from offset 0 with length 1000 covers all 16 bytes, so the whole content
                // must come back in one piece.
                Assert.Equal(Convert.ToBase64String(ticket), (string)(await Demande("doclit", ("id", document), ("debut", 0), ("longueur", 1000)))["contenu"]);
                Assert.Equal(ticket, (byte[])Bdd.Valeur("SELECT CONTENU FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", document)));
                // Once the account is closed to the collaborator, the refused "docinfo" leaves nothing to read.
                Bdd.Execute("UPDATE PERSONNE SET COMPTESLIMITES = 1");
                Assert.Equal("Ce compte ne vous est pas ouvert.", (string)(await Demande("docinfo", ("id", document)))["message"]);
                Assert.Null((await Demande("doclit", ("id", document), ("debut", 0), ("longueur", 1000)))["contenu"]);
                Bdd.Execute("UPDATE PERSONNE SET COMPTESLIMITES = 0");
                // A pointed entry is not deleted.
                Assert.False((bool)(await Demande("supprime", ("id", id)))["ok"]);
                await Demande("pointe", ("id", id), ("pointee", false));
                r = await Demande("supprime", ("id", id));
                Assert.True((bool)r["ok"], r.ToJsonString());
                Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM OPERATION")));

                // A monthly subscription over three months makes its three entries.
                r = await Demande("creeabonnement", ("idCompte", compte), ("idSousFamille", sousFamille), ("idMode", mode), ("frequence", 11),
                                  ("debut", "2027-01-10"), ("fin", "2027-03-10"), ("nom", "Box"), ("montant", "30.00"), ("dc", 1));
                Assert.True((bool)r["ok"], r.ToJsonString());
                Assert.Equal(3, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM OPERATION WHERE IDABONNEMENT = @A", ("@A", (long)r["id"]))));

                // The phone leaves by itself: the folder no longer lists it.
                Assert.Equal("Téléphone d'essai", Bdd.Valeur("SELECT NOM FROM TELEPHONE"));
                // Sending "ADIEU" removes the phone's TELEPHONE row, so the query that follows
                // returns null.
                Assert.True((bool)(await tel.BonjourAsync("ADIEU"))["ok"]);
                Assert.Null(Bdd.Valeur("SELECT NOM FROM TELEPHONE"));
            }
        }
        finally
        {
            // These cleanup steps run even when pairing never succeeded.
            ServiceLicence.Arrete();
            Ferme(ini);
        }
    }

    [Fact]
    public void LaFenetreDonneUnCodeQuiAppaireEtRetireLAppareil()
    {
        string ini = ServeurPret();
        OuvreDossierServeur("Telephones");
        ServiceLicence.Demarre();
        try
        {
            var f = new Fen_Telephones();
            f.Show();
            // Clicking "Nouveau code" fills a label whose first line is the code and sets the
            // picture box's image.
            f.Controls.OfType<BoutonCampinGest>().Single(b => b.Text == "Nouveau code").PerformClick();
            string code = f.Controls.OfType<Label>().Single(l => l.Text.Contains("valable")).Text.Split('\n')[0].Trim();
            Assert.NotNull(f.Controls.OfType<PictureBox>().Single().Image);

            // The phone types the code.
            string id = ProtocoleTelephone.NouvelAlea(), alea2 = ProtocoleTelephone.NouvelAlea();
            // The code is used exactly as the label shows it, so the window's format must be one
            // that CleAppairage accepts.
            byte[] comptoir = ProtocoleTelephone.CleAppairage(code, alea2);
            // Any answer other than REFUS passes. The name is sent UTF-8 URL-encoded, while the
            // proof is computed over the plain text.
            Assert.NotEqual("REFUS", ServeurLocal.Demande("TELRALOR-TEL-APPAIRE " + id + " " + alea2 + " Mon%20t%C3%A9l%C3%A9phone "
                                                          + ProtocoleTelephone.Preuve(comptoir, id, "Mon téléphone")));

            // A new window reads the device list again, so the new device shows up without the
            // first window being refreshed.
            f = new Fen_Telephones();
            f.Show();
            var liste = f.Controls.OfType<ListBox>().Single();
            Assert.Equal(new object[] { "Mon téléphone" }, liste.Items.Cast<object>());
            liste.SelectedIndex = 0;
            // The removal is clicked inside a Messages scope; at the folder-choice window below, a
            // Messages object records the messages shown in its Vus list.
            using (new Messages())
                f.Controls.OfType<BoutonCampinGest>().Single(b => b.Text == "Retirer").PerformClick();
            Assert.Empty(liste.Items);
            // Once the device is removed, its password request gets INCONNU.
            Assert.Equal("INCONNU", ServeurLocal.Demande("TELRALOR-TEL-MDP " + id + " " + alea2));
        }
        finally
        {
            ServiceLicence.Arrete();
            Ferme(ini);
        }
    }

    [Fact]
    public void UnPCPortableRejointLeDossierAvecUnCodeEtPasseParLeTunnel()
    {
        using var relais = RelaisLocal.Demarre();
        string ini = ServeurPret();
        OuvreDossierServeur("Bureau");
        string base_ = Globales.gsCheminBaseServeur;
        ServiceLicence.Demarre();
        string dossier = null;
        try
        {
            // The office ticked remote access for the folder and gave a code.
            Assert.Equal("OK", ServeurLocal.Demande("TELRALOR-TEL-CODE ABCD-EFGH Bureau " + ProtocoleTelephone.NomVersReseau(base_) + " 1"));
            for (int i = 0; dossier == null; i++)
                try { dossier = AccesDistant.RejointAvecCode("abcd efgh"); }
                catch (InvalidOperationException) when (i < 20) { Thread.Sleep(500); }

            // Away from the office, the server's address answers neither the licence nor the Firebird port.
            Outils.IniEcrit("SERVEUR", "ADRESSE", "::1", Path.Combine(Dossiers.Rep(dossier), "DOSSIER.INI"));
            Dossiers.Ouvre(dossier);
            Assert.True(AccesDistant.Actif);
            Assert.Equal("Superviseur", Bdd.Valeur("SELECT NOMPRENOM FROM PERSONNE"));

            // A document joined from away goes to the server through its own tunnel, and comes back.
            long compte = Bdd.AjouteId("COMPTE", new Dictionary<string, object> { ["NOMCOMPTE"] = "Courant" }, "IDCOMPTE");
            long ecriture = Bdd.AjouteId("OPERATION", new Dictionary<string, object> { ["IDCOMPTE"] = compte, ["MONTANT"] = 1m, ["DC"] = 1 }, "IDOPERATION");
            byte[] facture = System.Text.Encoding.UTF8.GetBytes("facture d'essai");
            // The document travels over AccesDistant.FluxDocuments, and reading it back by the
            // returned id must give the same name and bytes.
            long document = DocumentsDistants.Envoie(AccesDistant.FluxDocuments, ecriture, 0, 0, 1, "facture.pdf", facture, null);
            var (nom, contenu) = DocumentsDistants.Lit(AccesDistant.FluxDocuments, document, null);
            Assert.Equal("facture.pdf", nom);
            Assert.Equal(facture, contenu);
        }
        finally
        {
            AccesDistant.Arrete();
            ServiceLicence.Arrete();
            Ferme(ini);
            // The joined folder's directory is deleted only when joining returned a name.
            if (dossier != null) Directory.Delete(Dossiers.Rep(dossier), true);
        }
    }

    [Fact]
    public void UnDossierClientServeurSeCreeSurLeServeur()
    {
        string ini = ServeurPret();
        string nom = "Reseau " + ProtocoleTelephone.NouvelAlea().Substring(0, 6);
        try
        {
            // As the folder choice's "Sur un serveur" does.
            Dossiers.Cree(nom, "CS");
            (Globales.gsAdresseServeur, Globales.gsCheminBaseServeur, Globales.gnPort) = ("", "", 0);
            var f = new FenChoixModeTravail(nom, true);
            f.Show();
            var champs = f.Controls.OfType<ChampSaisie>().ToList();
            (champs[0].Valeur, champs[1].Valeur) = ("127.0.0.1", "trois");
            var valider = f.Controls.OfType<BoutonCampinGest>().Single(b => b.Text == "Valider");
            using (var messages = new Messages())
            {
                valider.PerformClick();
                Assert.Single(messages.Vus);
            }
            champs[1].Valeur = "3090";
            valider.PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);

            // The next launch opens it on the server.
            Globales.ModeFonctionnement = "MN";
            Dossiers.Ouvre(nom);
            Assert.Equal(("CS", "127.0.0.1", 3090), (Globales.ModeFonctionnement, Globales.gsAdresseServeur, Globales.gnPort));
            Assert.Equal("Superviseur", Bdd.Valeur("SELECT NOMPRENOM FROM PERSONNE"));
        }
        finally
        {
            Ferme(ini);
            Directory.Delete(Dossiers.Rep(nom), true);
        }
    }

    [Fact]
    public void LesPostesConnectesComptentCePoste()
    {
        string ini = ServeurPret();
        OuvreDossierServeur("Postes");
        try
        {
            var f = new Fen_PostesConnectes();
            f.Show();
            // Only this PC is connected, so the count is 1 and the single list entry is marked
            // "(ce poste)".
            Assert.StartsWith("1 poste(s) connecté(s) à ce dossier", f.Controls.OfType<Label>().Single(l => l.Text.Contains("poste(s)")).Text);
            Assert.EndsWith("(ce poste)", (string)f.Controls.OfType<ListBox>().Single().Items[0]);
        }
        finally { Ferme(ini); }
    }

    [Fact]
    public void LeServiceInstalleRepond()
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "ZalriTix.exe");
        void Lance(string mode)
        {
            // The executable is run under Mono and waited for, so install and uninstall are
            // finished before the code moves on.
            using var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + mode) { UseShellExecute = false });
            p.WaitForExit();
        }
        Lance("/installservice");
        try
        {
            IEnumerable<string> postes = null;
            // The comma expression sleeps 200 ms after each failed attempt, for up to 50 attempts
            // (about ten seconds), and stops as soon as DemandeLignes returns non-null.
            for (int i = 0; postes == null && i < 50; i++, Thread.Sleep(200))
                postes = ServeurLocal.DemandeLignes("TELRALOR-POSTES", "FIN");
            Assert.NotNull(postes);
        }
        finally { Lance("/desinstallservice"); }
    }

    /// <summary>
    /// Le serveur Firebird de ce PC préparé comme le dit le README : le mot de passe de connexion.ini (rendu),
    /// celui que .ci/run donne à SYSDBA, si bien que le serveur reste tel qu'il était.
    /// </summary>
    private static string ServeurPret()
    {
        // The file is written before InitialiseSysdba runs, and its path is returned so that Ferme
        // can delete it.
        string ini = Path.Combine(AppContext.BaseDirectory, "connexion.ini");
        File.WriteAllText(ini, "[FIREBIRD]\nMOTDEPASSE=masterkey\n");
        Assert.Equal(0, InstallationServeur.InitialiseSysdba());
        return ini;
    }

    /// <summary>Un dossier client/serveur dont la base neuve est sur le serveur de ce PC, ouvert.</summary>
    private static void OuvreDossierServeur(string nom)
    {
        (Globales.ModeFonctionnement, Globales.gsNomBase, Globales.gsAdresseServeur, Globales.gnPort) = ("CS", nom, "127.0.0.1", 3090);
        // The temp path carries the folder name plus eight random characters, so each test gets a
        // base of its own. Bdd.MetAJourBase is then run on it.
        Globales.gsCheminBaseServeur = Path.Combine(Path.GetTempPath(), "zalritix-" + nom + "-" + ProtocoleTelephone.NouvelAlea().Substring(0, 8) + ".fdb");
        Globales.RepDossier = Dossiers.Rep(nom);
        Bdd.MetAJourBase();
    }

    private static void Ferme(string ini)
    {
        // ToList copies the open forms first, because disposing a form changes
        // Application.OpenForms while it would be enumerated.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        Bdd.FermeLecture();
        File.Delete(ini);
    }
}

/// <summary>Le relais de stubs/Relais lancé pour un essai, et son certificat accepté par Mono le temps de l'essai.</summary>
internal sealed class RelaisLocal : IDisposable
{
    /// <summary>
    /// The per-user Mono store folder that cert-sync --user writes to.
    /// </summary>
    private static readonly string Magasins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");
    private readonly Process _p;
    // The user's Mono stores as they were before the trial, put back after it.
    private readonly Dictionary<string, byte[]>? _magasins = Directory.Exists(Magasins)
        ? Directory.GetFiles(Magasins, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes) : null;

    private RelaisLocal(Process p) => _p = p;

    public static RelaisLocal Demarre()
    {
        string racine = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(racine, "ZalriTix.slnx"))) racine = Path.GetDirectoryName(racine);
        string dossier = Path.Combine(Path.GetTempPath(), "zalritix-relais");
        // The relay keeps its certificate in a fixed temp folder, so later runs reuse the same
        // relais.crt.
        var p = Process.Start(new ProcessStartInfo("dotnet",
            "\"" + Path.Combine(racine, "stubs", "Relais", "bin", "Debug", "net10.0", "Relais.dll") + "\" --dossier \"" + dossier + "\"")
            { UseShellExecute = false });
        // Only the WebSocket port is polled: up to 100 tries, 100 ms apart. On the 100th failure
        // the process is killed and the test fails.
        for (int i = 0; !Ecoute(8443); i++)
        {
            if (i == 100) { p.Kill(); throw new InvalidOperationException("Le relais local ne démarre pas."); }
            Thread.Sleep(100);
        }
        var relais = new RelaisLocal(p);
        // Mono's WebSockets check the certificate against its own store only: the relay's goes in
        // the user's store, as a phone or a server PC trusts the real relay. Over another relay's
        // certificate, the first pass only takes that one out.
        for (int i = 0; i < 2; i++)
            using (var sync = Process.Start(new ProcessStartInfo("cert-sync", "--quiet --user \"" + Path.Combine(dossier, "relais.crt") + "\"")
                                                { UseShellExecute = false }))
                sync.WaitForExit();
        return relais;
    }

    private static bool Ecoute(int port)
    {
        using var c = new TcpClient();
        // A successful connection means the port is listening, and a SocketException means it is
        // not yet.
        try { c.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        // Kill only if the relay is still running, then wait for it to exit before the stores are
        // touched.
        if (!_p.HasExited) _p.Kill();
        _p.WaitForExit();
        // With no earlier snapshot, the whole store folder that cert-sync created is removed.
        if (_magasins == null) { Directory.Delete(Magasins, true); return; }
        // Files added during the run are deleted and the saved ones rewritten with their old
        // bytes. Directories created during the run are left in place.
        foreach (string f in Directory.GetFiles(Magasins, "*", SearchOption.AllDirectories).Where(f => !_magasins.ContainsKey(f))) File.Delete(f);
        foreach (var f in _magasins) File.WriteAllBytes(f.Key, f.Value);
    }
}
