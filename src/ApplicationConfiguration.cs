namespace ZalriTix;

/// <summary>
/// Configuration globale de l'application Windows Forms.
/// Appelée depuis Program.Main.
/// </summary>
static class ApplicationConfiguration
{
    /// <summary>Initialise les paramètres WinForms de l'application.</summary>
    public static void Initialize()
    {
        // Styles visuels système (boutons, cases à cocher, etc.)
        Application.EnableVisualStyles();

        // Rendu texte GDI (TextRenderer) par défaut
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
