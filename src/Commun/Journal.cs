namespace ZalriTix.Commun;

/// <summary>Journal texte (passerelle de l'application web) : une ligne datée par événement.</summary>
public static class Journal
{
    private static readonly object Verrou = new();

    /// <summary>Où vont les lignes (un fichier, par exemple) ; la console par défaut.</summary>
    public static Action<string> Sortie { get; set; } = Console.WriteLine;

    /// <summary>Ajoute une ligne au journal.</summary>
    public static void Ecrit(string ligne)
    {
        // Sessions write from several threads; a journal that cannot be written must not stop them.
        lock (Verrou)
        {
            try { Sortie(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + ligne); }
            catch (Exception) { }
        }
    }
}
