using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ZalriTix.Commun;

/// <summary>
/// Le service de licence de ce PC, vu de la passerelle de l'application web qui tourne dans
/// le même processus : appareils appairés, et lignes TELRALOR-… envoyées sur le port 3095.
/// </summary>
public static class ServeurLocal
{
    /// <summary>Clé de l'appareil (null s'il est inconnu) et accès à distance de son dossier.</summary>
    public static (byte[] cle, bool distance) CleAppareil(string idTel) =>
        ServiceLicence.Cherche(idTel) is { } a ? (a.Item1.Cle, a.Item2) : (null, false);

    /// <summary>
    /// Hors du bureau, l'accès à distance fait partie du contrat de maintenance : il n'est
    /// valable qu'avec une licence enregistrée.
    /// </summary>
    public static bool CleAccesValable() => ServiceLicence.LigneLicence().StartsWith("SOFTYGESTTRESORERIE");

    /// <summary>Une ligne au service de licence, la ligne reçue ; "" sans réponse.</summary>
    public static string Demande(string ligne) => DemandeLignes(ligne, null)?.FirstOrDefault() ?? "";

    /// <summary>
    /// Les lignes de la réponse jusqu'à la ligne fin (exclue), ou la première seule quand fin
    /// est null ; null sans réponse.
    /// </summary>
    public static IEnumerable<string> DemandeLignes(string ligne, string fin)
    {
        try
        {
            using var c = new TcpClient();
            if (!c.ConnectAsync("127.0.0.1", ServiceLicence.Port).Wait(5000)) return null;
            c.ReceiveTimeout = 15000;
            using var f = c.GetStream();
            TunnelTelephone.EcritLigne(f, ligne);
            var lignes = new List<string>();
            while (true)
            {
                string l = TunnelTelephone.LitLigne(f).Trim();
                if (fin == null) return new[] { l };
                if (l == fin) return lignes;
                if (l == "") return null;
                lignes.Add(l);
            }
        }
        catch (Exception) { return null; }
    }

    /// <summary>Oublie l'appareil ; faux s'il n'était pas connu.</summary>
    public static bool RetireAppareil(string idTel) => ServiceLicence.Retire(idTel);
}
