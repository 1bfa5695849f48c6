using System.Data;
using System.IO.Compression;
using FirebirdSql.Data.Services;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Restauration d'une sauvegarde (archive .zip de FEN_Sauvegarde) à la place de la base du
/// dossier ouvert, puis de ses fichiers de paramétrage.
/// </summary>
public class FEN_Restaure : FenetreTitre
{
    static readonly string RC = Environment.NewLine;
    readonly ChampSaisie SAI_FICHIER;
    /// <summary>Vrai une fois la sauvegarde restaurée : l'appelant repart à zéro.</summary>
    public bool Restauree { get; private set; }

    public FEN_Restaure() : base("Restauration d'une sauvegarde", 695, 320, false)
    {
        Libelle("Quelle sauvegarde souhaitez-vous restaurer ?", 23, 66, 499, 20, ContentAlignment.TopLeft, Theme.PoliceTitre);
        SAI_FICHIER = new ChampSaisie { Name = "SAI_FICHIER", Location = new Point(23, 94), Size = new Size(609, 31), Libelle = "Sauvegarde :", LargeurLibelle = 103, LectureSeule = true };
        Controls.Add(SAI_FICHIER);
        var btnSel = new Button { Name = "BTN_SEL", Location = new Point(641, 90), Size = new Size(40, 40) };
        Theme.StyleBoutonImage(btnSel, "IA_recherche_fichier_disque_gris_24.png");
        Controls.Add(btnSel);
        Libelle("ATTENTION : toutes les données actuelles du dossier « " + Globales.gsNomBase + " » seront remplacées" + RC
                + "par celles de la sauvegarde.", 23, 146, 650, 45, ContentAlignment.TopLeft, Theme.PoliceTitre, Theme.Bordeaux);

        var btnOk = BoutonAction("Restaurer", "IA_ok_gris_24.png", 225, 250, 118, 45);
        var btnAnnuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 349, 250, 106, 45);
        btnSel.Click += (_, _) =>
        {
            using var d = new OpenFileDialog
            {
                Filter = "Sauvegardes (*.zip)|*.zip",
                InitialDirectory = Outils.IniLit("SAUVEGARDE", "REPERTOIRE", "", Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI"))
            };
            if (d.ShowDialog(this) == DialogResult.OK) SAI_FICHIER.Valeur = d.FileName;
        };
        btnOk.Click += (_, _) => BTN_OK_Clic();
        btnAnnuler.Click += (_, _) => Close();
        CancelButton = btnAnnuler;
    }

    void BTN_OK_Clic()
    {
        string fichier = SAI_FICHIER.Valeur;
        if (!File.Exists(fichier)) { Outils.Info("Vous n'avez pas sélectionné de sauvegarde."); return; }
        using var archive = ZipFile.OpenRead(fichier);
        var entree = SauvegardeFirebird.EntreeSauvegarde(archive);
        if (entree == null) { Outils.Info("Ce fichier n'est pas une sauvegarde de SelviVia Trésorerie : il ne contient aucune base (.fbk)."); return; }
        string version = SauvegardeFirebird.VersionDansNom(fichier), ici = SauvegardeFirebird.VersionProgramme();
        if (version != "" && version != ici && !Outils.OuiNon("Cette sauvegarde a été faite avec la version " + version
                + " du logiciel ; ce poste a la version " + ici + "." + RC + RC + "Voulez-vous la restaurer quand même ?")) return;
        if (!Outils.OuiNon("Etes-vous certain de vouloir remplacer toutes les données du dossier « " + Globales.gsNomBase
                + " » par celles de cette sauvegarde ?")) return;
        // Fen_Demarrage checked before opening; stations may have joined since.
        if (Globales.ModeFonctionnement == "CS" && Licence.AutresPostesDuDossier().Count > 0)
        {
            Outils.Info("D'autres postes sont connectés à ce dossier :" + RC + RC + string.Join(RC, Licence.AutresPostesDuDossier().Take(10))
                + RC + RC + "Fermez SelviVia Trésorerie sur ces postes (et sur les téléphones), puis relancez la restauration.");
            return;
        }
        Cursor = Cursors.WaitCursor;
        var attente = FEN_AttenteSauvegarde.OuvreFille(this);
        try
        {
            Restaure(archive, entree);
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            Outils.Erreur("La restauration des données n'a pas pu se faire." + RC + RC + ex.Message);
            return;
        }
        finally
        {
            attente.Close();
            attente.Dispose();
        }
        Cursor = Cursors.Default;
        Restauree = true;
        Outils.InfoDelai("La restauration des données s'est bien déroulée.", 300);
        Close();
    }

    /// <summary>
    /// Remplace la base du dossier ouvert par la .fbk de l'archive, remet les fichiers de
    /// paramétrage (sauf ceux propres à ce poste), puis met la structure à jour.
    /// </summary>
    internal static void Restaure(ZipArchive archive, ZipArchiveEntry entree)
    {
        // Replace needs the database free: this program's own connections are closed first.
        Bdd.FermeLecture();
        Verrous.Ferme();
        SauvegardeFirebird.Restaure(entree, Bdd.ChaineConnexion(), FbRestoreFlags.Create | FbRestoreFlags.Replace);
        IniDossier.Restaure(archive, Globales.RepDossier, "SAUVEGARDE.INI", "LOGINAUTO.ini");
        // A backup from an older version gets the current structure, as at start-up.
        Bdd.MetAJourBase();
        Procedures.CreationBases();
        Dossiers.EcritVersion();
        RecalculeStatistiquesIndex();
    }

    /// <summary>Recalcule la sélectivité de chaque index de la base (après une sauvegarde ou une restauration).</summary>
    public static void RecalculeStatistiquesIndex()
    {
        foreach (DataRow r in Bdd.Requete("SELECT TRIM(RDB$INDEX_NAME) FROM RDB$INDICES WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0").Rows)
            Bdd.Execute("SET STATISTICS INDEX " + r[0]);
    }
}
