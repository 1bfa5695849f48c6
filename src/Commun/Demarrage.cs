using System.Security.Cryptography;
using System.Text;

namespace ZalriTix.Commun;

/// <summary>Étapes du démarrage propres au logiciel, et l'empreinte des mots de passe.</summary>
public static class Demarrage
{
    /// <summary>
    /// Options d'affichage de ce poste lues avant la connexion : le clavier virtuel des saisies
    /// de code n'est pas proposé quand connexion.ini porte [AFFICHAGE] CLAVIERVIRTUEL=0.
    /// </summary>
    public static void LitReglages()
    {
        Globales.bNePasUtiliseClavierVirtuel =
            Outils.IniLit("AFFICHAGE", "CLAVIERVIRTUEL", "1", Path.Combine(AppContext.BaseDirectory, "connexion.ini")).Trim() == "0";
    }

    /// <summary>
    /// Actions d'après connexion : les comptes visibles repartent du collaborateur connecté.
    /// Faux (abandon) s'il n'existe plus, supprimé entre-temps depuis un autre poste.
    /// </summary>
    public static bool ApresLogin()
    {
        ComptesVisibles.Oublie();
        if (Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Globales.gnUtilisateur) != null) return true;
        Outils.Erreur("Ce collaborateur n'existe plus dans le dossier.");
        return false;
    }

    /// <summary>
    /// Empreinte d'un mot de passe, gardée dans PERSONNE.LOGIN à la place du mot de passe :
    /// SHA-256 du texte en UTF-8, en hexadécimal majuscule (64 caractères), la forme des autres
    /// empreintes du logiciel ; l'application des téléphones envoie la même.
    /// </summary>
    public static string EmpreinteMotDePasse(string motDePasse)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(motDePasse ?? ""))).Replace("-", "");
    }
}
