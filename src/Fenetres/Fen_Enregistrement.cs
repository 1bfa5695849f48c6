/*
 * A licence registration window built on the Licence class. Enregistrer sends the trimmed key to
 * Licence.Enregistre. Désenregistrer asks for confirmation and then calls Licence.Libere. Both
 * show the message the call returns, then AfficheEtat refreshes the window. AfficheEtat also runs
 * at construction, so after every action the field shows the stored Licence.Cle rather than what
 * was typed.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Enregistrement de la licence achetée sur ce PC, ou son retrait : le serveur d'activation
/// doit l'accepter pour que le logiciel quitte la version DEMO.
/// </summary>
public class Fen_Enregistrement : FenetreTitre
{
    readonly Label LIB_Etat;
    readonly ChampSaisie SAI_CLE;

    public Fen_Enregistrement() : base("Enregistrement de la licence", 520, 250, false)
    {
        StartPosition = FormStartPosition.CenterParent;
        LIB_Etat = Libelle("", 20, 45, 480, 45, ContentAlignment.TopLeft, Theme.PoliceTitre);
        SAI_CLE = new ChampSaisie { Libelle = "Clé de licence :", LargeurLibelle = 120, Location = new Point(20, 100), Size = new Size(480, 28) };
        var enregistrer = new BoutonCampinGest { Text = "Enregistrer", Location = new Point(60, 195), Size = new Size(120, 28), Principal = true };
        var liberer = new BoutonCampinGest { Text = "Désenregistrer", Location = new Point(190, 195), Size = new Size(130, 28) };
        var fermer = new BoutonCampinGest { Text = "Fermer", Location = new Point(330, 195), Size = new Size(120, 28) };
        Controls.AddRange(new Control[] { SAI_CLE, enregistrer, liberer, fermer });
        enregistrer.Click += (s, e) =>
        {
            // A blank or all-space key is refused before any call is made.
            if (SAI_CLE.Valeur.Trim() == "") { Outils.Info("Saisissez la clé de la licence achetée."); return; }
            // The wait cursor is set on this form only, while Enregistre runs. The returned
            // message is shown whatever the outcome.
            Cursor = Cursors.WaitCursor;
            Licence.Enregistre(SAI_CLE.Valeur.Trim(), out string message);
            Cursor = Cursors.Default;
            Outils.Info(message);
            AfficheEtat();
        };
        liberer.Click += (s, e) =>
        {
            if (!Outils.OuiNon("Voulez-vous retirer la licence de ce PC ?")) return;
            Licence.Libere(out string message);
            Outils.Info(message);
            AfficheEtat();
        };
        fermer.Click += (s, e) => Close();
        CancelButton = fermer;
        AfficheEtat();
    }

    /// <summary>
    /// The three states are checked in order. If gbActivé is true, the text says confirmed,
    /// whatever the key. Otherwise, a non-empty stored key gives the not-confirmed text, and an
    /// empty key gives no licence. For example, gbActivé false with Licence.Cle "ABC" gives the
    /// not-confirmed text.
    /// </summary>
    void AfficheEtat()
    {
        SAI_CLE.Valeur = Licence.Cle;
        LIB_Etat.Text = Globales.gbActivé ? "Version enregistrée : la licence de ce PC est confirmée."
            : SAI_CLE.Valeur != "" ? "Version DEMO : la licence de ce PC n'est pas confirmée par le serveur d'activation."
            : "Version DEMO : aucune licence n'est enregistrée sur ce PC.";
    }
}
