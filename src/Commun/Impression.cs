using System.ComponentModel;
using System.Diagnostics;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace ZalriTix.Commun;

/// <summary>
/// Aperçu des états : le document est écrit en PDF dans le dossier temporaire puis ouvert avec la
/// visionneuse du système.
/// </summary>
public static class Impression
{
    /// <summary>
    /// Écrit l'état en PDF et l'ouvre. Si aucune visionneuse ne l'ouvre, le chemin du fichier est
    /// donné à l'utilisateur.
    /// </summary>
    public static void Apercu(IWin32Window proprietaire, IDocument document, string titre)
    {
        // The time in the name keeps a new preview from clashing with one still open in a viewer.
        string chemin = Path.Combine(Path.GetTempPath(), string.Concat(titre.Split(Path.GetInvalidFileNameChars())) + " " + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf");
        document.GeneratePdf(chemin);
        void SansVisionneuse() => MessageBox.Show(proprietaire, "Aucune visionneuse PDF n'a pu ouvrir l'état. Il est enregistré ici :" + Environment.NewLine + chemin, titre, MessageBoxButtons.OK, MessageBoxIcon.Information);
        try
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true });
                return;
            }
            // xdg-open ends with a non-zero code when nothing opens a PDF. It may also last as long as
            // the viewer, so its end is not waited for: the message comes back to the window's thread.
            var fenetre = SynchronizationContext.Current;
            var xdg = new Process { StartInfo = new ProcessStartInfo("xdg-open", "\"" + chemin + "\"") { UseShellExecute = false }, EnableRaisingEvents = true };
            xdg.Exited += (s, e) =>
            {
                if (xdg.ExitCode != 0) fenetre?.Post(_ => SansVisionneuse(), null);
                xdg.Dispose();
            };
            xdg.Start();
        }
        catch (Win32Exception)
        {
            SansVisionneuse();
        }
    }
}
