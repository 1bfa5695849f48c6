/*
 * Lets the user choose a target folder, remembers it in an INI file in the current data folder,
 * and on OK writes a zip archive holding a Firebird backup stream of the database plus the
 * folder's INI files. The archive path is rebuilt from the chosen folder and
 * SauvegardeFirebird.NomArchive. The file is opened before the waiting window appears. Any failure
 * while writing closes that window, deletes the partial archive and reports the error. After
 * success the form records today's date in the same INI, notifies SauvegardeAuto when the folder
 * matches its setting, and recalculates index statistics. SauvegardeFirebird also parses versions
 * from archive names and finds or restores the .fbk entry.
 */
using ZalriTix.Commun;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace ZalriTix.Fenetres;

/// <summary>
/// Sauvegarde de la base Firebird dans une archive .zip (fichier .fbk et INI du dossier),
/// dans le dossier choisi (mémorisé dans SAUVEGARDE.INI).
/// </summary>
public class FEN_Sauvegarde : FenetreTitre
{
    readonly ChampSaisie SAI_REP;
    readonly Label LIB_NomSauvegarde;

    /// <summary>
    /// Built from Globales.RepDossier on each access, so the remembered backup folder and last
    /// backup date belong to whichever data folder is current.
    /// </summary>
    static string FichierIni => Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI");
    /// <summary>
    /// Recomputed on each call, so the name shown by AfficheNom and the file created on OK both
    /// take the date and program version at the moment of the call.
    /// </summary>
    string NomFichierSauvegarde() => Path.Combine(SAI_REP.Valeur, SauvegardeFirebird.NomArchive());

    public FEN_Sauvegarde() : base("Sauvegarde des bases de données", 695, 343, false)
    {
        Libelle("Où souhaitez-vous sauvegarder les bases de données ?", 23, 66, 499, 20,
            System.Drawing.ContentAlignment.TopLeft, Theme.PoliceTitre);

        SAI_REP = new ChampSaisie { Name = "SAI_REP", Location = new System.Drawing.Point(23, 94), Size = new System.Drawing.Size(609, 31), Libelle = "Répertoire :", LargeurLibelle = 103, LectureSeule = true };
        Controls.Add(SAI_REP);
        var btnSel = new System.Windows.Forms.Button { Name = "BTN_SEL", Location = new System.Drawing.Point(641, 90), Size = new System.Drawing.Size(40, 40) };
        Theme.StyleBoutonImage(btnSel, "IA_recherche_fichier_disque_gris_24.png");
        Controls.Add(btnSel);
        LIB_NomSauvegarde = Libelle("Nom de la sauvegarde si chemin choisi", 23, 136, 633, 65,
            System.Drawing.ContentAlignment.TopLeft, Theme.PoliceTitre);
        LIB_NomSauvegarde.Name = "LIB_NomSauvegarde";
        LIB_NomSauvegarde.Visible = false;

        var btnOk = BoutonAction("OK", "IA_ok_gris_24.png", 238, 276, 106, 45);
        btnOk.Name = "BTN_OK";
        var btnAnnuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 350, 276, 106, 45);
        btnAnnuler.Name = "BTN_Annuler";

        btnSel.Click += (_, _) => BTN_SEL_Clic();
        btnOk.Click += (_, _) => BTN_OK_Clic();
        btnAnnuler.Click += (_, _) => Close();
        CancelButton = btnAnnuler;

