using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalriTix.Commun;

/// <summary>
/// Le mot de passe SYSDBA du serveur Firebird de ce PC, celui que les postes donnent dans
/// connexion.ini (ou, à défaut, tiré au hasard une fois), gardé protégé par la machine (DPAPI sous
/// Windows), et la protection des petits fichiers secrets.
/// </summary>
public static class MotDePasseServeur
{
    /// <summary>Dossier commun au service de licence et au programme.</summary>
    internal static string Dossier => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SELVIVIAPWA");

    private static string Fichier => Path.Combine(Dossier, "serveur.dat");

    /// <summary>
    /// Protège (vrai) ou rend lisibles (faux) des octets pour cette machine. Sous Windows c'est
    /// DPAPI (portée machine : le service et le programme lisent les mêmes fichiers). Ailleurs,
    /// remplaçant simple : chiffrement par une clé tirée au hasard, gardée dans le dossier commun.
    /// </summary>
    public static byte[] Dpapi(byte[] donnees, bool proteger)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            return proteger
                ? ProtectedData.Protect(donnees, null, DataProtectionScope.LocalMachine)
                : ProtectedData.Unprotect(donnees, null, DataProtectionScope.LocalMachine);
        string fichierCle = Path.Combine(Dossier, "cle_machine.dat");
        if (!File.Exists(fichierCle))
        {
            Directory.CreateDirectory(Dossier);
            File.WriteAllBytes(fichierCle, ProtocoleTelephone.Octets(32));
        }
        byte[] cle = File.ReadAllBytes(fichierCle);
        return proteger
            ? Encoding.UTF8.GetBytes(ProtocoleTelephone.Chiffre(cle, Convert.ToBase64String(donnees)))
            : Convert.FromBase64String(ProtocoleTelephone.Dechiffre(cle, Encoding.UTF8.GetString(donnees)));
    }

    /// <summary>
    /// Prépare le mot de passe du serveur : celui de connexion.ini ([FIREBIRD] MOTDEPASSE), que les postes
    /// emploient aussi ; s'il n'y en a pas, un mot de passe tiré au hasard, une fois.
    /// </summary>
    public static void Prepare()
    {
        Parametres.Charger();
        string mdp = Parametres.MotDePasse;
        if (mdp == "" || mdp == "METTRE_MOT_DE_PASSE_ICI")
        {
            if (File.Exists(Fichier)) return;
            // 18 random bytes give 24 base-64 characters; '+' and '/' are swapped so the password
            // also goes through command lines and connection strings untouched.
            mdp = Convert.ToBase64String(ProtocoleTelephone.Octets(18)).Replace('+', 'x').Replace('/', 'y');
        }
        Directory.CreateDirectory(Dossier);
        File.WriteAllBytes(Fichier, Dpapi(Encoding.UTF8.GetBytes(mdp), true));
    }

    /// <summary>Le mot de passe préparé ; "" s'il n'y en a pas.</summary>
    internal static string Lit() =>
        File.Exists(Fichier) ? Encoding.UTF8.GetString(Dpapi(File.ReadAllBytes(Fichier), false)) : "";
}
