namespace ZalriTix.Commun;

/// <summary>
/// Ce qui change d'une édition du logiciel à l'autre : son nom dans les messages, le clavier à l'écran.
/// </summary>
public static class Edition
{
    private const string Nom = "SelviVia Trésorerie";

    /// <summary>
    /// Faux : cette édition se sert au clavier et à la souris, sans clavier tactile à l'écran.
    /// </summary>
    public static bool ClavierVirtuel => false;

    /// <summary>Le message à montrer, le repère [L] remplacé par le nom du logiciel.</summary>
    public static string Texte(string message) => message.Replace("[L]", Nom);
}
