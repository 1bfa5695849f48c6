/*
 * A dialog that chooses the folder for automatic backups. The read-only field starts from
 * SauvegardeAuto.Dossier() and changes only through the folder browser. OK checks that the folder
 * exists and passes it to SauvegardeAuto.Regle. DialogResult.OK is set only when Regle returns
 * true, so the caller can tell a saved setting from a cancel. With ouverture true, the text first
 * says the folder is unset or unreachable, and the cancel button reads Quitter.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Répertoire des sauvegardes automatiques (client/serveur) ; à l'ouverture du logiciel
/// (ouverture = vrai) il est demandé tant qu'il manque, et y renoncer ferme le logiciel.
/// </summary>
public class FEN_SauvegardeAuto : FenetreTitre
{
    readonly ChampSaisie SAI_REP;

    public FEN_SauvegardeAuto(bool ouverture) : base("Répertoire de sauvegarde automatique", 695, 300, false)
    {
        StartPosition = FormStartPosition.CenterScreen;
        Libelle((ouverture ? "Le répertoire de la sauvegarde automatique n'est pas réglé ou n'est pas accessible." + Environment.NewLine : "")
                + "Chaque jour, les données du dossier sont sauvegardées dans ce répertoire à la fermeture du logiciel"
                + " (choisissez-le de préférence sur un autre disque) :", 23, 50, 650, 60, ContentAlignment.TopLeft, Theme.PoliceTitre);

        SAI_REP = new ChampSaisie { Name = "SAI_REP", Location = new Point(23, 124), Size = new Size(609, 31), Libelle = "Répertoire :", LargeurLibelle = 103, LectureSeule = true };
        Controls.Add(SAI_REP);
        var btnSel = new Button { Name = "BTN_SEL", Location = new Point(641, 120), Size = new Size(40, 40) };
        Theme.StyleBoutonImage(btnSel, "IA_recherche_fichier_disque_gris_24.png");
        Controls.Add(btnSel);

        var btnOk = BoutonAction("OK", "IA_ok_gris_24.png", 238, 230, 106, 45);
        var btnAnnuler = BoutonAction(ouverture ? "Quitter" : "Annuler", "IA_annuler_gris_24.png", 350, 230, 106, 45);
        btnSel.Click += (_, _) =>
        {
            // The browser opens on the current value. An empty selection leaves the field
            // unchanged.
            using var fbd = new FolderBrowserDialog { Description = "Sélectionnez un répertoire", SelectedPath = SAI_REP.Valeur };
            if (fbd.ShowDialog(this) == DialogResult.OK && fbd.SelectedPath != "") SAI_REP.Valeur = fbd.SelectedPath;
        };
        btnOk.Click += (_, _) =>
        {
            if (!Directory.Exists(SAI_REP.Valeur)) { Outils.Info("Vous n'avez pas sélectionné de répertoire accessible pour la sauvegarde."); return; }
            // When Regle returns false the window stays open and no DialogResult is set.
            if (!SauvegardeAuto.Regle(SAI_REP.Valeur)) { Outils.Info("Impossible d'écrire dans le répertoire du dossier : réglage non enregistré."); return; }
            DialogResult = DialogResult.OK;
            Close();
        };
        // Closing a modal form this way gives the caller DialogResult.Cancel.
        btnAnnuler.Click += (_, _) => Close();
        CancelButton = btnAnnuler;
        // This runs after the handlers are wired. Because the field is read-only, this is its only
        // starting value.
        SAI_REP.Valeur = SauvegardeAuto.Dossier();
    }
}
