using System.IO;

namespace ZalriTix.Commun;

/// <summary>Les codes d'appairage des téléphones et des PC, créés depuis un poste du dossier.</summary>
public static class Telephones
{
    /// <summary>Lettres et chiffres qui ne se confondent pas à la lecture (ni O/0, ni I/1).</summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Un nouveau code (valable 5 minutes, une seule fois), inscrit auprès du service de licence
    /// du PC serveur avec le dossier courant : son heure de fin et le code affichable.
    /// </summary>
    public static (DateTime Expire, string Code) CreeCode()
    {
        // A device reaches the folder's base through the Firebird server, which a monoposte
        // folder's base, held by the embedded engine, is not on.
        if (Globales.ModeFonctionnement != "CS")
            throw new InvalidOperationException("Les téléphones et les PC à distance travaillent sur un dossier client/serveur."
                + Environment.NewLine + "Ce dossier est monoposte : sa base n'est pas sur le serveur Firebird.");
        string code = new string(ProtocoleTelephone.Octets(8).Select(b => Alphabet[b % Alphabet.Length]).ToArray());
        code = code.Substring(0, 4) + "-" + code.Substring(4);
        // Whether remote access is ticked for the folder travels with the code: the service
        // keeps the latest value for the folder.
        bool distant = Outils.IniLit("ACCESDISTANT", "ACTIF", "0",
            Path.Combine(Dossiers.Rep(Globales.gsNomBase), "ACCESDISTANT.ini")) == "1";
        var (hote, port) = AccesDistant.Cible(Parametres.Serveur, ServiceLicence.Port);
        if (AccesDistant.Demande(hote, port, "TELRALOR-TEL-CODE " + code + " " + ProtocoleTelephone.NomVersReseau(Globales.gsNomBase)
                                 + " " + ProtocoleTelephone.NomVersReseau(Globales.gsCheminBaseServeur) + " " + (distant ? "1" : "0")) != "OK")
            throw new IOException("Le service de licence du PC serveur a refusé le code.");
        return (DateTime.Now.AddMinutes(5), code);
    }
}
