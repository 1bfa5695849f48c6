namespace ZalriTix.Commun;

/// <summary>Champs à remplir obligatoirement.</summary>
public static class Obligatoire
{
    /// <summary>
    /// Vrai (refusé) si le champ est vide ou ne contient que des espaces : le message est montré et le champ reprend
    /// la main.
    /// </summary>
    public static bool Refuse(ChampSaisie champ, string message)
    {
        if (champ.Valeur.Trim() != "")
            return false;
        Outils.Info(message);
        champ.Saisie.Focus();
        return true;
    }
}