        // Dossier mémorisé.
        SAI_REP.Valeur = Outils.IniLit("SAUVEGARDE", "REPERTOIRE", "", FichierIni);
        // Spaces are removed before comparing, so a value made only of blanks counts as no folder
        // and the name label stays hidden.
        if (SAI_REP.Valeur.Replace(" ", "") != "")
            AfficheNom();
    }

    void AfficheNom()
    {
        LIB_NomSauvegarde.Text = "Le fichier de sauvegarde sera :" + RC + NomFichierSauvegarde();
        LIB_NomSauvegarde.Visible = true;
    }

    void BTN_SEL_Clic()
    {
        using var fbd = new FolderBrowserDialog
        {
            Description = "Sélectionnez un répertoire",
            SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // Cancelling or getting an empty path leaves the previous folder, the INI entry and the
        // label unchanged.
        if (fbd.ShowDialog(this) != DialogResult.OK || fbd.SelectedPath == "") return;
        SAI_REP.Valeur = fbd.SelectedPath;
        Outils.IniEcrit("SAUVEGARDE", "REPERTOIRE", SAI_REP.Valeur, FichierIni);
        AfficheNom();
    }

    static readonly string RC = Environment.NewLine;

    void BTN_OK_Clic()
    {
        // Same blank test as in the constructor; the archive is only attempted with a real folder.
        if (SAI_REP.Valeur.Replace(" ", "") == "")
        {
            Outils.Info("Vous n'avez pas sélectionné de répertoire pour la sauvegarde.");
            return;
        }
        Cursor = Cursors.WaitCursor;
        var fichier = NomFichierSauvegarde();
        FileStream fs;
        try
        {
            // FileMode.Create truncates an existing file of the same name, so a second backup
            // taken on the same day with the same version replaces the first. Opening here, before
            // the waiting window, lets an unwritable folder be reported with nothing to clean up.
            fs = new FileStream(fichier, FileMode.Create, FileAccess.ReadWrite);
        }
        catch (Exception)
        {
            Outils.InfoDelai("Impossible de créer le fichier d'archive.", 300);
            Cursor = Cursors.Default;
            Close();
            return;
        }

        var attente = FEN_AttenteSauvegarde.OuvreFille(this);
        try
        {
            // Disposing the ZipArchive in Create mode writes the zip directory, and both usings
            // end before the success steps, so the date is recorded only once the archive is
            // complete and closed.
            using (fs)
            using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                SauvegardeFirebird.Sauvegarde(archive);
                IniDossier.Ajoute(archive); // INI du dossier dans l'archive
            }
        }
        catch (Exception ex)
        {
            attente.Close();
            attente.Dispose();
            // A failed delete is ignored so the error message below is still shown.
            try { File.Delete(fichier); } catch (Exception) { }
            Cursor = Cursors.Default;
            Outils.Erreur("La sauvegarde des bases de données n'a pas pu se faire."
                + RC + RC + ex.Message);
            Close();
            return;
        }

        // date de la dernière sauvegarde (sauvegarde planifiée)
        Outils.IniEcrit("SAUVEGARDE", "DATE", DateTime.Today.ToString("yyyyMMdd"), FichierIni);
        // signale la sauvegarde si le dossier est celui réglé pour la sauvegarde automatique.
        try { if (SauvegardeAuto.EstDossierRegle(SAI_REP.Valeur)) SauvegardeAuto.NoteSauvegarde(); }
        catch (Exception) { }
        // Recalcule les statistiques d'index.
        FEN_Restaure.RecalculeStatistiquesIndex();
        // The waiting window stays open until index statistics have been recalculated.
        attente.Close();
        attente.Dispose();
        Outils.InfoDelai("La sauvegarde des données s'est bien déroulée."
            + RC + RC + "Pensez-bien à mettre votre sauvegarde sur un support externe ! (disque dur, clé usb, cloud) " +
            "car une sauvegarde laissée sur votre disque dur ne sert à rien en cas de panne ou de vol du PC", 500);
        Cursor = Cursors.Default;
        Close();
    }
}

/// <summary>
/// Sauvegarde/restauration de la base par fichier .fbk dans une archive zip,
/// via ServiceFirebird.
/// </summary>
internal static class SauvegardeFirebird
{
    /// <summary>
    /// Entry name inside the archive; it ends in .fbk, which is what EntreeSauvegarde looks for.
    /// </summary>
    public static string NomEntree => "SelviVia Trésorerie-" + Globales.gsNomBase + ".fbk";

    /// <summary>Version inscrite dans un nom d'archive ou de .fbk : « nom-VERSION-aaaammjj… » → VERSION.</summary>
    public static string VersionDansNom(string? nomFichier)
    {
        var bas = Path.GetFileNameWithoutExtension(nomFichier ?? "");
        var fin = bas.LastIndexOf('-');               // avant aaaammjj
        if (fin <= 0) return "";
        var deb = bas.LastIndexOf('-', fin - 1);
        return deb >= 0 ? bas.Substring(deb + 1, fin - deb - 1) : "";
    }

    /// <summary>Version du programme en cours (VersionInfo du .exe, ex. 2.0.11.0).</summary>
    public static string VersionProgramme()
    {
        // On failure, or with no file version, the name gets an empty version segment
        // ("nom--aaaammjj.zip"), and VersionDansNom then returns "" for it.
        try { return System.Diagnostics.FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion ?? ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>Nom d'archive (sauvegarde planifiée comprise) : nom-Version-aaaammjj.zip.</summary>
    public static string NomArchive() =>
        "SelviVia Trésorerie-" + Globales.gsNomBase + "-" + VersionProgramme() + "-" + DateTime.Today.ToString("yyyyMMdd") + ".zip";

    /// <summary>Écrit la sauvegarde de la base dans une entrée .fbk de l'archive.</summary>
    public static void Sauvegarde(ZipArchive archive)
    {
        // The backup service writes straight into the entry stream, so no intermediate .fbk file
        // is written to disk. Fastest compression trades archive size for speed.
        using var s = archive.CreateEntry(NomEntree, CompressionLevel.Fastest).Open();
        ServiceFirebird.Sauvegarde(Bdd.ChaineConnexion(), s);
    }

    /// <summary>Première entrée .fbk de l'archive (nouvelle ou ancienne), null si aucune.</summary>
    public static ZipArchiveEntry? EntreeSauvegarde(ZipArchive archive) =>
        archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".fbk", StringComparison.OrdinalIgnoreCase));

    /// <summary>Restaure une .fbk sur la base donnée.</summary>
    public static void Restaure(ZipArchiveEntry entree, string chaineConnexion, FirebirdSql.Data.Services.FbRestoreFlags mode)
    {
        using var s = entree.Open();
        // The restore flags are passed to ServiceFirebird as their integer value.
        ServiceFirebird.Restaure(chaineConnexion, s, (int)mode);
    }

}
