/*
 * Shared base for the tariff windows. Subclasses create TABLE and supply Lit, Fiche, Supprime and
 * MessageIntegrite. Boutons then builds the three buttons and wires them. Every action ends in
 * AfficheTable, which reloads the grid through Lit and selects the row again by the key column
 * named at construction. Fiche returns the key to select after editing, or null.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Tableau des montants tarifaires.
/// La gestion (Nouveau/Modifier/Supprimer) est partagée ; chaque fenêtre fournit sa liste via Lit().
/// </summary>
public abstract class TableauTarif : FenetreTitre
{
    // Les fenêtres filles ont besoin du tableau pour le personnaliser.
    protected Syncfusion.WinForms.DataGrid.SfDataGrid TABLE;
    /// <summary>
    /// Assigned only in Boutons.
    /// </summary>
    protected Button NOUVEAU, MODIFIER, SUPPRIME;

    /// <summary>
    /// Name of the column used to find the row again after a reload.
    /// </summary>
    private readonly string _cle;

    protected TableauTarif(string titre, int largeur, int hauteur, string cle) : base(titre, largeur, hauteur, redimensionnable: false)
    {
        _cle = cle;
        BoutonsTitre(minimiser: true, plein: true);
    }

    protected abstract DataTable Lit();
    protected abstract object? Fiche(DataRow? ligne);
    protected abstract void Supprime(DataRow ligne);
    protected abstract string MessageIntegrite { get; }

    /// <summary>
    /// TABLE must already be created, since its anchor and double-click are set here.
    /// </summary>
    protected void Boutons(int x, int y)
    {
        NOUVEAU = BoutonAction("&Nouveau", "IA_nouveau_gris_24.png", x, y, 110, 45);
        MODIFIER = BoutonAction("&Modifier", "IA_modifier_gris_24.png", x, y + 56, 110, 45);
        SUPPRIME = BoutonAction("Supprimer", "IA_supprimer_gris_24.png", x, y + 112, 110, 45);
        foreach (var b in new[] { NOUVEAU, MODIFIER, SUPPRIME }) b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        TABLE.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        // Fiche(null) creates a record, and its result is the key to select.
        NOUVEAU.Click += (s, e) => Protege(() => AfficheTable(Fiche(null)));
        MODIFIER.Click += (s, e) => Protege(MODIFIER_Clic);
        SUPPRIME.Click += (s, e) => Protege(SUPPRIME_Clic);
        // Header and other non-data rows ignore double-clicks.
        TABLE.CellDoubleClick += (s, e) => { if (e.DataRow.RowType == RowType.DefaultRow) Protege(MODIFIER_Clic); };
        Load += (s, e) => Protege(() => AfficheTable());
    }

    protected static void Protege(Action traitement)
    {
        try { traitement(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }

    /// <summary>
    /// La ligne sélectionnée dans le tableau, ou null s'il n'y en a pas.
    /// </summary>
    protected DataRow? LigneSelectionnee
        => TABLE.SelectedItem is DataRowView v ? v.Row : null;

    // Relecture du tableau (Lit) puis resélection de la ligne d'après sa clé.
    protected void AfficheTable(object? cleASelectionner = null)
    {
        // The key is read before DataSource is replaced, since the old selection is lost with the
        // old table.
        object? cle = cleASelectionner ?? LigneSelectionnee?[_cle];
        var table = Lit();
        TABLE.DataSource = table;
        if (cle is null) return;
        foreach (DataRowView vue in table.DefaultView)
            if (Outils.ValeursEgales(vue[_cle], cle)) { TABLE.SelectedItem = vue; break; }
    }

    private void MODIFIER_Clic()
    {
        var ligne = LigneSelectionnee;
        if (ligne is null) return;
        object cle = ligne[_cle];
        // If Fiche returns null, the previously selected key is selected again.
        AfficheTable(Fiche(ligne) ?? cle);
    }

    private void SUPPRIME_Clic()
    {
        var ligne = LigneSelectionnee;
        if (ligne is null) return;
        if (!Outils.OuiNon("Voulez-vous supprimer l'enregistrement ?")) return;
        try { Supprime(ligne); }
        catch (Exception ex)
        {
            // An error mentioning FOREIGN KEY shows the subclass's integrity message, and the grid
            // is not reloaded after any failure.
            if (ex.Message.IndexOf("FOREIGN KEY", StringComparison.OrdinalIgnoreCase) >= 0)
                Outils.Erreur(MessageIntegrite);
            else Outils.Erreur(ex.Message);
            return;
        }
        AfficheTable();
    }

    // Variante pour les tableaux tarifaires : en-tête plus haut.
    protected Syncfusion.WinForms.DataGrid.SfDataGrid TableTarif(int x, int y, int l, int h, params (string colonne, string titre, int largeur, string format, HorizontalAlignment alignement)[] colonnes)
    {
        var t = Table("TABLE", x, y, l, h, colonnes);
        // The taller header height is scaled through EchelleEcran.Px.
        t.HeaderRowHeight = EchelleEcran.Px(42);
        return t;
    }
}
