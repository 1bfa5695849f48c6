using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;

namespace ZalriTix.Commun;

/// <summary>
/// Sauvegarde et restauration d'une base Firebird par le gestionnaire de services
/// (format gbak), lues et écrites directement dans un flux : une entrée d'archive zip.
/// </summary>
public static class ServiceFirebird
{
    /// <summary>Écrit la sauvegarde (.fbk) de la base de la chaîne de connexion dans le flux.</summary>
    public static void Sauvegarde(string chaineConnexion, Stream flux)
    {
        new FbStreamingBackup { ConnectionString = Service(chaineConnexion), OutputStream = flux }.Execute();
    }

    /// <summary>
    /// Recrée la base de la chaîne de connexion à partir de la sauvegarde lue dans le flux ;
    /// options : valeur de FbRestoreFlags (Create, Replace...).
    /// </summary>
    public static void Restaure(string chaineConnexion, Stream flux, int options)
    {
        new FbStreamingRestore { ConnectionString = Service(chaineConnexion), InputStream = flux, Options = (FbRestoreFlags)options }.Execute();
    }

    /// <summary>
    /// Le client des services refuse une chaîne de connexion sans mot de passe, même pour le moteur
    /// embarqué, qui l'ignore : la chaîne du moteur embarqué en reçoit un factice.
    /// </summary>
    private static string Service(string chaineConnexion)
    {
        var b = new FbConnectionStringBuilder(chaineConnexion);
        if (string.IsNullOrEmpty(b.Password)) b.Password = "-";
        return b.ToString();
    }
}
