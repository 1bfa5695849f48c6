namespace ZalriTix.Commun;

/// <summary>Erreurs imprévues : le détail va dans un fichier, le message à l'écran.</summary>
public static class JournalErreurs
{
    private static string Fichier => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BELVIDEX", "PRIDATOR", "erreurs.txt");

    /// <summary>Écrit l'erreur et son détail dans le journal, puis affiche le message.</summary>
    public static void Affiche(Exception ex, string titre = "Une erreur est survenue")
    {
        // The message is shown even when the journal cannot be written.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Fichier)!);
            File.AppendAllText(Fichier, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + titre
                + Environment.NewLine + ex + Environment.NewLine + Environment.NewLine);
        }
        catch (Exception) { }
        Outils.Erreur(titre + Environment.NewLine + Environment.NewLine + ex.Message
            + Environment.NewLine + Environment.NewLine + "Le détail est écrit dans " + Fichier + ".");
    }
}
