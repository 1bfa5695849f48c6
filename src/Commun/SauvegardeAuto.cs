using System.IO.Compression;
using ZalriTix.Fenetres;

namespace ZalriTix.Commun;

/// <summary>
/// Sauvegarde automatique d'un dossier client/serveur d'une version enregistrée : une archive
/// par jour, faite à la fermeture dans le répertoire réglé (SAUVEGARDE.INI du dossier, section
/// SAUVEGARDEAUTO) ; ce réglage est demandé à l'ouverture tant qu'il manque.
/// </summary>
public static class SauvegardeAuto
{
    private static string FichierIni => Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI");
    private static string Aujourdhui => DateTime.Today.ToString("yyyyMMdd");

    /// <summary>Vrai quand la sauvegarde automatique s'applique : client/serveur, version enregistrée, poste du bureau.</summary>
    public static bool Concerne => Globales.ModeFonctionnement == "CS" && Globales.gbActivé && !AccesDistant.Actif;

    /// <summary>Le répertoire des sauvegardes automatiques, "" s'il n'est pas réglé.</summary>
    public static string Dossier() => Outils.IniLit("SAUVEGARDEAUTO", "REPERTOIRE", "", FichierIni).Trim();

    /// <summary>Règle le répertoire des sauvegardes automatiques.</summary>
    internal static bool Regle(string repertoire) => Outils.IniEcrit("SAUVEGARDEAUTO", "REPERTOIRE", repertoire, FichierIni);

    /// <summary>
    /// À l'ouverture : quand la sauvegarde automatique s'applique, son répertoire doit être réglé
    /// et accessible ; sinon il est demandé, et faux (le logiciel se ferme) si l'utilisateur renonce.
    /// </summary>
    public static bool ControleOuverture()
    {
        if (!Concerne || (Dossier() != "" && Directory.Exists(Dossier()))) return true;
        using var f = new FEN_SauvegardeAuto(true);
        return f.ShowDialog() == DialogResult.OK;
    }

    /// <summary>Vrai si le répertoire est celui des sauvegardes automatiques.</summary>
    public static bool EstDossierRegle(string repertoire) =>
        Dossier() != "" && string.Equals(Path.GetFullPath(repertoire).TrimEnd(Path.DirectorySeparatorChar),
                                         Path.GetFullPath(Dossier()).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    /// <summary>Note qu'une sauvegarde du jour est dans le répertoire réglé : celle de la fermeture n'est plus à faire.</summary>
    public static void NoteSauvegarde() => Outils.IniEcrit("SAUVEGARDEAUTO", "DATE", Aujourdhui, FichierIni);

    /// <summary>À la fermeture : la sauvegarde du jour dans le répertoire réglé, si elle n'est pas encore faite.</summary>
    public static void Fermeture(Form f)
    {
        if (Outils.IniLit("SAUVEGARDEAUTO", "DATE", "", FichierIni).Trim() == Aujourdhui) return;
        string fichier = Path.Combine(Dossier(), SauvegardeFirebird.NomArchive());
        var attente = FEN_AttenteSauvegarde.OuvreFille(f);
        try
        {
            using (var fs = new FileStream(fichier, FileMode.Create))
            using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
                SauvegardeFirebird.Sauvegarde(archive);
            NoteSauvegarde();
        }
        catch (Exception ex)
        {
            // A partial archive is removed; the user is told, and the program still closes.
            try { File.Delete(fichier); } catch (Exception) { }
            Outils.Erreur("La sauvegarde automatique n'a pas pu se faire dans " + Dossier() + "."
                          + Environment.NewLine + Environment.NewLine + ex.Message);
        }
        finally
        {
            attente.Close();
            attente.Dispose();
        }
    }
}
