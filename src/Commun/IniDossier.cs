using System.IO;
using System.IO.Compression;

namespace ZalriTix.Commun;

/// <summary>
/// Prend en charge les fichiers de paramétrage (.ini) du mode mono-utilisateur dans les archives
/// (transmission entre postes, sauvegarde) : ceux du répertoire du dossier sont embarqués à la racine
/// de l'archive, puis remis dans le répertoire indiqué à la restauration.
/// </summary>
public static class IniDossier
{
    /// <summary>
    /// Only root-level names count, so an entry holding a path part is never written outside the
    /// target folder.
    /// </summary>
    private static bool EstIni(string nom) =>
        nom.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) && !nom.Contains('/') && !nom.Contains('\\');

    /// <summary>Ajoute les fichiers de paramétrage à la racine de l'archive (mode mono-utilisateur).</summary>
    public static void Ajoute(ZipArchive archive)
    {
        // Only the single-user mode "MN" carries its settings files into the archive.
        if (Globales.ModeFonctionnement != "MN" || !Directory.Exists(Globales.RepDossier))
            return;
        // Every settings file, whatever the case of its name (DOSSIER.INI, PERIODE.INI...), as on Windows.
        foreach (string f in Directory.GetFiles(Globales.RepDossier).Where(f => EstIni(Path.GetFileName(f))))
            archive.CreateEntryFromFile(f, Path.GetFileName(f), CompressionLevel.Fastest);
    }

    /// <summary>Remet les fichiers de paramétrage embarqués dans le répertoire indiqué (hors « sauf »).</summary>
    public static void Restaure(ZipArchive archive, string rep, params string[] sauf)
    {
        if (string.IsNullOrEmpty(rep) || !Directory.Exists(rep))
            return;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            if (!EstIni(entry.FullName) || sauf.Any(s => string.Equals(s, entry.FullName, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Existing files are overwritten, and an entry that fails to extract is skipped so the
            // others are still restored.
            try { entry.ExtractToFile(Path.Combine(rep, entry.FullName), true); } catch { }
        }
    }
}
