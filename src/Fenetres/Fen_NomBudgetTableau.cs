/*
 * Shows the budget names in a TableauSP grid and opens Fiche_NOMBUDGET for create or edit. When
 * Globales.gbActivé is false, creation is refused once the table holds more than one budget.
 * Deletion has no usage check. It asks for confirmation, warning that linked budget lines go too,
 * then deletes the NOMBUDGET row and refreshes the grid.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

// ══════════════════════════════════════════════════════════════════
// FEN_NOMBUDGETTABLEAU.CS — Gestion des budgets
// ══════════════════════════════════════════════════════════════════

public class Fen_NomBudgetTableau : TableauSP
{
    public Fen_NomBudgetTableau()
        : base("Gestion des descriptifs de budget", 380, 360,
               $"SELECT IDNOMBUDGET, NOMBUDGET FROM NOMBUDGET ORDER BY {Bdd.Alpha("NOMBUDGET")}",
               "IDNOMBUDGET",
               ("NOMBUDGET", "Nom du budget", 0)) { }

    protected override void Nouveau()
    {
        if (!Globales.gbActivé)
        {
            long nb = Convert.ToInt64(Bdd.Valeur("SELECT COUNT(*) FROM NOMBUDGET"));
            // With 0 or 1 existing budgets, creation goes ahead. With 2, it is refused, so at most
            // two budgets can exist in this mode.
            if (nb > 1)
            {
                Outils.Info("Vous ne pouvez plus enregistrer dans cette version DEMO.");
                return;
            }
        }
        OuvreFiche(new Fiche_NOMBUDGET("Création", 0));
    }

    protected override void Modifier()
    {
        if (IdSelectionne != 0)
            OuvreFiche(new Fiche_NOMBUDGET("Modif", IdSelectionne));
    }

    protected override void Supprimer()
    {
        long id = IdSelectionne;
        if (id == 0) return;

        // Confirmation is the only guard here, unlike payment-mode deletion, which first checks
        // where the mode is used.
        if (!Outils.OuiNon($"Voulez-vous supprimer l'enregistrement?{Environment.NewLine}{Environment.NewLine}ATTENTION : toutes les lignes de budget liées à ce budget seront également supprimées !!!"))
            return;

        Bdd.Execute("DELETE FROM NOMBUDGET WHERE IDNOMBUDGET = @N", ("@N", id));
        Modifie = true;
        Affiche();
    }
}
