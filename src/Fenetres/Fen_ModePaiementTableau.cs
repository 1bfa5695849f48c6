/*
 * Shows the payment modes, sorted by name, in a TableauSP grid and handles create, edit and
 * delete. Create and edit open Fiche_MODEPAIEMENT, in "Création" mode with id 0 or in "Modif" mode
 * with the selected id. Delete runs three usage checks in order (sub-family default, operations,
 * subscriptions) and stops at the first match with a message. The row is deleted only when no
 * check matches and the user confirms; then Modifie is set and Affiche refreshes the grid.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

// ══════════════════════════════════════════════════════════════════
// FEN_MODEPAIEMENTTABLEAU.CS — Gestion des modes de paiement
// ══════════════════════════════════════════════════════════════════

public class Fen_ModePaiementTableau : TableauSP
{
    /// <summary>
    /// The single column tuple maps NOMMODEPAIEMENT to the "Mode de paiement" header, and the sort
    /// expression is built by Bdd.Alpha.
    /// </summary>
    public Fen_ModePaiementTableau()
        : base("Gestion des modes de paiement", 380, 360,
               $"SELECT IDMODEPAIEMENT, NOMMODEPAIEMENT FROM MODEPAIEMENT ORDER BY {Bdd.Alpha("NOMMODEPAIEMENT")}",
               "IDMODEPAIEMENT",
               ("NOMMODEPAIEMENT", "Mode de paiement", 0)) { }

    protected override void Nouveau()
    {
        OuvreFiche(new Fiche_MODEPAIEMENT("Création", 0));
    }

    protected override void Modifier()
    {
        // An IdSelectionne of 0 is treated as no selection, so nothing opens.
        if (IdSelectionne != 0)
            OuvreFiche(new Fiche_MODEPAIEMENT("Modif", IdSelectionne));
    }

    protected override void Supprimer()
    {
        long id = IdSelectionne;
        if (id == 0) return;

        // Contrainte : mode utilisé dans SOUSFAMILLE
        var sf = Bdd.Valeur("SELECT FIRST 1 SOUSFAMILLE FROM SOUSFAMILLE WHERE IDMODEPAIEMENT = @M",
                            ("@M", id));
        // Both null and DBNull count as no sub-family using this mode, so only a real SOUSFAMILLE
        // value blocks deletion.
        if (sf is not null and not DBNull)
        {
            Outils.Info($"Le mode de paiement sélectionné est appliqué par défaut pour la sous-famille {Convert.ToString(sf)!.Trim()}.{Environment.NewLine}{Environment.NewLine}Vous ne pouvez pas le supprimer.");
            return;
        }
        // Contrainte : mode utilisé dans OPERATION
        long nb = Convert.ToInt64(Bdd.Valeur("SELECT COUNT(*) FROM OPERATION WHERE IDMODEPAIEMENT = @M", ("@M", id)));
        // Any count above zero blocks deletion, even a single operation.
        if (nb > 0)
        {
            Outils.Info($"Le mode de paiement sélectionné est appliqué à des opérations.{Environment.NewLine}{Environment.NewLine}Vous ne pouvez pas le supprimer.");
            return;
        }
        // Contrainte : mode utilisé dans ABONNEMENT
        long nbAb = Convert.ToInt64(Bdd.Valeur("SELECT COUNT(*) FROM ABONNEMENT WHERE IDMODEPAIEMENT = @M", ("@M", id)));
        if (nbAb > 0)
        {
            Outils.Info($"Le mode de paiement sélectionné est appliqué à un abonnement.{Environment.NewLine}{Environment.NewLine}Vous ne pouvez pas le supprimer.");
            return;
        }

        if (!Outils.OuiNon("Etes vous certain de vouloir supprimer ce mode de paiement ?")) return;

        // This point is reached only after all three checks pass and the user confirms.
        Bdd.Execute("DELETE FROM MODEPAIEMENT WHERE IDMODEPAIEMENT = @M", ("@M", id));
        Modifie = true;
        Affiche();
    }
}
