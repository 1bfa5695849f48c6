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
        new FbStreamingBackup { ConnectionString = chaineConnexion, OutputStream = flux }.Execute();
    }

    /// <summary>
    /// Recrée la base de la chaîne de connexion à partir de la sauvegarde lue dans le flux ;
    /// options : valeur de FbRestoreFlags (Create, Replace...).
    /// </summary>
    public static void Restaure(string chaineConnexion, Stream flux, int options)
    {
        new FbStreamingRestore { ConnectionString = chaineConnexion, InputStream = flux, Options = (FbRestoreFlags)options }.Execute();
    }
}
