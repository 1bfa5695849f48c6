/*
 * Serves one phone over an encrypted WebSocket, from the opening line to disconnection.
 * DerouleAsync checks the opening line, derives the session key, admits or refuses the device by
 * place, and replaces any earlier session of the same phone through the static Actives map. It
 * then opens a direct Firebird connection whose password and path come from the local PC server,
 * counting floating licences first. After that it reads encrypted JSON requests in a loop, drops
 * the session when an order number "n" does not grow, and dispatches through Traite, which needs a
 * collaborator login before any data operation. Document upload and reading keep per-session state
 * (_envoi, _docLu) across several requests, so those requests must come in order.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZalriTix.Commun;
using FirebirdSql.Data.FirebirdClient;

namespace PasserellePwa;

/// <summary>
/// Une session = un téléphone connecté, sur lequel un collaborateur est identifié.
///
/// Connexions simultanées (licences flottantes) : les postes
/// déclarent leur session dans POSTECONNECTE. Un téléphone ne peut plus se
/// connecter quand la limite est atteinte.
///
/// Un téléphone ne peut pas ouvrir plus d'une session à la fois : la nouvelle
/// remplace l'ancienne ouverte avec la même clé.
/// </summary>
public sealed partial class SessionAppareil : IDisposable
{
    /// <summary>
    /// Besides this session's own use, another session for the same phone aborts this socket in
    /// RemplaceAncienneAsync or AdieuAsync, which ends this session's read loop.
    /// </summary>
    private readonly WebSocket _ws;
    /// <summary>
    /// Session key from ProtocoleTelephone.CleConnexion. Every message after the opening line is
    /// encrypted or decrypted with it, so EnvoieAsync can only be used once it is set.
    /// </summary>
    private byte[] _cle;
    /// <summary>
    /// Stays null until Ouvre succeeds. DerouleAsync treats null after the opening answer as a
    /// failed opening and stops.
    /// </summary>
    private FbConnection _cnx;
    /// <summary>
    /// Highest order number accepted so far. It starts at 0, so the first request must carry an n
    /// of at least 1.
    /// </summary>
    private long _dernier;

    //Le collaborateur connecté sur le téléphone, ses droits et les licences.
    private long _collaborateur;
    /// <summary>
    /// null means the collaborator has no rights group and gets every right. An empty object means
    /// a group that could not be found and gets none; see Droit.
    /// </summary>
    private JsonNode _droits;
    /// <summary>
    /// True only when the service name read in Ouvre has the expected prefix and a numeric suffix.
    /// False means the DEMO rules apply, with the 100-operation cap.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Number of simultaneous connections, parsed from the suffix of the service name. It is only
    /// compared when _active is true.
    /// </summary>
    private int _ql;

    /// <summary>
    /// Phone id in upper-case hex, and the key of Actives. It stays empty until the opening line is
    /// accepted, so Dispose leaves the map alone for sessions that never got that far.
    /// </summary>
    private string _idTel = "";
    private string _nomCollaborateur = "";
    /// <summary>
    /// Place reported for the connection. "BUREAU" is the only value admitted without the
    /// remote-access key (see Refus).
    /// </summary>
    private readonly string _lieu;

    /// <summary>
    /// Completed by Dispose, so a newer session for the same phone can wait for this one to end.
    /// Continuations run asynchronously, so code awaiting it does not run inside Dispose.
    /// </summary>
    private readonly TaskCompletionSource<bool> _rendue =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>
    /// French comparison ignoring case and accents, used for every list sorted for display: "éric"
    /// and "Eric" compare equal.
    /// </summary>
    private static readonly IComparer<string> Alpha = Comparer<string>.Create(
        (a, b) => Fr.CompareInfo.Compare(a, b, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace));
    private const string MessageDroit = "Vous n'avez pas les droits nécessaires pour réaliser cette action.";
    /// <summary>
    /// Also reused in Simulations as the cap on how many ticked simulations a request may carry.
    /// </summary>
    private const int DemoMaxOperations = 100;
    private const string MessageDemo = "Vous ne pouvez plus enregistrer dans cette version DEMO.";
    private const string MessageAucunCompte =
        "Aucun compte ne vous est ouvert.\n\nDemandez à votre responsable de cocher vos comptes dans votre fiche collaborateur (logiciel PC : Paramétrage > Collaborateurs, volet « Comptes »).";
    private const string MessageCompteFerme = "Ce compte ne vous est pas ouvert.";

    /// <summary>
    /// Column order is the one LitEcriture reads by index, 0 to 22. Adding or moving a column means
    /// changing both. NBDOC counts the documents attached to each row.
    /// </summary>
    private const string SelectEcriture =
        "SELECT O.IDOPERATION, O.DATE_, O.MONTANT, O.LIBELLE, O.DC, O.NOTE, O.POINTEE, O.SIMULATION, O.IDSIMULATION, " +
        "O.IDABONNEMENT, O.IDSOUSFAMILLE, S.SOUSFAMILLE, F.FAMILLE, S.COULTYPE, O.IDMODEPAIEMENT, M.NOMMODEPAIEMENT, " +
        "SI.NOMSIMULATION, A.NOMABONNEMENT, O.IDCOMPTE, O.OPDETRANSFERT, O.IDCOMPTETRANSFERT, O.DATEMODIF, " +
        "(SELECT COUNT(*) FROM DOCUMENT D WHERE D.IDOPERATION = O.IDOPERATION) AS NBDOC FROM OPERATION O " +
        "LEFT JOIN SOUSFAMILLE S ON S.IDSOUSFAMILLE = O.IDSOUSFAMILLE LEFT JOIN FAMILLE F ON F.IDFAMILLE = S.IDFAMILLE " +
        "LEFT JOIN MODEPAIEMENT M ON M.IDMODEPAIEMENT = O.IDMODEPAIEMENT LEFT JOIN SIMULATION SI ON SI.IDSIMULATION = O.IDSIMULATION " +
        "LEFT JOIN ABONNEMENT A ON A.IDABONNEMENT = O.IDABONNEMENT ";

    //La liste d'un mois ne transporte pas les notes.
    private static readonly string SelectEcritureListe = SelectEcriture.Replace("O.NOTE,", "'' AS NOTE,");

    private const string InsertOperation =
        "INSERT INTO OPERATION (DATE_, MOIS, ANNEE, MONTANT, LIBELLE, DC, NOTE, IDSOUSFAMILLE, IDCOMPTE, SIMULATION, " +
        "IDSIMULATION, IDABONNEMENT, POINTEE, IDMODEPAIEMENT, OPDETRANSFERT, IDOPORIGINETRASNFERT, IDCOMPTETRANSFERT, OPIMPORT) " +
        "VALUES (@DATE, @MOIS, @ANNEE, @MONTANT, @LIBELLE, @DC, @NOTE, @SF, @COMPTE, @SIM, @IDSIM, @ABO, @POINTEE, @MODE, " +
        "@TRANS, @ORIGINE, @CTRANS, 0) RETURNING IDOPERATION";

    /// <summary>
    /// Column order matches the indexes read by LitAbonnement, 0 to 16. Callers append their own
    /// WHERE clause.
    /// </summary>
    private const string SelectAbonnement =
        "SELECT A.IDABONNEMENT, A.NOMABONNEMENT, A.DESCRIPTIF, A.SIMULATION, A.DATEDEBUT, A.DATEFIN, A.MONTANT, A.FREQUENCE, " +
        "A.IDSOUSFAMILLE, A.DC, A.IDSIMULATION, A.IDMODEPAIEMENT, A.DERNIERJOURMOIS, A.IDCOMPTE, S.SOUSFAMILLE, S.COULTYPE, " +
        "SI.NOMSIMULATION FROM ABONNEMENT A LEFT JOIN SOUSFAMILLE S ON S.IDSOUSFAMILLE = A.IDSOUSFAMILLE " +
        "LEFT JOIN SIMULATION SI ON SI.IDSIMULATION = A.IDSIMULATION ";

    /// <summary>
    /// At most one live session per phone id, shared by all sessions of the process. A concurrent
    /// map is used because sessions may register and leave at the same time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SessionAppareil> Actives = new();

    public SessionAppareil(WebSocket ws, string lieu)
    {
        _ws = ws;
        // A null place becomes empty text, which Refus treats like any place other than the
        // office.
        _lieu = lieu ?? "";
    }

    public void Dispose()
    {
        // Pooling is off for this connection, so disposing it ends the database attachment. The
        // session then no longer shows among the live attachments read by Postes.
        try { _cnx?.Dispose(); } catch { }
        _cnx = null;

        // Removes the pair only if the key still points to this instance. A newer session that has
        // already taken the phone's key is left in place.
        if (_idTel != "")
            ((ICollection<KeyValuePair<string, SessionAppareil>>)Actives).Remove(new KeyValuePair<string, SessionAppareil>(_idTel, this));

        // TrySetResult does not throw on a second call, so Dispose may run both from a replacing
        // session and from the owner.
        _rendue.TrySetResult(true);
    }

    /// <summary>
    /// La session déjà ouverte sur ce téléphone doit sortir d'abord, pour que
    /// sa licence soit libérée.
    /// </summary>
    private async Task RemplaceAncienneAsync()
    {
        // Loops until this session owns the key. When TryAdd fails, the current holder is aborted,
        // given up to 5 seconds to finish, then disposed. That removes its entry, so the next
        // TryAdd can succeed.
        while (true)
        {
            if (Actives.TryAdd(_idTel, this))
                return;
            if (Actives.TryGetValue(_idTel, out var ancienne) && ancienne != this)
            {
                Journal.Ecrit($"Appareil {Court(_idTel)} : ancienne liaison coupée (l'appareil s'est reconnecté).");
                try { ancienne._ws.Abort(); } catch { }
                // Waits for the old session's own Dispose, but never more than 5 seconds, so a
                // stuck old socket cannot hold up the new connection.
                await Task.WhenAny(ancienne._rendue.Task, Task.Delay(5000));
                // Disposing here even after a timeout frees the map entry. A later Dispose by the
                // old session's owner does nothing harmful.
                ancienne.Dispose();
            }
        }
    }

    public async Task DerouleAsync()
    {
        // Opening line: a verb (BONJOUR or ADIEU), then the phone id and a random value, each
        // exactly 32 hex characters, separated by single spaces.
        var ouverture = await Relais.LitTexteAsync(_ws, 200);
        // A closed socket gives null, which becomes a single empty piece and fails the length test
        // below.
        var morceaux = (ouverture ?? "").Split(' ');
        //ADIEU : l'appareil se fait oublier (blocage, téléphone remplacé). Sa connexion
        //doit aussi ne plus pouvoir prendre la licence de quelqu'un d'autre.
        if (morceaux.Length != 3 || (morceaux[0] != "BONJOUR" && morceaux[0] != "ADIEU")
            || !Hexa(morceaux[1], 32) || !Hexa(morceaux[2], 32))
        {
            Journal.Ecrit("Navigateur : début de connexion incorrect (" +
                          (ouverture == null ? "connexion fermée" : ouverture.Length + " caractères") + ").");
            return;
        }
        // Upper-cased so the same phone always maps to the same key, whatever case it sent.
        _idTel = morceaux[1].ToUpperInvariant();

        // A null key means the phone is not paired on this PC. distance says whether it was paired
        // with the remote-access code.
        var (cleAppareil, distance) = ServeurLocal.CleAppareil(_idTel);
        if (cleAppareil == null)
        {
            Journal.Ecrit($"Appareil {Court(_idTel)} : inconnu (pas appairé à un dossier de ce PC).");
            await Relais.EnvoieAsync(_ws, "INCONNU");
            return;
        }

        // The session key combines the stored device key with the random value the phone sent, so
        // each connection gets its own key.
        _cle = ProtocoleTelephone.CleConnexion(cleAppareil, morceaux[2]);

        //Retrait de la liste d'un téléphone perdu ou remplacé : pas de mot de
        //passe, la clé suffit.
        if (morceaux[0] == "ADIEU") { await AdieuAsync(); return; }

        //Hors du bureau, un appareil n'est admis que s'il a été appairé avec le
        //code donné au bureau (clé d'accès distant) ; le lieu seul ne vaut plus.
        string refus = Refus(distance);
        // Refusals go back encrypted with the new key, so only the paired phone can read the
        // reason.
        if (refus != null)
        {
            Journal.Ecrit($"Appareil {Court(_idTel)} : refusé hors du bureau " +
                          $"({(_lieu == "" ? "lieu inconnu" : _lieu)}" +
                          (distance ? ", clé d'accès distant non valable" : ", accès à distance pas coché") + ").");
            await EnvoieAsync(new JsonObject { ["ok"] = false, ["message"] = refus });
            return;
        }

        Journal.Ecrit($"Appareil {Court(_idTel)} : connexion (" +
                      (_lieu == "BUREAU" ? "au bureau" : "accès à distance") + ").");

        // The old session is replaced before Ouvre, so its database attachment is gone when the
        // licences are counted.
        await RemplaceAncienneAsync();

        JsonObject reponse;
        try
        {
            // MessageException text goes to the phone as written. Any other failure is logged and
            // sent with a generic prefix.
            reponse = Ouvre(cleAppareil);
        }
        catch (MessageException m)
        {
            reponse = new JsonObject { ["ok"] = false, ["message"] = m.Message };
        }
        catch (Exception ex)
        {
            Journal.Ecrit($"Appareil {Court(_idTel)} : connexion impossible : {ex.Message}");
            reponse = new JsonObject { ["ok"] = false, ["message"] = "Connexion impossible sur le PC serveur :\n\n" + ex.Message };
        }
        await EnvoieAsync(reponse);
        // Ouvre sets _cnx only on success. After a refusal the phone already has its message and
        // the method returns.
        if (_cnx == null) return;

        while (true)
        {
            // The size argument is far larger here than for the opening line, since a request may
            // carry a base64 document chunk.
            var objet = await Relais.LitTexteAsync(_ws, 12 * 1024 * 1024);
            if (objet == null) break;

            JsonObject demande;
            try
            {
                // A message that does not decrypt, or is not JSON, ends the session instead of
                // getting an answer.
                demande = JsonNode.Parse(ProtocoleTelephone.Dechiffre(_cle, objet)) as JsonObject;
            }
            catch
            {
                break; //ce n'est pas l'application
            }

            //Tout ce que contient la demande est protégé (le numéro d'ordre aussi).
            var ordre = demande?["n"]?.GetValue<long>() ?? 0;
            // Order numbers must strictly increase. A replayed or reordered message ends the
            // session, and so does one without n, which reads as 0.
            if (ordre <= _dernier) break;
            _dernier = ordre;

            JsonObject resultat;
            try
            {
                // Rights, login state and accounts are all checked inside Traite and the methods
                // it calls, not here.
                resultat = Traite(demande);
            }
            catch (MessageException m)
            {
                resultat = new JsonObject { ["ok"] = false, ["message"] = m.Message };
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged with the operation name. MessageException is not
                // logged, since its text is meant for the user.
                Journal.Ecrit($"Appareil {Court(_idTel)} : erreur ({Op(demande)}) {ex.GetType().Name} : {ex.Message}");
                resultat = new JsonObject { ["ok"] = false, ["message"] = "Erreur sur le PC serveur : " + ex.Message };
            }
            // The answer echoes the request's order number so the phone can match answer to
            // request.
            resultat["n"] = ordre;
            await EnvoieAsync(resultat);
        }

        Journal.Ecrit($"Appareil {Court(_idTel)} : déconnexion (licence rendue).");
    }

    /// <summary>
    /// Le téléphone demande lui-même à être retiré de la liste des téléphones ;
    /// sa session encore ouverte est coupée.
    /// </summary>
    private async Task AdieuAsync()
    {
        // A single encrypted message is expected after the ADIEU line. If it is missing or
        // unreadable, the exchange ends without an answer.
        var texte = await Relais.LitTexteAsync(_ws, 1000);
        JsonObject message;
        try
        {
            message = JsonNode.Parse(ProtocoleTelephone.Dechiffre(_cle, texte ?? "")) as JsonObject;
        }
        catch
        {
            return; //il ne parle pas notre langage
        }
        // The decrypted message must name op "adieu". Producing it requires the session key
        // derived from the device key.
        if (Op(message) != "adieu") return;

        // The device is removed from the PC server's list first. Then any live session of the same
        // phone is cut, so it stops holding a licence.
        var retire = ServeurLocal.RetireAppareil(_idTel);
        if (Actives.TryGetValue(_idTel, out var session))
        {
            try { session._ws.Abort(); } catch { }
            session.Dispose();
        }
        Journal.Ecrit($"Appareil {Court(_idTel)} : " +
                      (retire ? "retiré de la liste des téléphones (remplacé par un nouvel appairage)." : "retrait impossible."));
        await EnvoieAsync(new JsonObject { ["ok"] = retire });
    }

    /// <summary>
    /// Gives empty text for a null request, a missing op or an op that is not a string, so it can
    /// be used in log lines without throwing.
    /// </summary>
    private static string Op(JsonObject d)
    {
        try { return d?["op"]?.GetValue<string>() ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Every answer after the opening line is encrypted with the session key.
    /// </summary>
    private Task EnvoieAsync(JsonObject o) =>
        Relais.EnvoieAsync(_ws, ProtocoleTelephone.Chiffre(_cle, o.ToJsonString()));

    /// <summary>
    /// Raison du refus d'un appareil hors du bureau, ou null quand il est admis
    /// (au bureau, ou accès à distance avec une clé valable).
    /// </summary>
    private string Refus(bool distance)
    {
        // At the office, the device is admitted without further checks.
        if (_lieu == "BUREAU") return null;
        // Away from the office, the device needs both a remote-access pairing and a remote-access
        // key that ServeurLocal still accepts.
        if (distance && ServeurLocal.CleAccesValable()) return null;
        // A dedicated place value gets a message explaining the phone's private relay setting,
        // which hides that the phone is on the office network.
        if (_lieu == "APPLE")
            return
                "Votre iPhone masque sa connexion (relais privé d'Apple) : " +
                "SoftyGest Trésorerie ne peut pas savoir que vous êtes au bureau.\n\n" +
                "Pour l'utiliser au bureau, faites ce réglage une seule fois :\n" +
                "1. Ouvrez Réglages, puis Wi-Fi.\n" +
                "2. Touchez le (i) à côté du wifi du bureau.\n" +
                "3. Désactivez « Limiter le suivi de l'adresse IP ».\n\n" +
                "Hors du bureau, l'application fonctionne avec l'accès à distance (contrat de maintenance BELVIDEX.).";
        return
            "Vous n'êtes pas connecté au wifi de l'entreprise.\n\n" +
            "Au bureau : connectez votre téléphone au wifi de l'entreprise, puis touchez Réessayer.\n\n" +
            "Hors du bureau (chantier, domicile, 4G) : l'application fonctionne avec l'accès à distance, " +
            "compris dans le contrat de maintenance BELVIDEX.";
    }

    /// <summary>Sans groupe de droits : tous les droits.</summary>
    private bool Droit(string code)
    {
        // With no group (null), every right is granted. Otherwise a code missing from the group
        // object is refused. Example: with {"A_OPERATION": false}, Droit("A_OPERATION") is false,
        // and with an empty object it is false too.
        if (_droits is not JsonObject d) return true;
        return d[code]?.GetValue<bool>() ?? false;
    }

    private JsonObject Ouvre(byte[] cleAppareil)
    {
        // A fresh random value for each request, so the encrypted reply belongs to this exchange
        // only.
        var alea = ProtocoleTelephone.NouvelAlea();
        var reponse = ServeurLocal.Demande($"TELRALOR-TEL-MDP {_idTel} {alea}");
        // An empty or INCONNU reply means the PC server no longer knows the device.
        if (reponse == "" || reponse == "INCONNU")
            throw new MessageException("Cet appareil n'est plus autorisé sur le PC serveur " +
                                       "(il a été retiré dans le logiciel).\n\nIl faut refaire l'appairage.");

        //Tout, y compris le service et le dossier, voyage chiffré.
        var lus = ProtocoleTelephone.Dechiffre(
            ProtocoleTelephone.CleConnexion(cleAppareil, alea), reponse).Split('\n');
        // The decrypted reply must have at least four lines: service, database password, database
        // path and folder name. Extra lines are ignored.
        if (lus.Length < 4) throw new MessageException("Réponse incomplète du PC serveur.");
        var service = lus[0];
        var mdp = lus[1];
        var chemin = lus[2];
        var dossier = lus[3];

        //« SOFTYGESTTRESORERIE2_25 » : le N° est le nombre de connexions simultanées.
        var depart = service.LastIndexOf('_');
        // A service ending in _25 gives _active true and _ql 25. A name without the prefix,
        // without an underscore, or with a non-numeric suffix gives DEMO mode.
        _active = service.StartsWith("SOFTYGESTTRESORERIE") && depart > 0
                  && int.TryParse(service[(depart + 1)..], out _ql);

        // The connection always goes to the local server on port 3090 with the password read
        // above. Pooling is off, so each session has its own attachment, and the application name
        // carries the phone id.
        var cnsb = new FbConnectionStringBuilder
        {
            DataSource = "localhost",
            Port = 3090,
            Database = chemin,
            UserID = "SYSDBA",
            Password = mdp,
            Charset = "UTF8",
            Dialect = 3,
            ServerType = FbServerType.Default,
            ApplicationName = "SOFTYGESTTRESORERIE2-ANDROID-" + _idTel,
            Pooling = false,
            ConnectionTimeout = 10,
            PacketSize = 32767,
        };

        var cnx = new FbConnection(cnsb.ToString());
        // The connection must be open before counting, because the count reads the server's live
        // attachments through it.
        cnx.Open();

        var licences = PostesTousDossiers(Postes(cnx));
        // One entry is taken off before comparing with the limit. With _ql 25, a list of 26
        // entries is refused and one of 25 is admitted. In DEMO mode no limit applies.
        if (_active && licences.Count - 1 >= _ql)
        {
            // Disposed before throwing, because _cnx is not set yet and nothing else would close
            // this connection.
            cnx.Dispose();
            throw new MessageException(
                "Le nombre de licences flottantes disponibles est épuisé." +
                "\n\nVous ne pouvez pas vous connecter pour le moment au serveur." +
                "\n\nVeuillez essayer à nouveau plus tard.");
        }

        _cnx = cnx;
        // demo, licences and maxi let the phone show its mode and how many connections are in use.
        return new JsonObject
        {
            ["ok"] = true,
            ["logiciel"] = Logiciel.Code,
            ["dossier"] = dossier,
            ["demo"] = !_active,
            ["licences"] = licences.Count,
            ["maxi"] = _active ? _ql : 0,
        };
    }

    /// <summary>
    /// Les postes de ce dossier, complétés par ceux que le PC serveur connaît
    /// pour les autres dossiers.
    /// </summary>
    private static List<PostesConnectes.Poste> PostesTousDossiers(List<PostesConnectes.Poste> dossier)
    {
        try
        {
            // Asks the PC server for the posts it knows in other folders, reading lines up to FIN.
            // Lines that PostesConnectes.Lit cannot read become null and are dropped.
            var repondu = ServeurLocal.DemandeLignes("TELRALOR-POSTES", "FIN");
            if (repondu == null) return dossier;
            return PostesConnectes.Fusion(
                dossier, repondu.Select(PostesConnectes.Lit).Where(p => p != null));
        }
        catch { return dossier; }
    }

    /// <summary>
    /// Les sessions encore vivantes de la base, pour la limite flottante.
    /// </summary>
    internal static List<PostesConnectes.Poste> Postes(FbConnection cnx)
    {
        // Each live attachment as (host and OS user joined by a bar, process, is-this-connection,
        // timestamp). A null OS user drops the bar too, leaving the host alone.
        var attachements = new List<(string, string, bool, DateTime?)>();
        using (var cmd = new FbCommand("SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, " +
                                       "IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS", cnx))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                attachements.Add((r.IsDBNull(0) ? "" : r.GetString(0),
                                  r.IsDBNull(1) ? "" : r.GetString(1),
                                  Convert.ToInt32(r.GetValue(2)) == 1,
                                  r.IsDBNull(3) ? null : r.GetDateTime(3)));

        //La table POSTECONNECTE peut manquer : on se rabat sur les téléphones seuls.
        var iv = new List<(string, string, string)>();
        // The first query also names PC posts from POSTECONNECTE. If it fails with a database
        // error, such as a missing table, the second query reads phones only.
        foreach (var sql in new[]
        {
            "SELECT 'T', CODETEL, NOM FROM TELEPHONE UNION ALL " +
            "SELECT 'P', C.POSTE, P.NOMPRENOM FROM POSTECONNECTE C LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK",
            "SELECT 'T', CODETEL, NOM FROM TELEPHONE",
        })
        {
            try
            {
                // Cleared before each try, so rows from a failed first attempt are not mixed into
                // the fallback.
                iv.Clear();
                using var cmd = new FbCommand(sql, cnx);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    iv.Add((r.IsDBNull(0) ? "" : r.GetString(0).Trim(),
                            r.IsDBNull(1) ? "" : r.GetString(1).Trim(),
                            r.IsDBNull(2) ? "" : r.GetString(2).Trim()));
                // Stops after the first query that succeeds.
                break;
            }
            catch (FbException) { iv.Clear(); }
        }

        // If both queries fail, iv is empty and the list is built from the attachments alone.
        return PostesConnectes.Liste(attachements, iv, "SOFTYGESTTRESORERIE2");
    }

    // ------------------------------------------------------------------
    //  Connexion du collaborateur (sur le téléphone)
    // ------------------------------------------------------------------

    /// <summary>
    /// Droits du collaborateur connecté, lus dans son groupe de droits
    /// (le serveur refait les contrôles à chaque action).
    /// </summary>
    private JsonNode Droits(long id)
    {
        // The join finds a row only when the person has a non-zero group id and that group exists.
        using (var cmd = new FbCommand("SELECT G.* FROM PERSONNE P JOIN GROUPWARE G ON G.IDGROUPWARE = P.IDGROUPWARE " +
                                       "WHERE P.PECLEUNIK = @P AND COALESCE(P.IDGROUPWARE, 0) <> 0", _cnx))
        {
            cmd.Parameters.AddWithValue("@P", id);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                var o = new JsonObject();
                for (var i = 0; i < r.FieldCount; i++)
                {
                    var nom = r.GetName(i);
                    // Only columns whose name contains an underscore are taken as rights, for
                    // example A_OPERATION. Every other column is skipped.
                    if (!nom.Contains('_')) continue;
                    // A right is true only when its value converts to 1. Null or any other value
                    // gives false.
                    o[nom.Trim()] = !r.IsDBNull(i) && Un(r.GetValue(i));
                }
                return o;
            }
        }

        //Un groupe introuvable ne donne aucun droit ; pas de groupe, tous les droits.
        using var grp = new FbCommand("SELECT COALESCE(IDGROUPWARE, 0) FROM PERSONNE WHERE PECLEUNIK = @P", _cnx);
        grp.Parameters.AddWithValue("@P", id);
        // A non-zero group id with no matching group gives an empty object, so every right is
        // refused. No group at all returns null, so every right is granted.
        if (Convert.ToInt64(grp.ExecuteScalar() ?? 0L) != 0L) return new JsonObject();

        return null;
    }

    private static bool Un(object v)
    {
        // Values that cannot convert to an integer count as false instead of making the login
        // fail.
        try { return Convert.ToInt32(v) == 1; }
        catch { return false; }
    }

    /// <summary>
    /// Inscrit le téléphone et son collaborateur dans POSTECONNECTE.
    /// </summary>
    private void NoteCollaborateur(long pecleunik)
    {
        try
        {
            // This is the same attachment query as Postes, run on the session's own connection, so
            // CleCourante can pick out the key of this attachment.
            var attachements = new List<(string, string, bool, DateTime?)>();
            using (var cmd = new FbCommand("SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, " +
                                           "IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS", _cnx))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    attachements.Add((r.IsDBNull(0) ? "" : r.GetString(0),
                                      r.IsDBNull(1) ? "" : r.GetString(1),
                                      Convert.ToInt32(r.GetValue(2)) == 1,
                                      r.IsDBNull(3) ? null : r.GetDateTime(3)));

            var cle = PostesConnectes.CleCourante(attachements, "SOFTYGESTTRESORERIE2");
            // If no key is found for the current attachment, nothing is recorded.
            if (cle == null) return;

            // UPDATE OR INSERT keyed on POSTE keeps one row per attachment key. A later login on
            // the same key updates the collaborator and the time.
            using var cmd2 = new FbCommand(
                "UPDATE OR INSERT INTO POSTECONNECTE (POSTE, PECLEUNIK, DATECONNEXION) " +
                "VALUES (@P, @U, @D) MATCHING (POSTE)", _cnx);
            cmd2.Parameters.AddWithValue("@P", cle);
            cmd2.Parameters.AddWithValue("@U", pecleunik);
            cmd2.Parameters.AddWithValue("@D", DateTime.Now);
            cmd2.ExecuteNonQuery();
        }
        catch { }
    }

    private JsonObject ListePostes()
    {
        // Same merge as at opening, so the phone sees the same count that the licence check used.
        var postes = PostesTousDossiers(Postes(_cnx));
        var liste = new JsonArray();
        foreach (var p in postes)
            liste.Add(new JsonObject { ["libelle"] = p.Libelle, ["moi"] = p.CetAppareil });
        return new JsonObject
        {
            ["ok"] = true,
            ["liste"] = liste,
            ["licences"] = postes.Count,
            ["maxi"] = _active ? _ql : 0,
            ["demo"] = !_active,
        };
    }

    // ------------------------------------------------------------------
    //  Accès aux données (Firebird direct)
    // ------------------------------------------------------------------

    /// <summary>
    /// Chaque paramètre texte est annoncé à sa longueur (CAST AS VARCHAR) avant
    /// d'être passé au serveur.
    /// </summary>
    private FbCommand Cmd(string sql, params (string, object)[] p)
    {
        // String parameters are rewritten into explicit casts before the command is built; see
        // TextesSansLimite.
        sql = TextesSansLimite(sql, p);
        var cmd = new FbCommand(sql, _cnx);
        foreach (var (nom, valeur) in p) cmd.Parameters.AddWithValue(nom, valeur ?? DBNull.Value);
        return cmd;
    }

    private static string TextesSansLimite(string sql, (string, object)[] parametres)
    {
        if (parametres == null || parametres.Length == 0) return sql;
        foreach (var (nom, valeur) in parametres)
        {
            if (valeur is not string s || string.IsNullOrEmpty(nom) || s.Length > 8000) continue;
            var taille = Math.Max(1, s.Length);
            // The lookbehinds skip a name inside a longer word or already inside CAST(. The
            // lookahead keeps @P from matching the start of @PX. Matching ignores case.
            sql = Regex.Replace(sql,
                @"(?<![\w@$])(?<!CAST\()" + Regex.Escape(nom) + @"(?![\w$])",
                "CAST(" + nom + " AS VARCHAR(" + taille + ") CHARACTER SET UTF8)",
                RegexOptions.IgnoreCase);
        }
        return sql;
    }

    /// <summary>
    /// Null becomes empty text; any other value is converted and trimmed, since fixed-width columns
    /// may carry trailing spaces.
    /// </summary>
    private static string S(FbDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i)).Trim();
    private static decimal M(FbDataReader r, int i) => r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i));

    private static string Qte(decimal q) => q.ToString("0.###", Fr);

    /// <summary>
    /// Requires the exact length and only hex digits, in either case.
    /// </summary>
    private static bool Hexa(string s, int longueur) =>
        s.Length == longueur && s.All(Uri.IsHexDigit);

    /// <summary>
    /// Keeps only the first 8 characters of an id for log lines.
    /// </summary>
    private static string Court(string id) => id.Length <= 8 ? id : id[..8];

    // ------------------------------------------------------------------
    //  Le logiciel : listes, mois, écritures, abonnements, analyses, documents
    // ------------------------------------------------------------------
    //
    //  Le serveur refait les contrôles lui-même à chaque action : d'abord
    //  le droit, puis l'appartenance du compte aux comptes visibles.

    private sealed class Abo
    {
        /// <summary>
        /// Ids of 0 stand for a missing link; Lien turns them back into NULL when writing.
        /// </summary>
        public long Id, IdCompte, IdSousFamille, IdModePaiement, IdSimulation;
        public DateTime DateDebut, DateFin;
        public decimal Montant;
        public bool DernierJourMois, Simulation;
        public string Nom = "", Descriptif = "", SousFamille = "", NomSimulation = "", Couleur = "#9FB1C4";
        /// <summary>
        /// The defaults are Frequence 11, which Dates reads as every month, and DC 1, the side
        /// subtracted in balances.
        /// </summary>
        public int Frequence = 11, DC = 1;
    }

    /// <summary>
    /// Missing dates become today. Any DC other than 2 becomes 1. The colour goes through Couleur,
    /// so 0 gives the default grey.
    /// </summary>
    private static Abo LitAbonnement(FbDataReader r) => new Abo
    {
        Id = L(r, 0), Nom = S(r, 1), Descriptif = S(r, 2),
        Simulation = E(r, 3) == 1,
        DateDebut = r.IsDBNull(4) ? DateTime.Today : r.GetDateTime(4).Date,
        DateFin = r.IsDBNull(5) ? DateTime.Today : r.GetDateTime(5).Date,
        Montant = M(r, 6), Frequence = E(r, 7),
        IdSousFamille = L(r, 8), DC = E(r, 9) == 2 ? 2 : 1, IdSimulation = L(r, 10),
        IdModePaiement = L(r, 11), DernierJourMois = E(r, 12) == 1,
        IdCompte = L(r, 13), SousFamille = S(r, 14), Couleur = Couleur(E(r, 15)),
        NomSimulation = S(r, 16),
    };

    /// <summary>
    /// The amount is sent as invariant text, so the decimal value stays exact, and dates are sent
    /// as yyyy-MM-dd.
    /// </summary>
    private static JsonObject Json(Abo a) => new()
    {
        ["id"] = a.Id, ["nom"] = a.Nom, ["descriptif"] = a.Descriptif,
        ["simulation"] = a.Simulation, ["debut"] = JourTexte(a.DateDebut), ["fin"] = JourTexte(a.DateFin),
        ["montant"] = a.Montant.ToString(Inv), ["frequence"] = a.Frequence,
        ["idSousFamille"] = a.IdSousFamille, ["dc"] = a.DC, ["idSimulation"] = a.IdSimulation,
        ["idMode"] = a.IdModePaiement, ["dernierJourMois"] = a.DernierJourMois,
        ["idCompte"] = a.IdCompte, ["sousFamille"] = a.SousFamille, ["couleur"] = a.Couleur,
        ["nomSimulation"] = a.NomSimulation,
    };

    private static JsonObject Ok() => new() { ["ok"] = true };

    /// <summary>
    /// A missing key gives the default value. A key of the wrong JSON type throws, which the
    /// request loop reports as a server error.
    /// </summary>
    private static string Texte(JsonObject d, string nom) => d[nom]?.GetValue<string>() ?? "";
    private static long Long(JsonObject d, string nom) => d[nom]?.GetValue<long>() ?? 0L;
    private static bool Bool(JsonObject d, string nom) => d[nom]?.GetValue<bool>() ?? false;

    private static long L(FbDataReader r, int i) => r.IsDBNull(i) ? 0L : Convert.ToInt64(r.GetValue(i));
    private static int E(FbDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
    /// <summary>
    /// Turns 0 into NULL for optional foreign keys.
    /// </summary>
    private static object Lien(long id) => id == 0 ? DBNull.Value : id;
    /// <summary>
    /// Trims before cutting: a 60-character label keeps its first 50 characters.
    /// </summary>
    private static string Coupe(string t, int max) { t = (t ?? "").Trim(); return t.Length <= max ? t : t[..max]; }
    private static string JourTexte(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
    private static string Marque(DateTime? d) => d?.Ticks.ToString(Inv) ?? "";

    private static DateTime Jour(string aaaammjj)
    {
        // Only the exact yyyy-MM-dd form is accepted; anything else is refused with a message for
        // the user.
        if (!DateTime.TryParseExact(aaaammjj, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d))
            throw new MessageException("Date incorrecte.");
        return d;
    }

    private static decimal Montant(JsonObject d, string nom)
    {
        // Parsed with invariant culture, so the dot is the decimal separator. Negative values and
        // values of one billion or more are refused. Rounding uses the default to-even rule, so
        // 12.345 becomes 12.34 and 12.355 becomes 12.36.
        if (!decimal.TryParse(Texte(d, nom), NumberStyles.Number, Inv, out var m) || m < 0 || m >= 1000000000)
            throw new MessageException("Le montant n'est pas un nombre (exemple : 1234,56).");
        return Math.Round(m, 2);
    }

    private void Exige(string droit)
    {
        // Throws the user-facing "no rights" message, which the request loop sends back as ok
        // false.
        if (!Droit(droit)) throw new MessageException(MessageDroit);
    }

    /// <summary>
    /// Binds the command to the given transaction, which may be null, and adds parameters as they
    /// are, without the CAST rewrite that Cmd applies.
    /// </summary>
    private FbCommand CmdT(string sql, FbTransaction tr, params (string n, object v)[] p)
    {
        var c = new FbCommand(sql, _cnx, tr);
        foreach (var (n, v) in p) c.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return c;
    }

    /// <summary>Teinte enregistrée au format Windows inversé (0x00BBGGRR).</summary>
    private static string Couleur(int c) => c == 0
        ? "#9FB1C4"
        : $"#{c & 255:X2}{c >> 8 & 255:X2}{c >> 16 & 255:X2}";

    /// <summary>
    /// Les écritures passées par une simulation n'entrent pas dans les comptes :
    /// seules les simulations choisies sont comptées.
    /// </summary>
    private static string Filtre(long[] simulations) => simulations.Length == 0
        ? "COALESCE(O.SIMULATION, 0) = 0"
        : "(COALESCE(O.SIMULATION, 0) = 0 OR (O.SIMULATION = 1 AND O.IDSIMULATION IN (" +
          string.Join(", ", simulations.Select(x => x.ToString(Inv))) + ")))";

    /// <summary>Le mois peut compter plusieurs simulations cochées, plafonné.</summary>
    private static long[] Simulations(JsonObject d)
    {
        // A simulations array takes precedence over idSimulation. Zero, negative and null entries
        // are dropped, duplicates removed, and at most 100 kept. Example: [3, 0, 3, 7] gives {3,
        // 7}.
        if (d["simulations"] is JsonArray lignes)
            return lignes.Select(x => x != null ? x.GetValue<long>() : 0L)
                         .Where(x => x > 0).Distinct().Take(DemoMaxOperations).ToArray();
        var une = Long(d, "idSimulation");
        // With no array, a positive idSimulation gives a single-entry list; otherwise the list is
        // empty and only real operations count.
        return une > 0 ? new[] { une } : [];
    }

    /// <summary>Comptes accessibles, avec le drapeau « comptes limités ».</summary>
    private (List<(long id, string nom, string numero)> comptes, bool limites) ComptesVisibles()
    {
        var limites = false;
        try
        {
            using var check = Cmd("SELECT COALESCE(COMPTESLIMITES, 0) FROM PERSONNE WHERE PECLEUNIK = @P",
                                  ("@P", _collaborateur));
            var v = check.ExecuteScalar();
            // Only the value 1 restricts the accounts. Null, 0 or any other value leaves every
            // account visible.
            limites = v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
        }
        catch (FbException) { limites = false; } //colonne absente : pas de limite

        // A restricted collaborator sees only the accounts listed for them in COMPTEVISIBLE.
        var sql = limites
            ? "SELECT C.IDCOMPTE, C.NOMCOMPTE, C.NUMEROCOMPTE FROM COMPTE C JOIN COMPTEVISIBLE V " +
              "ON V.IDCOMPTE = C.IDCOMPTE AND V.PECLEUNIK = @P"
            : "SELECT IDCOMPTE, NOMCOMPTE, NUMEROCOMPTE FROM COMPTE";

        var liste = new List<(long, string, string)>();
        using (var cmd = Cmd(sql, ("@P", _collaborateur)))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) liste.Add((L(r, 0), S(r, 1), S(r, 2)));
        // Sorted by account name with the French comparer.
        liste.Sort((a, b) => Alpha.Compare(a.Item2, b.Item2));
        return (liste, limites);
    }

    private void ExigeCompte(long idCompte)
    {
        // The visible accounts are read again on each call, so a change made on the PC applies
        // from the next request.
        if (!ComptesVisibles().comptes.Any(c => c.id == idCompte))
            throw new MessageException(MessageCompteFerme);
    }

    private JsonObject Listes()
    {
        var (comptes, limites) = ComptesVisibles();
        var jc = new JsonArray();
        foreach (var c in comptes) jc.Add(new JsonObject { ["id"] = c.id, ["nom"] = c.nom, ["numero"] = c.numero });

        var sf = new List<(long idsf, string nom, long idfam, string fam, int type, int coul, long mode)>();
        using (var cmd = Cmd("SELECT S.IDSOUSFAMILLE, S.SOUSFAMILLE, S.IDFAMILLE, F.FAMILLE, COALESCE(F.DEPREVTRANS, 1), S.COULTYPE, S.IDMODEPAIEMENT " +
                             "FROM SOUSFAMILLE S LEFT JOIN FAMILLE F ON F.IDFAMILLE = S.IDFAMILLE"))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                sf.Add((L(r, 0), S(r, 1), L(r, 2), S(r, 3), E(r, 4), E(r, 5), L(r, 6)));
        // Sorted by family name first, then by sous-famille name within a family.
        sf.Sort((a, b) => { var c = Alpha.Compare(a.fam, b.fam); return c != 0 ? c : Alpha.Compare(a.nom, b.nom); });

        // Reads (id, name) pairs and returns them as JSON, sorted by name.
        JsonArray Simple(string sql)
        {
            var liste = new List<(long, string)>();
            using (var cmd = Cmd(sql))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) liste.Add((L(r, 0), S(r, 1)));
            liste.Sort((a, b) => Alpha.Compare(a.Item2, b.Item2));
            var j = new JsonArray();
            foreach (var (id, nom) in liste) j.Add(new JsonObject { ["id"] = id, ["nom"] = nom });
            return j;
        }

        var js = new JsonArray();
        foreach (var s in sf)
            js.Add(new JsonObject
            {
                ["id"] = s.idsf, ["nom"] = s.nom, ["idFamille"] = s.idfam, ["famille"] = s.fam,
                ["type"] = s.type, ["couleur"] = Couleur(s.coul), ["idMode"] = s.mode,
            });

        // messageAucunCompte travels with the lists, so the phone can show it when the account
        // list is empty.
        return new JsonObject
        {
            ["ok"] = true,
            ["comptes"] = jc,
            ["comptesLimites"] = limites,
            ["sousFamilles"] = js,
            ["modes"] = Simple("SELECT IDMODEPAIEMENT, NOMMODEPAIEMENT FROM MODEPAIEMENT"),
            ["simulations"] = Simple("SELECT IDSIMULATION, NOMSIMULATION FROM SIMULATION"),
            ["demo"] = !_active,
            ["messageAucunCompte"] = MessageAucunCompte,
        };
    }

    /// <summary>
    /// dm carries DATEMODIF as ticks and is the marker Modifie compares against. A null date reads
    /// as today.
    /// </summary>
    private static JsonObject LitEcriture(FbDataReader r) => new()
    {
        ["id"] = L(r, 0), ["date"] = r.IsDBNull(1) ? JourTexte(DateTime.Today) : JourTexte(r.GetDateTime(1)),
        ["montant"] = M(r, 2).ToString(Inv), ["libelle"] = S(r, 3),
        ["dc"] = E(r, 4) == 2 ? 2 : 1, ["note"] = S(r, 5), ["pointee"] = E(r, 6) != 0,
        ["simulation"] = E(r, 7) != 0, ["idSimulation"] = L(r, 8),
        ["idAbonnement"] = L(r, 9), ["idSousFamille"] = L(r, 10), ["sousFamille"] = S(r, 11),
        ["famille"] = S(r, 12), ["couleur"] = Couleur(E(r, 13)),
        ["idMode"] = L(r, 14), ["mode"] = S(r, 15), ["nomSimulation"] = S(r, 16),
        ["nomAbonnement"] = S(r, 17), ["idCompte"] = L(r, 18), ["opDeTransfert"] = E(r, 19) != 0,
        ["idCompteTransfert"] = L(r, 20), ["dm"] = r.IsDBNull(21) ? "" : r.GetDateTime(21).Ticks.ToString(Inv),
        ["nbDocuments"] = E(r, 22),
    };

    private JsonObject Mois(long idCompte, DateTime du, DateTime au, long[] simulations)
    {
        // The account is checked before any row is read.
        ExigeCompte(idCompte);

        var ecritures = new JsonArray();
        // BETWEEN includes both dates. Rows are ordered by date, then DC, then id, so the order
        // stays stable between reads.
        using (var cmd = Cmd(SelectEcritureListe + "WHERE O.IDCOMPTE = @C AND O.DATE_ BETWEEN @D1 AND @D2 AND " +
                             Filtre(simulations) + " ORDER BY O.DATE_, O.DC, O.IDOPERATION",
                             ("@C", idCompte), ("@D1", du.Date), ("@D2", au.Date)))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) ecritures.Add(LitEcriture(r));

        //Solde de fin du mois précédent : solde initial + écritures antérieures,
        //avec le même filtre de simulations.
        decimal solde;
        // Balance before the period: initial balance, plus DC 2 amounts, minus all other amounts,
        // for rows dated strictly before du. Example: initial 1000, an earlier credit of 200 and a
        // debit of 50 give 1150.
        using (var cmd = Cmd("SELECT COALESCE((SELECT SOLDEINITIAL FROM COMPTE WHERE IDCOMPTE = @C), 0) + " +
                             "COALESCE((SELECT SUM(IIF(O.DC = 2, O.MONTANT, -O.MONTANT)) FROM OPERATION O " +
                             "WHERE O.IDCOMPTE = @C AND O.DATE_ < @D AND " + Filtre(simulations) +
                             "), 0) FROM RDB$DATABASE",
                             ("@C", idCompte), ("@D", du.Date)))
            solde = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);

        return new JsonObject { ["ok"] = true, ["ecritures"] = ecritures, ["soldePrecedent"] = solde.ToString(Inv) };
    }

    /// <summary>Empreinte des données : le téléphone voit ainsi si quelque chose a changé.</summary>
    private string Version()
    {
        // A single row is always returned, since the query aggregates over the whole table.
        using var cmd = Cmd("SELECT COUNT(*), MAX(DATEMODIF), MAX(IDOPERATION), (SELECT COUNT(*) FROM DOCUMENT), " +
                            "(SELECT MAX(IDDOCUMENT) FROM DOCUMENT) FROM OPERATION");
        using var r = cmd.ExecuteReader();
        r.Read();
        // Five values joined by bars: operation count, latest modification as ticks, highest
        // operation id, document count and highest document id. If any of these counts or maximums
        // moves, the string changes and the phone reloads.
        return Convert.ToString(r.GetValue(0), Inv) + "|" +
               (r.IsDBNull(1) ? "" : r.GetDateTime(1).Ticks.ToString(Inv)) + "|" +
               Convert.ToString(r.GetValue(2), Inv) + "|" +
               Convert.ToString(r.GetValue(3), Inv) + "|" +
               (r.IsDBNull(4) ? "" : Convert.ToString(r.GetValue(4), Inv));
    }

    /// <summary>Les sous-familles les plus utilisées des trois derniers mois.</summary>
    private JsonObject PlusUtilisees(long idCompte, int dc)
    {
        // The account must be visible before its usage is counted.
        ExigeCompte(idCompte);
        var liste = new JsonArray();
        // Keeps the 4 sous-familles used most often on this account and side in the last 3 months,
        // counting from today.
        using (var cmd = Cmd("SELECT FIRST 4 O.IDSOUSFAMILLE FROM OPERATION O WHERE O.IDCOMPTE = @C AND O.DC = @DC AND " +
                             "O.DATE_ >= @D AND O.IDSOUSFAMILLE IS NOT NULL GROUP BY O.IDSOUSFAMILLE ORDER BY COUNT(*) DESC",
                             ("@C", idCompte), ("@DC", dc), ("@D", DateTime.Today.AddMonths(-3))))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) liste.Add(L(r, 0));
        return new JsonObject { ["ok"] = true, ["liste"] = liste };
    }

    /// <summary>
    /// Version DEMO : 100 écritures au total, comme sur le poste PC.
    /// </summary>
    private bool DemoAtteinte(FbTransaction tr = null)
    {
        // A licensed version is never limited.
        if (_active) return false;
        using var cmd = CmdT("SELECT COUNT(*) FROM OPERATION", tr);
        // The count covers every account in the database: 100 operations or more means the DEMO
        // limit is reached.
        return Convert.ToInt64(cmd.ExecuteScalar()) >= DemoMaxOperations;
    }

    private string Blocage(long id, DateTime? date = null, decimal? montant = null)
    {
        var poste = BloqueePar(id);
        // An empty name from BloqueePar means no other post is using the operation.
        if (poste == "") return "";
        // The date and amount are only added to the message when a date is given.
        var piece = date == null ? "" : $"du {date.Value.ToString("dd/MM/yyyy", Inv)} d'un montant de {montant.Value.ToString("N2", Fr)} ";
        return $"L'opération {piece}est actuellement en cours d'utilisation sur le poste : " +
               $"{poste}.\n\nVous ne pouvez pas y accéder pour le moment.";
    }

    /// <summary>(compte, date, montant, pointée, simulation) d'une écriture, ou null.</summary>
    private (long compte, DateTime date, decimal montant, bool pointee, bool simulation)? Etat(long id)
    {
        // COALESCE turns null pointed and simulation flags into false.
        using var cmd = Cmd("SELECT IDCOMPTE, DATE_, MONTANT, COALESCE(POINTEE, 0), COALESCE(SIMULATION, 0) " +
                            "FROM OPERATION WHERE IDOPERATION = @I", ("@I", id));
        using var r = cmd.ExecuteReader();
        return r.Read() ? (L(r, 0), r.IsDBNull(1) ? DateTime.Today : r.GetDateTime(1).Date,
                           M(r, 2), E(r, 3) != 0, E(r, 4) != 0) : null;
    }

    private JsonObject UneEcriture(long id)
    {
        JsonObject e;
        using (var cmd = Cmd(SelectEcriture + "WHERE O.IDOPERATION = @I", ("@I", id)))
        using (var r = cmd.ExecuteReader())
        {
            // A missing row is answered ok with absente, so the phone can treat it as deleted
            // elsewhere.
            if (!r.Read()) return new JsonObject { ["ok"] = true, ["absente"] = true };
            e = LitEcriture(r);
        }
        // The account check comes after the read, since the account is only known from the row.
        ExigeCompte(e["idCompte"].GetValue<long>());
        // Here a lock is only reported with the row. Blocking is enforced by the write methods.
        var blocage = Blocage(id, Jour(e["date"].GetValue<string>()),
                              decimal.Parse(e["montant"].GetValue<string>(), Inv));
        return new JsonObject { ["ok"] = true, ["ecriture"] = e, ["blocage"] = blocage };
    }

    /// <summary>Date, mois et année d'une écriture.</summary>
    private static void AjouteDate(FbCommand c, DateTime d)
    {
        c.Parameters.AddWithValue("@DATE", d.Date);
        // Month as two digits and year as four: month 3 becomes "03".
        c.Parameters.AddWithValue("@MOIS", d.Month.ToString("00", Inv));
        c.Parameters.AddWithValue("@ANNEE", d.Year.ToString("0000", Inv));
    }

    private (string libelle, long idMode)? SousFamille(long id, FbTransaction tr)
    {
        // An id of 0 returns null without querying.
        if (id == 0) return null;
        using var cmd = CmdT("SELECT SOUSFAMILLE, IDMODEPAIEMENT FROM SOUSFAMILLE WHERE IDSOUSFAMILLE = @S", tr, ("@S", id));
        using var r = cmd.ExecuteReader();
        return r.Read() ? (S(r, 0), L(r, 1)) : null;
    }

    private JsonObject Ajoute(JsonObject d)
    {
        Exige("A_OPERATION");
        var idCompte = Long(d, "idCompte");
        var idSf = Long(d, "idSousFamille");
        var idMode = Long(d, "idMode");
        var trans = Long(d, "idCompteTransfert");
        var idSim = Long(d, "idSimulation");
        // A row counts as a simulation only when a simulation id comes with the flag.
        var sim = Bool(d, "simulation") && idSim != 0;
        // Any DC other than 2 becomes 1.
        var dc = (int)Long(d, "dc") == 2 ? 2 : 1;
        var montant = Montant(d, "montant");
        // Montant already refuses negative amounts; a zero amount is refused here.
        if (montant <= 0) throw new MessageException("Tapez le montant de l'écriture.");
        var date = Jour(Texte(d, "date"));

        // Both the source account and, for a transfer, the target account must be visible.
        ExigeCompte(idCompte);
        if (trans != 0) ExigeCompte(trans);

        // One transaction covers the DEMO check and both inserts, so a transfer is written whole
        // or not at all.
        using var tr = _cnx.BeginTransaction();
        if (DemoAtteinte(tr)) throw new MessageException(MessageDemo);

        long id;
        // A new operation is never pointed and never linked to an abonnement. @TRANS marks it as a
        // transfer when a target account is given.
        using (var cmd = CmdT(InsertOperation, tr,
                   ("@MONTANT", montant), ("@LIBELLE", Coupe(Texte(d, "libelle"), 50)),
                   ("@DC", dc), ("@NOTE", Texte(d, "note")), ("@SF", Lien(idSf)),
                   ("@COMPTE", idCompte), ("@SIM", sim ? 1 : 0), ("@IDSIM", sim ? (object)idSim : DBNull.Value),
                   ("@ABO", DBNull.Value), ("@POINTEE", 0), ("@MODE", Lien(idMode)),
                   ("@TRANS", trans != 0 ? 1 : 0), ("@ORIGINE", DBNull.Value), ("@CTRANS", Lien(trans))))
        {
            AjouteDate(cmd, date);
            id = Convert.ToInt64(cmd.ExecuteScalar());
        }

        //Le miroir du virement : compte de destination, contre-sens, libellé repris
        //de la sous-famille (préféré au libellé tapé).
        if (trans != 0)
        {
            // The mirror row takes the sous-famille's label and mode when the sous-famille exists,
            // otherwise the typed label and the chosen mode.
            var sf = SousFamille(idSf, tr);
            // The mirror has the opposite DC, an empty note, ORIGINE set to the first row's id and
            // CTRANS set to the source account.
            using var cmd = CmdT(InsertOperation, tr,
                ("@MONTANT", montant), ("@LIBELLE", Coupe(sf?.libelle ?? Texte(d, "libelle"), 50)),
                ("@DC", dc == 2 ? 1 : 2), ("@NOTE", ""), ("@SF", Lien(idSf)),
                ("@COMPTE", trans), ("@SIM", sim ? 1 : 0), ("@IDSIM", sim ? (object)idSim : DBNull.Value),
                ("@ABO", DBNull.Value), ("@POINTEE", 0), ("@MODE", Lien(sf?.idMode ?? idMode)),
                ("@TRANS", 1), ("@ORIGINE", id), ("@CTRANS", idCompte));
            AjouteDate(cmd, date);
            cmd.ExecuteScalar();
        }

        // Nothing is visible to other posts until this commit.
        tr.Commit();
        Journal.Ecrit($"Appareil {Court(_idTel)} : écriture {id} créée ({montant.ToString("N2", Fr)}).");
        return new JsonObject { ["ok"] = true, ["id"] = id };
    }

    private JsonObject Modifie(JsonObject d)
    {
        Exige("M_OPERATION");
        var id = Long(d, "id");
        var idCompte = Long(d, "idCompte");
        // A missing row means it was deleted on another post.
        var etat = Etat(id) ?? throw new MessageException("Cette écriture a été supprimée sur un autre poste.");
        // The current account and the new one must both be visible, since the update can move the
        // row to another account.
        ExigeCompte(etat.compte);
        ExigeCompte(idCompte);
        if (etat.pointee)
            throw new MessageException("Vous ne pouvez pas modifier une écriture pointée.\n\nAnnulez d'abord le pointage.");
        // An operation in use on another post cannot be changed.
        var blocage = Blocage(id, etat.date, etat.montant);
        if (blocage != "") throw new MessageException(blocage);

        var montant = Montant(d, "montant");
        var date = Jour(Texte(d, "date"));
        var dm = Texte(d, "dm");
        // The phone sends back the dm ticks it read. Empty dm means the row had no DATEMODIF,
        // which the 1900 default in the COALESCE matches.
        var marque = dm == "" ? new DateTime(1900, 1, 1) : new DateTime(long.Parse(dm, Inv));
        // The WHERE clause refuses pointed rows and checks DATEMODIF, so a row pointed or changed
        // elsewhere since it was read is not updated.
        using var cmd = Cmd("UPDATE OPERATION SET DATE_ = @DATE, MOIS = @MOIS, ANNEE = @ANNEE, MONTANT = @MONTANT, " +
                            "LIBELLE = @LIBELLE, DC = @DC, NOTE = @NOTE, IDSOUSFAMILLE = @SF, IDMODEPAIEMENT = @MODE, " +
                            "IDCOMPTE = @COMPTE WHERE IDOPERATION = @ID AND COALESCE(POINTEE, 0) = 0 " +
                            "AND COALESCE(DATEMODIF, TIMESTAMP '1900-01-01 00:00:00') = @DM",
                            ("@MONTANT", montant), ("@LIBELLE", Coupe(Texte(d, "libelle"), 50)),
                            ("@DC", (int)Long(d, "dc") == 2 ? 2 : 1), ("@NOTE", Texte(d, "note")),
                            ("@SF", Lien(Long(d, "idSousFamille"))), ("@MODE", Lien(Long(d, "idMode"))),
                            ("@COMPTE", idCompte), ("@ID", id), ("@DM", marque));
        AjouteDate(cmd, date);
        // Zero rows updated: Changee reads the row again to tell the user why.
        if (cmd.ExecuteNonQuery() == 0) throw new MessageException(Changee(id));
        return Ok();
    }

    private string Changee(long id)
    {
        // Tells a deleted row from a pointed one. Any other case is taken as modified elsewhere.
        using var cmd = Cmd("SELECT COALESCE(POINTEE, 0) FROM OPERATION WHERE IDOPERATION = @ID", ("@ID", id));
        var v = cmd.ExecuteScalar();
        if (v == null || v == DBNull.Value)
            return "Cette écriture a été supprimée sur un autre poste.";
        if (Convert.ToInt32(v) == 1)
            return "Cette écriture vient d'être pointée sur un autre poste : elle ne peut plus être modifiée.";
        return "Cette écriture a été modifiée sur un autre poste pendant que vous la consultiez.\n\n" +
               "Revenez au mois et rouvrez-la pour voir ses nouvelles valeurs.";
    }

    private JsonObject Pointe(long id, bool pointee)
    {
        Exige("M_POINTE");
        var etat = Etat(id) ?? throw new MessageException("Cette écriture a été supprimée sur un autre poste.");
        ExigeCompte(etat.compte);
        // Unpointing a simulation row is allowed; pointing one is refused.
        if (pointee && etat.simulation)
            throw new MessageException("Vous ne pouvez pas pointer une opération de simulation.");
        var blocage = Blocage(id, etat.date, etat.montant);
        if (blocage != "") throw new MessageException(blocage);
        using (var cmd = Cmd("UPDATE OPERATION SET POINTEE = @P WHERE IDOPERATION = @ID",
                             ("@P", pointee ? 1 : 0), ("@ID", id)))
        {
            // Zero rows updated means the row vanished after Etat read it.
            if (cmd.ExecuteNonQuery() == 0)
                throw new MessageException("Cette écriture a été supprimée sur un autre poste.");
        }
        // Reads DATEMODIF back and returns it as ticks, so the phone can replace the dm it holds
        // before a later modifie.
        using var c2 = Cmd("SELECT DATEMODIF FROM OPERATION WHERE IDOPERATION = @ID", ("@ID", id));
        var dm = c2.ExecuteScalar();
        return new JsonObject { ["ok"] = true, ["dm"] = dm == null || dm == DBNull.Value ? "" : Convert.ToDateTime(dm).Ticks.ToString(Inv) };
    }

    private JsonObject Supprime(long id)
    {
        Exige("S_OPERATION");
        var etat = Etat(id);
        // Deleting a row that is already gone counts as success.
        if (etat == null) return Ok();
        ExigeCompte(etat.Value.compte);
        var blocage = Blocage(id, etat.Value.date, etat.Value.montant);
        if (blocage != "") throw new MessageException(blocage);
        // The pointed test sits in the DELETE itself. Zero rows here is reported as pointed, since
        // the row existed a moment before.
        using var cmd = Cmd("DELETE FROM OPERATION WHERE IDOPERATION = @ID AND COALESCE(POINTEE, 0) = 0", ("@ID", id));
        if (cmd.ExecuteNonQuery() == 0)
            throw new MessageException("Vous ne pouvez pas supprimer une opération pointée.");
        return Ok();
    }

    private JsonObject Analyse(long idCompte, DateTime du, DateTime au, long[] simulations)
    {
        Exige("P_ANALYSE");
        ExigeCompte(idCompte);
        var lignes = new JsonArray();
        // Totals are grouped by side, family and sous-famille over the period, with the same
        // simulation filter as Mois.
        using (var cmd = Cmd("SELECT O.DC, F.IDFAMILLE, F.FAMILLE, S.IDSOUSFAMILLE, S.SOUSFAMILLE, MAX(S.COULTYPE), SUM(O.MONTANT) " +
                             "FROM OPERATION O LEFT JOIN SOUSFAMILLE S ON S.IDSOUSFAMILLE = O.IDSOUSFAMILLE " +
                             "LEFT JOIN FAMILLE F ON F.IDFAMILLE = S.IDFAMILLE WHERE O.IDCOMPTE = @C AND O.DATE_ BETWEEN @D1 AND @D2 AND " +
                             Filtre(simulations) + " GROUP BY O.DC, F.IDFAMILLE, F.FAMILLE, S.IDSOUSFAMILLE, S.SOUSFAMILLE",
                             ("@C", idCompte), ("@D1", du.Date), ("@D2", au.Date)))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                var total = M(r, 6);
                // Groups whose total is zero are left out.
                if (total == 0) continue;
                lignes.Add(new JsonObject
                {
                    ["dc"] = E(r, 0) == 2 ? 2 : 1,
                    ["idFamille"] = L(r, 1), ["famille"] = r.IsDBNull(2) ? "(sans famille)" : S(r, 2),
                    ["idSousFamille"] = L(r, 3), ["sousFamille"] = r.IsDBNull(4) ? "(sans sous-famille)" : S(r, 4),
                    ["couleur"] = Couleur(E(r, 5)), ["total"] = total.ToString(Inv),
                });
            }
        return new JsonObject { ["ok"] = true, ["lignes"] = lignes };
    }

    /// <summary>Les abonnements du compte visible.</summary>
    private JsonObject Abonnements(long idCompte)
    {
        ExigeCompte(idCompte);
        var liste = new List<Abo>();
        // The list blanks the description; UnAbonnement returns it in full.
        using (var cmd = Cmd(SelectAbonnement.Replace("A.DESCRIPTIF,", "'' AS DESCRIPTIF,") + "WHERE A.IDCOMPTE = @C",
                             ("@C", idCompte)))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) liste.Add(LitAbonnement(r));
        liste.Sort((a, b) => Alpha.Compare(a.Nom, b.Nom));

        var ja = new JsonArray();
        foreach (var a in liste) ja.Add(Json(a));
        return new JsonObject { ["ok"] = true, ["liste"] = ja };
    }

    private Abo LitUnAbonnement(long id, FbTransaction tr = null)
    {
        // The optional transaction lets CreeEcritures read inside the transaction that has just
        // written the abonnement.
        using var cmd = CmdT(SelectAbonnement + "WHERE A.IDABONNEMENT = @A", tr, ("@A", id));
        using var r = cmd.ExecuteReader();
        return r.Read() ? LitAbonnement(r) : null;
    }

    private JsonObject UnAbonnement(long id)
    {
        var a = LitUnAbonnement(id);
        // A missing abonnement is answered ok with absent, as deleted elsewhere.
        if (a == null) return new JsonObject { ["ok"] = true, ["absent"] = true };
        ExigeCompte(a.IdCompte);
        return new JsonObject { ["ok"] = true, ["abonnement"] = Json(a) };
    }

    /// <summary>
    /// Les dates d'un abonnement : tous les 1 à 7 jours (1 à 7), toutes les
    /// 2, 3 ou 4 semaines (8, 9 et 10), tous les 1 à 11 mois (11 à 21),
    /// tous les 1 à 3 ans (22 à 24).
    /// </summary>
    private static IEnumerable<DateTime> Dates(DateTime debut, DateTime fin, int frequence, bool dernierJourMois)
    {
        debut = debut.Date;
        fin = fin.Date;
        // Day periods: 1 to 7 as is, then 8, 9 and 10 give 14, 21 and 28 days.
        var jours = frequence is >= 1 and <= 7 ? frequence : frequence switch { 8 => 14, 9 => 21, 10 => 28, _ => 0 };
        // Example: 9 gives 21 days, 13 gives 3 months and 23 gives 24 months. A frequency outside
        // 1 to 24 gives no date at all.
        var mois = frequence is >= 11 and <= 21 ? frequence - 10
                   : frequence is >= 22 and <= 24 ? (frequence - 21) * 12 : 0;

        if (jours > 0)
        {
            // Dates step by the period and include fin when it falls on a step.
            for (var d = debut; d <= fin; d = d.AddDays(jours))
                yield return d;
            yield break;
        }
        if (mois == 0) yield break;

        for (var n = 0; ; n++)
        {
            // Each date is computed from debut plus n periods, not from the previous date, so
            // month-end clamping does not drift. Starting on the 31st monthly, a shorter month
            // gives its last day, and the next month returns to the 31st.
            var d = debut.AddMonths(n * mois);
            // From the second date on, dernierJourMois moves each date to the last day of its
            // month. The first date stays as given.
            if (n > 0 && dernierJourMois)
                d = new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
            if (d > fin) yield break;
            yield return d;
        }
    }

    /// <summary>
    /// Crée les écritures manquantes d'un abonnement ; false quand la limite
    /// de la version DEMO arrête la création.
    /// </summary>
    private bool CreeEcritures(long idAbonnement, FbTransaction tr, DateTime? apres = null)
    {
        var a = LitUnAbonnement(idAbonnement, tr);
        // A missing abonnement has nothing to create and counts as complete.
        if (a == null) return true;

        // Dates that already have an operation are skipped, so a second call only fills gaps.
        var dates = new HashSet<DateTime>();
        using (var cmd = CmdT("SELECT DATE_ FROM OPERATION WHERE IDABONNEMENT = @A AND DATE_ IS NOT NULL", tr, ("@A", idAbonnement)))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) dates.Add(r.GetDateTime(0).Date);

        // The operation count is only read in DEMO mode, inside the same transaction.
        var nb = 0L;
        if (!_active)
            using (var cmd = CmdT("SELECT COUNT(*) FROM OPERATION", tr))
                nb = Convert.ToInt64(cmd.ExecuteScalar());

        foreach (var d in Dates(a.DateDebut, a.DateFin, a.Frequence, a.DernierJourMois))
        {
            if (dates.Contains(d)) continue;
            // With apres given, dates on or before it are skipped; ModifieAbonnement passes the
            // old end date.
            if (apres != null && d <= apres.Value.Date) continue;
            // Example: with 98 operations and 5 missing dates, two rows are inserted (at counts 98
            // and 99). The third date finds 100 and the method returns false, keeping the rows
            // already inserted in the transaction.
            if (!_active && nb > DemoMaxOperations - 1) return false;

            using var cmd = CmdT(InsertOperation, tr,
                ("@MONTANT", a.Montant), ("@LIBELLE", Coupe(a.Nom, 50)), ("@DC", a.DC), ("@NOTE", ""),
                ("@SF", Lien(a.IdSousFamille)), ("@COMPTE", a.IdCompte), ("@SIM", a.Simulation ? 1 : 0),
                ("@IDSIM", a.Simulation ? Lien(a.IdSimulation) : DBNull.Value), ("@ABO", idAbonnement),
                ("@POINTEE", 0), ("@MODE", Lien(a.IdModePaiement)), ("@TRANS", 0), ("@ORIGINE", DBNull.Value), ("@CTRANS", DBNull.Value));
            AjouteDate(cmd, d);
            cmd.ExecuteScalar();
            // Recording the date and the count keeps later dates of the same loop consistent with
            // the rows just added.
            dates.Add(d);
            nb++;
        }
        return true;
    }

    private static void ControleAbonnement(string nom, DateTime debut, DateTime fin, long idSf, long idMode)
    {
        // Checks run in this order; the first one that fails gives the message.
        if (nom.Trim() == "") throw new MessageException("Vous devez donner un nom à votre abonnement.");
        if (debut > fin) throw new MessageException("La date de début ne peut être supérieure à la date de fin.");
        if (idSf == 0) throw new MessageException("Vous devez impérativement sélectionner une sous-famille.");
        if (idMode == 0) throw new MessageException("Vous devez impérativement sélectionner un mode de paiement par défaut.");
    }

    private JsonObject CreeAbonnement(JsonObject d)
    {
        Exige("A_ABONNEMENT");
        var idCompte = Long(d, "idCompte");
        var idSf = Long(d, "idSousFamille");
        var idMode = Long(d, "idMode");
        var freq = (int)Long(d, "frequence");
        // Only frequencies 1 to 24 are accepted, matching the ranges handled by Dates.
        if (freq < 1 || freq > 24) throw new MessageException("Fréquence non valable.");
        var debut = Jour(Texte(d, "debut"));
        var fin = Jour(Texte(d, "fin"));
        var nom = Texte(d, "nom");
        ControleAbonnement(nom, debut, fin, idSf, idMode);
        ExigeCompte(idCompte);
        var montant = Montant(d, "montant");

        // One transaction covers the abonnement row and its operations. Abonnements created here
        // are never simulations.
        using var tr = _cnx.BeginTransaction();
        long id;
        using (var cmd = CmdT("INSERT INTO ABONNEMENT (NOMABONNEMENT, DESCRIPTIF, SIMULATION, DATEDEBUT, DATEFIN, " +
                              "MONTANT, FREQUENCE, IDSOUSFAMILLE, DC, IDSIMULATION, IDMODEPAIEMENT, DERNIERJOURMOIS, IDCOMPTE) " +
                              "VALUES (@N, @DESC, 0, @D1, @D2, @M, @F, @SF, @DC, NULL, @MODE, @DJ, @C) RETURNING IDABONNEMENT", tr,
                              ("@N", Coupe(nom, 50)), ("@DESC", Texte(d, "descriptif")), ("@D1", debut), ("@D2", fin), ("@M", montant),
                              ("@F", freq), ("@SF", idSf), ("@DC", (int)Long(d, "dc") == 2 ? 2 : 1), ("@MODE", idMode),
                              ("@DJ", Bool(d, "dernierJourMois") ? 1 : 0), ("@C", idCompte)))
            id = Convert.ToInt64(cmd.ExecuteScalar());

        // complet is false when the DEMO limit stopped creation. What was created is still
        // committed.
        var complet = CreeEcritures(id, tr);
        tr.Commit();
        return new JsonObject { ["ok"] = true, ["id"] = id, ["complet"] = complet };
    }

    private JsonObject ModifieAbonnement(JsonObject d)
    {
        Exige("M_ABONNEMENT");
        var id = Long(d, "id");
        var idSf = Long(d, "idSousFamille");
        var idMode = Long(d, "idMode");
        // The current values are read before the update, so changePasse can compare old and new.
        var a = LitUnAbonnement(id) ?? throw new MessageException("Cet abonnement a été supprimé sur un autre poste.");
        ExigeCompte(a.IdCompte);
        var fin = Jour(Texte(d, "fin"));
        var effet = Jour(Texte(d, "effet"));
        var nom = Texte(d, "nom");
        // The start date cannot change, so it is checked with the stored value.
        ControleAbonnement(nom, a.DateDebut, fin, idSf, idMode);
        var montant = Montant(d, "montant");
        // Only the end date, amount, sous-famille or mode touch existing operations. A change of
        // name, description or dernierJourMois alone changes only the abonnement row.
        var changePasse = fin != a.DateFin || montant != a.Montant || idSf != a.IdSousFamille || idMode != a.IdModePaiement;

        using var tr = _cnx.BeginTransaction();
        using (var cmd = CmdT("UPDATE ABONNEMENT SET NOMABONNEMENT = @N, DESCRIPTIF = @DESC, DATEFIN = @D2, MONTANT = @M, " +
                              "DERNIERJOURMOIS = @DJ, IDSOUSFAMILLE = @SF, IDMODEPAIEMENT = @MODE WHERE IDABONNEMENT = @A", tr,
                              ("@N", Coupe(nom, 50)), ("@DESC", Texte(d, "descriptif")), ("@D2", fin), ("@M", montant),
                              ("@DJ", Bool(d, "dernierJourMois") ? 1 : 0), ("@SF", idSf), ("@MODE", idMode), ("@A", id)))
        {
            if (cmd.ExecuteNonQuery() == 0) throw new MessageException("Cet abonnement a été supprimé sur un autre poste.");
        }

        var complet = true;
        if (changePasse)
        {
            // Unpointed operations dated on or after effet take the new amount, sous-famille and
            // mode. Earlier rows and pointed rows keep their values.
            using (var cmd = CmdT("UPDATE OPERATION SET MONTANT = @M, IDSOUSFAMILLE = @S, IDMODEPAIEMENT = @P " +
                                  "WHERE IDABONNEMENT = @A AND DATE_ >= @D AND COALESCE(POINTEE, 0) = 0", tr,
                                  ("@M", montant), ("@S", idSf), ("@P", idMode), ("@A", id), ("@D", effet)))
                cmd.ExecuteNonQuery();

            // When the end moves earlier, unpointed operations after the new end are deleted,
            // except those with an attached document.
            if (fin < a.DateFin)
                using (var cmd = CmdT("DELETE FROM OPERATION WHERE IDABONNEMENT = @A AND DATE_ > @F AND COALESCE(POINTEE, 0) = 0 " +
                                      "AND NOT EXISTS (SELECT 1 FROM DOCUMENT D WHERE D.IDOPERATION = OPERATION.IDOPERATION)",
                                      tr, ("@A", id), ("@F", fin)))
                    cmd.ExecuteNonQuery();
            // When the end moves later, only dates after the old end are created.
            if (fin > a.DateFin)
                complet = CreeEcritures(id, tr, apres: a.DateFin);
        }

        tr.Commit();
        return new JsonObject { ["ok"] = true, ["complet"] = complet };
    }

    private JsonObject SupprimeAbonnement(long id)
    {
        Exige("S_ABONNEMENT");
        var a = LitUnAbonnement(id);
        if (a == null) return Ok();
        ExigeCompte(a.IdCompte);
        // This code deletes only the abonnement row; its operations are not touched here.
        using var cmd = Cmd("DELETE FROM ABONNEMENT WHERE IDABONNEMENT = @A", ("@A", id));
        cmd.ExecuteNonQuery();
        return Ok();
    }

    // ------------------------------------------------------------------
    //  Documents joints
    // ------------------------------------------------------------------

    /// <summary>
    /// Nom de fichier sans caractère interdit, 250 caractères au plus
    /// (la fin du nom est gardée).
    /// </summary>
    private static string NomPropre(string nom)
    {
        // Removes the platform's invalid file-name characters plus a fixed set of reserved ones,
        // so the result is the same whatever system runs the server.
        nom = string.Concat((nom ?? "").Split(Path.GetInvalidFileNameChars()
                            .Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray()))
              .Trim();
        // A name left empty after cleaning becomes "document".
        if (nom == "") nom = "document";
        // The end of the name is kept so the extension survives: a 300-character name loses its
        // first 50 characters.
        return nom.Length <= 250 ? nom : nom[^250..];
    }

    private long NombreDocuments(long idOperation)
    {
        using var cmd = Cmd("SELECT COUNT(*) FROM DOCUMENT WHERE IDOPERATION = @O", ("@O", idOperation));
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    private JsonObject Documents(long idOperation)
    {
        // A missing operation is answered ok with absente.
        var e = Etat(idOperation);
        if (e == null) return new JsonObject { ["ok"] = true, ["absente"] = true };
        ExigeCompte(e.Value.compte);

        var liste = new JsonArray();
        using (var cmd = Cmd("SELECT D.IDDOCUMENT, D.NOMFICHIER, D.TAILLE, D.AJOUTPAR, D.DATEAJOUT, D.DATEMODIF, " +
                             "A.NOMPRENOM, M.NOMPRENOM FROM DOCUMENT D LEFT JOIN PERSONNE A ON A.PECLEUNIK = D.AJOUTPAR " +
                             "LEFT JOIN PERSONNE M ON M.PECLEUNIK = D.MODIFPAR WHERE D.IDOPERATION = @O " +
                             "ORDER BY D.DATEAJOUT, D.IDDOCUMENT", ("@O", idOperation)))
        using (var r = cmd.ExecuteReader())
        {
            // Dates are shown as day/month/year hour:minute; null gives empty text.
            string Date(int i) => r.IsDBNull(i) ? "" : Convert.ToDateTime(r.GetValue(i)).ToString("dd/MM/yyyy HH:mm", Inv);
            while (r.Read())
                liste.Add(new JsonObject
                {
                    ["id"] = L(r, 0), ["nom"] = S(r, 1), ["taille"] = L(r, 2),
                    ["sien"] = L(r, 3) != 0 && L(r, 3) == _collaborateur,
                    ["ajout"] = Date(4), ["modif"] = Date(5), ["ajoutPar"] = S(r, 6), ["modifPar"] = S(r, 7),
                });
        }
        return new JsonObject
        {
            ["ok"] = true, ["pointee"] = e.Value.pointee, ["simulation"] = e.Value.simulation,
            ["liste"] = liste,
        };
    }

    /// <summary>
    /// Holds a pending upload between docenvoi and docfin, with the announced size and fingerprint
    /// and the bytes received so far.
    /// </summary>
    private sealed class EnvoiDocument
    {
        public long IdOperation, IdDocument, Taille;
        public string Nom = "", Empreinte = "";
        public MemoryStream Recu = new();
    }

    /// <summary>
    /// At most one pending upload per session. A new docenvoi replaces it, and the chunks already
    /// received are lost.
    /// </summary>
    private EnvoiDocument _envoi;

    private JsonObject DocumentEnvoi(JsonObject d)
    {
        var e = new EnvoiDocument
        {
            IdOperation = Long(d, "idOperation"), IdDocument = Long(d, "idDocument"),
            Taille = Long(d, "taille"), Nom = NomPropre(Texte(d, "nom")),
            Empreinte = Texte(d, "empreinte").ToUpperInvariant(),
        };

        // Adding a new document needs A_DOC.
        if (e.IdDocument == 0) Exige("A_DOC");
        else
        {
            //Le document existant : son auteur décide du droit demandé, et
            //l'écriture est celle du document.
            long ajoutPar;
            using (var cmd = Cmd("SELECT AJOUTPAR, IDOPERATION FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", e.IdDocument)))
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read())
                    throw new MessageException("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");
                ajoutPar = L(r, 0);
                e.IdOperation = L(r, 1);
            }
            // Replacing one's own document needs M_DOC; replacing someone else's, or one with no
            // author, needs M_DOCAUTRE.
            Exige(ajoutPar != 0 && ajoutPar == _collaborateur ? "M_DOC" : "M_DOCAUTRE");
        }

        var etat = Etat(e.IdOperation) ?? throw new MessageException(
            "Cette écriture a été supprimée sur un autre poste.");
        ExigeCompte(etat.compte);
        // Documents are refused on simulation rows, both for adding and for replacing.
        if (etat.simulation)
            throw new MessageException(
                "Les écritures de simulation ne reçoivent pas de documents : ce ne sont pas de vraies dépenses.");
        // A pointed row still accepts new documents but not replacements.
        if (e.IdDocument != 0 && etat.pointee)
            throw new MessageException(
                "Cette écriture est pointée : on peut encore y joindre un document, mais plus en retirer ni en remplacer.");

        // Files of a refused type are rejected before any byte is sent.
        if (DocumentsDistants.TypeInterdit(e.Nom))
            throw new MessageException($"« {e.Nom} » n'est pas joint.\n\nLes programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).");
        // The announced size must be from 0 to 5 MiB, that is 5,242,880 bytes.
        if (e.Taille < 0 || e.Taille > 5 * 1024 * 1024)
            throw new MessageException($"« {e.Nom} » est trop gros : 5 Mo au plus.");
        // The fingerprint must be 64 hex characters, the length of a SHA-256 digest written in
        // hex.
        if (e.Empreinte.Length != 64 || !e.Empreinte.All(Uri.IsHexDigit))
            throw new MessageException("Envoi non reconnu.");

        // The upload state is stored only after every check has passed.
        _envoi = e;
        return Ok();
    }

    private JsonObject DocumentMorceau(string base64)
    {
        // A chunk without a prior docenvoi is refused.
        if (_envoi == null) throw new MessageException("Envoi non commencé.");
        byte[] morceau;
        // Invalid base64 drops the pending upload, so the phone must start again with docenvoi.
        try { morceau = Convert.FromBase64String(base64); }
        catch (FormatException) { _envoi = null; throw new MessageException("Envoi abîmé : réessayez."); }
        // Bytes beyond the announced size abort the upload, so Recu never grows past Taille.
        if (_envoi.Recu.Length + morceau.Length > _envoi.Taille)
        {
            _envoi = null;
            throw new MessageException("Envoi abîmé : réessayez.");
        }
        _envoi.Recu.Write(morceau, 0, morceau.Length);
        return Ok();
    }

    private JsonObject DocumentFin()
    {
        // The pending state is cleared before any check, so every outcome of docfin, success or
        // failure, needs a new docenvoi for another upload.
        var e = _envoi ?? throw new MessageException("Envoi non commencé.");
        _envoi = null;

        var recu = e.Recu.ToArray();
        var empreinte = BitConverter.ToString(SHA256.Create().ComputeHash(recu)).Replace("-", "");
        // The hexadecimal text is upper case, which matches the announced fingerprint once it is
        // upper-cased in DocumentEnvoi.
        if (recu.Length != e.Taille || empreinte != e.Empreinte)
            throw new MessageException("Le document reçu est abîmé : réessayez.");

        // A document id of 0 means a new document; otherwise the existing one is replaced in
        // place.
        if (e.IdDocument == 0)
        {
            // The author is the logged-in collaborator. The content, size and fingerprint stored
            // are the ones just checked.
            using var cmd = Cmd("INSERT INTO DOCUMENT (IDOPERATION, NOMFICHIER, TAILLE, EMPREINTE, CONTENU, AJOUTPAR, DATEAJOUT) " +
                                "VALUES (@O, @N, @L, @E, @D, @P, @H) RETURNING IDDOCUMENT",
                                ("@O", e.IdOperation), ("@N", e.Nom), ("@L", (long)recu.Length), ("@E", empreinte),
                                ("@D", recu), ("@P", Lien(_collaborateur)), ("@H", DateTime.Now));
            var id = Convert.ToInt64(cmd.ExecuteScalar());
            // The size is logged in whole kilobytes, rounded down.
            Journal.Ecrit($"Appareil {Court(_idTel)} : justificatif joint à l'écriture {e.IdOperation} " +
                          $"({recu.Length / 1024} Ko).");
            return new JsonObject { ["ok"] = true, ["id"] = id };
        }

        // A replacement records the collaborator and time as modifier. The author and the date
        // added stay unchanged.
        using (var cmd = Cmd("UPDATE DOCUMENT SET NOMFICHIER = @N, TAILLE = @L, EMPREINTE = @E, CONTENU = @D, " +
                             "MODIFPAR = @P, DATEMODIF = @H WHERE IDDOCUMENT = @I",
                             ("@N", e.Nom), ("@L", (long)recu.Length), ("@E", empreinte),
                             ("@D", recu), ("@P", Lien(_collaborateur)), ("@H", DateTime.Now), ("@I", e.IdDocument)))
            if (cmd.ExecuteNonQuery() == 0)
                throw new MessageException("Ce document n'existe plus : il a dû être supprimé sur un autre poste.");

        return new JsonObject { ["ok"] = true, ["id"] = e.IdDocument };
    }

    /// <summary>Le document que le téléphone lit, morceau par morceau.</summary>
    private byte[] _docLu;
    /// <summary>
    /// Id of the document held in _docLu. doclit must name the same id.
    /// </summary>
    private long _docLuId;

    /// <summary>
    /// Prépare la lecture d'un document joint : nom, taille et empreinte.
    /// </summary>
    private JsonObject DocumentInfo(long id)
    {
        // A new "docinfo" drops what an earlier one held, even when it is refused.
        _docLu = null;
        string nom;
        long idOperation;
        byte[] contenu;
        using (var cmd = Cmd("SELECT NOMFICHIER, CONTENU, IDOPERATION FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id)))
        using (var r = cmd.ExecuteReader())
        {
            if (!r.Read()) return new JsonObject { ["ok"] = true, ["absent"] = true };
            nom = NomPropre(S(r, 0));
            // A null content reads as an empty array, giving size 0.
            contenu = r.IsDBNull(1) ? [] : (byte[])r.GetValue(1);
            idOperation = L(r, 2);
        }
        var etat = Etat(idOperation);
        if (etat != null) ExigeCompte(etat.Value.compte);

        // The type check runs again on reading, so a document stored under a refused type is never
        // sent.
        if (DocumentsDistants.TypeInterdit(nom))
        {
            throw new MessageException("Les programmes, scripts et raccourcis ne sont pas acceptés comme documents (sécurité).");
        }
        // Held only once the account and type checks pass, so a refused "docinfo" leaves nothing
        // for "doclit" to send. The whole content stays in memory until the last chunk is read.
        _docLu = contenu;
        _docLuId = id;
        // The fingerprint covers the whole content, so the phone can check the pieces it
        // reassembles.
        return new JsonObject
        {
            ["ok"] = true, ["nom"] = nom, ["taille"] = _docLu.Length,
            ["empreinte"] = BitConverter.ToString(SHA256.Create().ComputeHash(_docLu)).Replace("-", ""),
        };
    }

    private JsonObject DocumentLit(long id, long debut, long longueur)
    {
        // Reading needs a prior docinfo for the same id that has not yet been read to the end.
        if (_docLu == null || _docLuId != id)
            throw new MessageException("Lecture non commencée.");
        // debut may equal the length, which yields an empty chunk and ends the read.
        if (debut < 0 || debut > _docLu.Length)
            throw new MessageException("Lecture non reconnue.");
        // The chunk length is the requested length clamped to 1 through 1 MiB, then to what
        // remains. Example: a 2,621,440-byte document read with 1 MiB requests gives chunks at 0,
        // 1,048,576 and 2,097,152, the last one 524,288 bytes long.
        var taille = (int)Math.Min(Math.Max(1L, Math.Min(longueur, 1024L * 1024L)), _docLu.Length - debut);
        var texte = Convert.ToBase64String(_docLu, (int)debut, taille);
        // Reaching the end frees the held content, so reading the same id again needs a new
        // docinfo.
        if (debut + taille >= _docLu.Length) { _docLu = null; _docLuId = 0; }
        return new JsonObject { ["ok"] = true, ["contenu"] = texte };
    }

    private JsonObject DocumentSupprime(long id)
    {
        // S_DOC is required before the document is looked up.
        Exige("S_DOC");
        using (var cmd = Cmd("SELECT AJOUTPAR, IDOPERATION FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id)))
        using (var r = cmd.ExecuteReader())
        {
            // A document already gone counts as deleted.
            if (!r.Read()) return Ok();
            var ajoutPar = L(r, 0);
            var idOperation = L(r, 1);
            //Sur le téléphone, on n'efface que ce que l'on a joint soi-même.
            if (ajoutPar == 0 || ajoutPar != _collaborateur)
                throw new MessageException("Sur le téléphone, vous ne pouvez supprimer que les documents que vous avez joints.\n\nLes autres se suppriment sur le PC.");
            // When the operation still exists, its account must be visible and it must not be
            // pointed.
            var etat = Etat(idOperation);
            if (etat != null)
            {
                ExigeCompte(etat.Value.compte);
                if (etat.Value.pointee)
                    throw new MessageException(
                        "Cette écriture est pointée : on peut encore y joindre un document, mais plus en retirer ni en remplacer.");
            }
        }
        // All checks are made on the row read above; the delete itself does not test them again.
        using var del = Cmd("DELETE FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
        del.ExecuteNonQuery();
        return Ok();
    }

    /// <summary>Interprète un message déchiffré du téléphone.</summary>
    private JsonObject Traite(JsonObject d)
    {
        // A missing op gives empty text, which matches nothing and ends in "Demande inconnue" once
        // logged in.
        var op = d["op"]?.GetValue<string>() ?? "";

        // Only these four requests are accepted before a collaborator is logged in.
        if (op == "collaborateurs") return Collaborateurs();
        if (op == "login") return Login(Long(d, "id"), Texte(d, "empreinte"), false);
        if (op == "creemdp") return Login(Long(d, "id"), Texte(d, "empreinte"), true);
        // Logging out clears the collaborator and the rights; the database connection and licence
        // stay with the session.
        if (op == "deconnecte") { _collaborateur = 0; _droits = null; return Ok(); }
        // Every later request needs a logged-in collaborator.
        if (_collaborateur == 0) throw new MessageException("Identifiez-vous d'abord.");

        if (op == "postes") return ListePostes();
        // A null from TraiteLogiciel means the op is unknown.
        return TraiteLogiciel(op, d) ?? throw new MessageException("Demande inconnue.");
    }

    /// <summary>Les actions du logiciel ; null pour une demande inconnue.</summary>
    private JsonObject TraiteLogiciel(string op, JsonObject d) => op switch
    {
        "listes" => Listes(),
        "version" => new JsonObject { ["ok"] = true, ["version"] = Version() },
        "mois" => Mois(Long(d, "idCompte"), Jour(Texte(d, "du")), Jour(Texte(d, "au")), Simulations(d)),
        "plusutilisees" => PlusUtilisees(Long(d, "idCompte"), (int)Long(d, "dc")),
        "demo" => new JsonObject { ["ok"] = true, ["atteinte"] = DemoAtteinte() },
        "ecriture" => UneEcriture(Long(d, "id")),
        "ajoute" => Ajoute(d),
        "modifie" => Modifie(d),
        "pointe" => Pointe(Long(d, "id"), Bool(d, "pointee")),
        "supprime" => Supprime(Long(d, "id")),
        "analyse" => Analyse(Long(d, "idCompte"), Jour(Texte(d, "du")), Jour(Texte(d, "au")), Simulations(d)),
        "abonnements" => Abonnements(Long(d, "idCompte")),
        "abonnement" => UnAbonnement(Long(d, "id")),
        "creeabonnement" => CreeAbonnement(d),
        "modifieabonnement" => ModifieAbonnement(d),
        "supprimeabonnement" => SupprimeAbonnement(Long(d, "id")),
        "docs" => Documents(Long(d, "idOperation")),
        "nbdocs" => new JsonObject { ["ok"] = true, ["nombre"] = NombreDocuments(Long(d, "idOperation")) },
        "docenvoi" => DocumentEnvoi(d),
        "docmorceau" => DocumentMorceau(Texte(d, "contenu")),
        "docfin" => DocumentFin(),
        "docinfo" => DocumentInfo(Long(d, "id")),
        "doclit" => DocumentLit(Long(d, "id"), Long(d, "debut"), Long(d, "longueur")),
        "docsupprime" => DocumentSupprime(Long(d, "id")),
        _ => null,
    };

    private JsonObject Collaborateurs()
    {
        var liste = new List<(long id, string nom, bool mdp)>();
        // mdp tells the phone whether this person already has a stored login value, and so whether
        // to ask for creemdp or login.
        using (var cmd = new FbCommand("SELECT PECLEUNIK, NOMPRENOM, LOGIN FROM PERSONNE ORDER BY NOMPRENOM", _cnx))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                liste.Add((Convert.ToInt64(r.GetValue(0)),
                           r.IsDBNull(1) ? "" : r.GetString(1).Trim(),
                           !r.IsDBNull(2) && r.GetString(2).Trim() != ""));

        // Sorted again with the French comparer, since the SQL order does not ignore case and
        // accents in the same way.
        liste.Sort((a, b) => Alpha.Compare(a.nom, b.nom));

        var j = new JsonArray();
        foreach (var (id, nom, mdp) in liste)
            j.Add(new JsonObject { ["id"] = id, ["nom"] = nom, ["mdp"] = mdp });

        return new JsonObject { ["ok"] = true, ["liste"] = j };
    }

    private JsonObject Login(long id, string empreinte, bool creer)
    {
        // Both the id and the fingerprint are required, whether logging in or creating.
        if (id == 0 || empreinte == "")
            throw new MessageException("Collaborateur ou mot de passe manquant.");

        string nom, mdp;
        using (var cmd = new FbCommand("SELECT NOMPRENOM, LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", _cnx))
        {
            cmd.Parameters.AddWithValue("@P", id);
            using var r = cmd.ExecuteReader();
            // A person removed on the PC cannot log in.
            if (!r.Read()) throw new MessageException("Ce collaborateur n'existe plus.");
            nom = r.IsDBNull(0) ? "" : r.GetString(0).Trim();
            mdp = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
        }

        if (creer)
        {
            // Creating is refused when a value is already stored.
            if (mdp != "") throw new MessageException("Ce collaborateur a déjà un mot de passe.");
            // The UPDATE only matches an empty LOGIN. If two phones create at the same moment, one
            // gets a row and the other is told a password exists.
            using var cmd = new FbCommand("UPDATE PERSONNE SET LOGIN = @L WHERE PECLEUNIK = @P AND (LOGIN IS NULL OR LOGIN = '')", _cnx);
            cmd.Parameters.AddWithValue("@L", empreinte);
            cmd.Parameters.AddWithValue("@P", id);
            if (cmd.ExecuteNonQuery() != 1) throw new MessageException("Ce collaborateur a déjà un mot de passe.");
        }
        else if (mdp == "" || !ProtocoleTelephone.Egal(mdp, empreinte))
        {
            // A failed login also logs out any collaborator who was logged in on this session.
            _collaborateur = 0;
            return new JsonObject { ["ok"] = false, ["mauvais"] = true, ["message"] = "Mot de passe incorrect." };
        }

        // On success, the collaborator, their rights and the post record are all set before the
        // answer.
        _collaborateur = id;
        _nomCollaborateur = nom;
        _droits = Droits(id);
        // The post record comes after the rights; its failures are ignored inside
        // NoteCollaborateur.
        NoteCollaborateur(id);
        Journal.Ecrit($"Appareil {Court(_idTel)} : collaborateur {nom}.");

        // Cloned because a JsonNode can belong to only one parent, and _droits stays in the
        // session. A null rights value stays null, meaning every right.
        return new JsonObject { ["ok"] = true, ["nom"] = nom, ["droits"] = _droits?.DeepClone() };
    }

    /// <summary>
    /// Errors whose text is shown to the user as written. The request loop turns them into ok false
    /// without logging them.
    /// </summary>
    private sealed class MessageException : Exception
    {
        public MessageException(string message) : base(message)
        {
        }
    }
}
