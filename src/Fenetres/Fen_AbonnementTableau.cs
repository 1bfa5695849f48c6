/*
 * Lists subscriptions in a grid and sends create, edit and delete to a subscription form or to the
 * database, each behind a permission check. The query turns codes into labels and dates into
 * dd/mm/yyyy text, hides subscriptions of hidden accounts and sorts by name. The constructor maps
 * the query's columns onto the grid. Creation is capped while unactivated, and deletion warns when
 * attached documents will go too.
 */
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;

namespace ZalriTix.Fenetres;

/// <summary>
/// Tableau des abonnements.
/// </summary>
public class Fen_AbonnementTableau : TableauSP
{
    /// <summary>
    /// DC 2 shows as Crédit and any other value as Débit; FREQUENCE codes 1 to 24 get a label and
    /// any other code gives an empty string. WHERE 1 = 1 lets the visible-account filter be
    /// appended as an AND clause.
    /// </summary>
    private static string Sql => "SELECT "
        + "A.IDABONNEMENT, "
        + "A.NOMABONNEMENT, "
        + "C.NOMCOMPTE, "
        + "TRIM(CASE WHEN A.DC = 2 THEN 'Crédit' ELSE 'Débit' END) AS SENS, "
        + "CAST(A.MONTANT AS NUMERIC(18,2)) AS MONTANT, "
        + "TRIM(DECODE(A.FREQUENCE, "
        + "1, 'Tous les jours', 2, 'Tous les 2 jours', 3, 'Tous les 3 jours', "
        + "4, 'Tous les 4 jours', 5, 'Tous les 5 jours', 6, 'Tous les 6 jours', "
        + "7, 'Toutes les semaines', 8, 'Toutes les 2 semaines', "
        + "9, 'Toutes les 3 semaines', 10, 'Toutes les 4 semaines', "
        + "11, 'Tous les mois', 12, 'Tous les 2 mois', 13, 'Tous les 3 mois', "
        + "14, 'Tous les 4 mois', 15, 'Tous les 5 mois', 16, 'Tous les 6 mois', "
        + "17, 'Tous les 7 mois', 18, 'Tous les 8 mois', 19, 'Tous les 9 mois', "
        + "20, 'Tous les 10 mois', 21, 'Tous les 11 mois', "
        + "22, 'Tous les ans', 23, 'Tous les 2 ans', 24, 'Tous les 3 ans', '')) AS FREQ, "
        + "LPAD(EXTRACT(DAY FROM A.DATEDEBUT), 2, '0') || '/' || "
        + "LPAD(EXTRACT(MONTH FROM A.DATEDEBUT), 2, '0') || '/' || "
        + "EXTRACT(YEAR FROM A.DATEDEBUT) AS DU, "
        + "LPAD(EXTRACT(DAY FROM A.DATEFIN), 2, '0') || '/' || "
        + "LPAD(EXTRACT(MONTH FROM A.DATEFIN), 2, '0') || '/' || "
        + "EXTRACT(YEAR FROM A.DATEFIN) AS AU"
        + " FROM ABONNEMENT A"
        + " LEFT JOIN COMPTE C ON C.IDCOMPTE = A.IDCOMPTE"
        + " WHERE 1 = 1"
        // Abonnements des comptes cachés masqués, comme pour le reste
        + ZalriTix.Commun.ComptesVisibles.Et("A.IDCOMPTE")
        + " ORDER BY " + Bdd.Alpha("A.NOMABONNEMENT");

    public Fen_AbonnementTableau()
        : base("Gestion des abonnements", 820, 380, Sql, "IDABONNEMENT",
            ("NOMABONNEMENT", "Abonnement", 0),
            ("NOMCOMPTE", "Compte", 140),
            ("SENS", "Sens", 64),
            ("MONTANT", "Montant", 96),
            ("FREQ", "Fréquence", 150),
            ("DU", "Du", 84),
            ("AU", "Au", 84))
    {
        // Montant : nombre, pas « 20,00 » en texte brut (comme le total des opérations)
        GridColumnBase colMontantAb = (GridColumnBase)TABLE.Columns["MONTANT"];
        // N2 formatting works because the query casts MONTANT to NUMERIC(18,2); the key must match
        // the SQL alias.
        colMontantAb.Format = "N2";
        colMontantAb.CellStyle.HorizontalAlignment = HorizontalAlignment.Right;
    }

    protected override void Nouveau()
    {
        if (!Droits.Autorise("A_ABONNEMENT")) return;
        // Version démo : nombre d'abonnements et d'écritures limité
        if (!Globales.gbActivé)
        {
            long nb = Convert.ToInt64(Bdd.Valeur("SELECT COUNT(*) FROM ABONNEMENT"));
            // Example: with 2 subscriptions stored, nb is 2 and creation is refused; with 1, it is
            // refused only if operations exceed 99.
            if (nb > 1 || Tresorerie.NbOperations() > 99)
            {
                Outils.Info("Vous ne pouvez plus enregistrer dans cette version DEMO.");
                return;
            }
        }
        // Id 0 with "Création" asks the form for a new record.
        OuvreFiche(new Fiche_ABONNEMENT("Création", 0));
    }
    /// <summary>
    /// IdSelectionne of 0 means no selected row, so nothing opens.
    /// </summary>
    protected override void Modifier() { if (IdSelectionne != 0 && Droits.Autorise("M_ABONNEMENT")) OuvreFiche(new Fiche_ABONNEMENT("Modif", IdSelectionne)); }
    protected override void Supprimer()
    {
        // Read once so the check, the document count and the DELETE all use the same id.
        long id = IdSelectionne;
        if (id == 0 || !Droits.Autorise("S_ABONNEMENT")) return;
        // The extra warning line appears only when at least one document is joined to an operation
        // of this subscription.
        if (Outils.OuiNon("Voulez-vous supprimer l'enregistrement?" + Environment.NewLine + Environment.NewLine
            + "ATTENTION : toutes les écritures liées à cet abonnement seront également supprimées !!!"
            + (Convert.ToInt32(Bdd.Valeur(
                "SELECT COUNT(*) FROM DOCUMENT D JOIN OPERATION O ON O.IDOPERATION = D.IDOPERATION "
                + "WHERE O.IDABONNEMENT = @A", ("@A", id))) > 0
                ? Environment.NewLine + "Les documents joints à ces écritures seront supprimés eux aussi."
                : "")))
        {
            Bdd.Execute("DELETE FROM ABONNEMENT WHERE IDABONNEMENT = @A", ("@A", id));
            // Modifie records that data changed, then Affiche is called so the grid no longer
            // shows the deleted row.
            Modifie = true; Affiche();
        }
    }
}
