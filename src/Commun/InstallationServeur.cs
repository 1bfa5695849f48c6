using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;

namespace ZalriTix.Commun;

/// <summary>
/// Préparation de ce PC comme serveur des dossiers client/serveur : le mot de passe SYSDBA du
/// serveur Firebird (port 3090) et le service de licence.
/// </summary>
public static class InstallationServeur
{
    /// <summary>Mot de passe SYSDBA que pose l'installation de Firebird.</summary>
    private const string MotDePasseInstallation = "masterkey";

    /// <summary>Mot de passe SYSDBA, puis service de licence.</summary>
    public static void Installe()
    {
        if (InitialiseSysdba() != 0)
        {
            Outils.Erreur("Le mot de passe du serveur Firebird (port 3090) n'a pas pu être posé."
                          + Environment.NewLine + "Vérifiez que le serveur Firebird est installé et démarré.");
            return;
        }
        ServiceLicence.Installe();
        Outils.Info("Ce PC est prêt à servir les dossiers client/serveur.");
    }

    /// <summary>
    /// Donne à SYSDBA le mot de passe préparé pour ce serveur. 0 s'il l'a (déjà, ou maintenant),
    /// 1 si le serveur refuse ou ne répond pas.
    /// </summary>
    public static int InitialiseSysdba()
    {
        MotDePasseServeur.Prepare();
        string prepare = MotDePasseServeur.Lit();
        foreach (string actuel in new[] { prepare, MotDePasseInstallation })
        {
            try
            {
                var securite = new FbSecurity(new FbConnectionStringBuilder
                {
                    DataSource = "127.0.0.1", Port = 3090, UserID = "SYSDBA", Password = actuel,
                }.ToString());
                // Reading SYSDBA proves the password; it is changed only when it is not the prepared one.
                securite.DisplayUser("SYSDBA");
                if (actuel != prepare)
                    securite.ModifyUser(new FbUserData { UserName = "SYSDBA", UserPassword = prepare });
                return 0;
            }
            catch (FbException) { }
        }
        return 1;
    }
}
