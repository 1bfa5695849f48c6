/*
 * Builds a dialog that moves entries from one subfamily to another for a chosen set of accounts.
 * The two trees are filled the same way on Load, with three fixed branches, their families, then
 * the subfamilies, and the account list is filled on Load as well. Only subfamily nodes carry an
 * id in their Tag. So Go reads those two Tags and the checked accounts, then runs a single UPDATE.
 * Both trees share one ImageList, and each colour swatch is built once and reused.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Changement de la sous-famille d'un groupe de mouvements.
/// </summary>
public class Fen_ChangeFamille : ZalriTix.Commun.FenetreTitre
{
    // Tables de familles/sous-familles.
    private readonly TreeView TableAncienne;
    private readonly TreeView TableNouvelle;
    private readonly CheckedListBox TABLE_COMPTE;
    /// <summary>
    /// Set only in Go, and only after at least one row was updated; nothing resets it while the
    /// window is open.
    /// </summary>
    public bool Modifie { get; private set; }
    /// <summary>
    /// Shared by both trees, so a swatch created while filling the first tree is found by key when
    /// the second is filled; "vide" is a blank image and swatches use "c" plus the colour type.
    /// </summary>
    private readonly ImageList _pastilles = new ImageList { ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit, ImageSize = new System.Drawing.Size(14, 14) };
    /// <summary>
    /// Bold font for the three branch nodes, disposed when the form closes.
    /// </summary>
    private readonly System.Drawing.Font _gras = new System.Drawing.Font(ZalriTix.Commun.Theme.Police, System.Drawing.FontStyle.Bold);

    public Fen_ChangeFamille() : base("Changer la sous-famille de certaines écritures", 900, 600, redimensionnable: false)
    {
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ZalriTix.Commun.Look.Fond;
        // Branch and family nodes point at this blank image so they reserve the same image slot as
        // subfamily nodes, keeping the labels aligned.
        _pastilles.Images.Add("vide", new System.Drawing.Bitmap(14, 14));
        TableAncienne = Arbre();
        TableNouvelle = Arbre();
        Carte("Ancienne sous-famille", new System.Drawing.Point(14, 44), new System.Drawing.Size(300, 500), TableAncienne);
        Carte("Nouvelle sous-famille", new System.Drawing.Point(324, 44), new System.Drawing.Size(300, 500), TableNouvelle);
        Controls.Add(new Label { Location = new System.Drawing.Point(14, 550), Size = new System.Drawing.Size(610, 36), ForeColor = System.Drawing.Color.FromArgb(91, 107, 125), Text = "Choisissez à gauche la sous-famille à remplacer, à droite la nouvelle, cochez les comptes concernés puis cliquez sur GO." });
        TABLE_COMPTE = new CheckedListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, CheckOnClick = true, IntegralHeight = false, Font = ZalriTix.Commun.Theme.Police };
        var barreComptes = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = System.Drawing.Color.White };
        var toutCocher = new BoutonCampinGest { Text = "Tous", Location = new System.Drawing.Point(10, 6), Size = new System.Drawing.Size(110, 28) };
        var toutDecocher = new BoutonCampinGest { Text = "Aucun", Location = new System.Drawing.Point(128, 6), Size = new System.Drawing.Size(110, 28) };
        new ToolTip().SetToolTip(toutCocher, "Sélectionner tous les comptes");
        new ToolTip().SetToolTip(toutDecocher, "Ne pas sélectionner de compte");
        toutCocher.Click += (s, e) => { for (int i = 0; i < TABLE_COMPTE.Items.Count; i++) TABLE_COMPTE.SetItemChecked(i, true); };
        toutDecocher.Click += (s, e) => { for (int i = 0; i < TABLE_COMPTE.Items.Count; i++) TABLE_COMPTE.SetItemChecked(i, false); };
        barreComptes.Controls.AddRange(new Control[] { toutCocher, toutDecocher });
        // Controls[0] of the returned panel is the white background panel, because Carte adds it
        // before the title label; the button bar docks to its bottom under the list.
        Carte("Pour quels comptes ?", new System.Drawing.Point(634, 44), new System.Drawing.Size(252, 400), TABLE_COMPTE).Controls[0].Controls.Add(barreComptes);
        // Bringing the Fill-docked list to the front makes it docked last, so it takes only the
        // space left above the bottom button bar instead of covering it.
        TABLE_COMPTE.BringToFront();
        var valider = new BoutonCampinGest { Text = "GO", Location = new System.Drawing.Point(634, 470), Size = new System.Drawing.Size(252, 34), Principal = true };
        new ToolTip().SetToolTip(valider, "Lancer le traitement");
        // Any exception from Go is shown by Protege and the window stays open.
        valider.Click += (s, e) => Protege(Go);
        var fermer = new BoutonCampinGest { Text = "Fermer", Location = new System.Drawing.Point(634, 512), Size = new System.Drawing.Size(252, 30) };
        fermer.Click += (s, e) => Close();
        Controls.AddRange(new Control[] { valider, fermer });
        // Each tree runs its own family and subfamily queries, so the database is read twice for
        // the trees.
        Load += (s, e) => Protege(() =>
        {
            RemplitArbre(TableAncienne);
            RemplitArbre(TableNouvelle);
            foreach (DataRow r in ZalriTix.Commun.Bdd.Requete(ZalriTix.Commun.ComptesVisibles.Sql("IDCOMPTE, NOMCOMPTE")).Rows)
                TABLE_COMPTE.Items.Add(new Element { Id = Convert.ToInt64(r["IDCOMPTE"]), Nom = Convert.ToString(r["NOMCOMPTE"])!.Trim() }, false);
        });
        FormClosed += (s, e) => _gras.Dispose();
    }

    /// <summary>
    /// Runs an action, and on any exception restores the default cursor before showing the error,
    /// so a failed step does not leave a wait cursor behind.
    /// </summary>
    private void Protege(Action a)
    {
        try { a(); }
        catch (Exception ex) { Cursor = System.Windows.Forms.Cursors.Default; ZalriTix.Commun.JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }

    // Arbre : un peu plus haut, sans trait de connexion, pastilles de couleur.
    private TreeView Arbre()
    {
        return new TreeView
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            ShowLines = false,
            HideSelection = false,
            FullRowSelect = true,
            ItemHeight = 24,
            Font = ZalriTix.Commun.Theme.Police,
            ImageList = _pastilles,
            Indent = 14,
            ForeColor = ZalriTix.Commun.Theme.Texte,
        };
    }

    // Carte : fond blanc, bordure fine et barre de titre.
    // Renvoie le panneau extérieur pour y ajouter d'autres contrôles figés (barre de boutons).
    private Panel Carte(string titre, System.Drawing.Point position, System.Drawing.Size taille, Control contenu)
    {
        // The frame colour shows through the one-pixel padding around the white panel, which draws
        // the thin border.
        var zone = new Panel { Location = position, Size = taille, BackColor = ZalriTix.Commun.Look.Cadre, Padding = new Padding(1) };
        var fond = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White };
        fond.Controls.Add(contenu);
        zone.Controls.Add(fond);
        // The title label is added after the Fill panel, so it is docked first at the top and the
        // panel fills what remains below it.
        zone.Controls.Add(new Label { Text = titre, Dock = DockStyle.Top, Height = 28, BackColor = ZalriTix.Commun.Look.FondTitre, ForeColor = ZalriTix.Commun.Look.TexteTitre, Font = ZalriTix.Commun.Theme.PoliceTitre, Padding = new Padding(10, 0, 0, 0), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseMnemonic = false });
        Controls.Add(zone);
        return zone;
    }

    private void RemplitArbre(TreeView arbre)
    {
        arbre.BeginUpdate();
        // Trois branches fixes, comme DEPREVTRANS : 1 = Dépenses, 2 = Revenus, 3 = Transferts.
        string[] libelleBranche = { "", "Dépenses", "Revenus", "Transferts" };
        var branches = new TreeNode?[4];
        for (int i = 1; i <= 3; i++)
        {
            branches[i] = new TreeNode(libelleBranche[i]) { NodeFont = _gras, ForeColor = ZalriTix.Commun.Look.TexteTitre, ImageKey = "vide", SelectedImageKey = "vide" };
            arbre.Nodes.Add(branches[i]!);
        }
        var parId = new Dictionary<long, TreeNode>();
        foreach (DataRow r in ZalriTix.Commun.Bdd.Requete("SELECT IDFAMILLE, FAMILLE, DEPREVTRANS FROM FAMILLE ORDER BY " + ZalriTix.Commun.Bdd.Alpha("FAMILLE")).Rows)
        {
            // A null DEPREVTRANS goes to Dépenses.
            int dep = r["DEPREVTRANS"] is DBNull ? 1 : Convert.ToInt32(r["DEPREVTRANS"]);
            // Out-of-range values are also put under Dépenses, for example 0 or 7 become 1.
            if (dep < 1 || dep > 3) dep = 1;
            var noeud = new TreeNode(Convert.ToString(r["FAMILLE"])!.Trim()) { ImageKey = "vide", SelectedImageKey = "vide" };
            branches[dep]!.Nodes.Add(noeud);
            // Maps IDFAMILLE to its node so subfamilies can find their parent; a repeated id keeps
            // the last node.
            parId[Convert.ToInt64(r["IDFAMILLE"])] = noeud;
        }
        foreach (DataRow r in ZalriTix.Commun.Bdd.Requete("SELECT IDSOUSFAMILLE, SOUSFAMILLE, IDFAMILLE, COULTYPE FROM SOUSFAMILLE ORDER BY " + ZalriTix.Commun.Bdd.Alpha("SOUSFAMILLE")).Rows)
        {
            long idF = r["IDFAMILLE"] is DBNull ? 0 : Convert.ToInt64(r["IDFAMILLE"]);
            // A subfamily with a null IDFAMILLE (read as 0) or an unknown family is skipped and
            // cannot be chosen in either tree.
            if (!parId.TryGetValue(idF, out var parent)) continue;
            int coul = r["COULTYPE"] is DBNull ? 0 : Convert.ToInt32(r["COULTYPE"]);
            // One key per colour type, for example COULTYPE 3 gives "c3" and a null gives "c0".
            string cle = "c" + coul;
            if (!_pastilles.Images.ContainsKey(cle)) _pastilles.Images.Add(cle, Pastille(coul));
            // The Tag holds IDSOUSFAMILLE as a long; Go treats any node without a long Tag as no
            // selection.
            parent.Nodes.Add(new TreeNode(Convert.ToString(r["SOUSFAMILLE"])!.Trim()) { Tag = Convert.ToInt64(r["IDSOUSFAMILLE"]), ImageKey = cle, SelectedImageKey = cle });
        }
        arbre.ExpandAll();
        // After ExpandAll, this scrolls back so the first branch is in view.
        if (arbre.Nodes.Count > 0) arbre.Nodes[0].EnsureVisible();
        arbre.EndUpdate();
    }

    // Pastille carrée de la couleur du type, comme dans l'arbre de famille.
    private static System.Drawing.Bitmap Pastille(int coulType)
    {
        var bmp = new System.Drawing.Bitmap(14, 14);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var pinceauFond = new System.Drawing.SolidBrush(ZalriTix.Commun.Tresorerie.Fond(coulType));
        using var pinceauBord = new System.Drawing.Pen(ZalriTix.Commun.Tresorerie.Bord(coulType));
        // An 11 by 11 square at offset 1 inside the 14 by 14 bitmap; the outline covers pixels 1
        // to 12, leaving a margin.
        g.FillRectangle(pinceauFond, 1, 1, 11, 11);
        g.DrawRectangle(pinceauBord, 1, 1, 11, 11);
        return bmp;
    }

    private void Go()
    {
        // Branch and family nodes have no Tag, so selecting them gives 0, as does having no
        // selection.
        long ancienne = TableAncienne.SelectedNode?.Tag is long a ? a : 0;
        long nouvelle = TableNouvelle.SelectedNode?.Tag is long n ? n : 0;
        if (ancienne == 0) { ZalriTix.Commun.Outils.Info("Vous n'avez pas sélectionné une sous- famille à modifier dans la liste de gauche."); return; }
        if (nouvelle == 0) { ZalriTix.Commun.Outils.Info("Vous n'avez pas sélectionné une nouvelle sous-famille dans la liste de droite."); return; }
        if (ancienne == nouvelle) { ZalriTix.Commun.Outils.Info("Vous avez sélectionné la même sous-famille pour la modification des écritures. Cela n'a pas de sens."); return; }
        var comptes = TABLE_COMPTE.CheckedItems.Cast<Element>().Select(e => e.Id).ToList();
        if (comptes.Count == 0) { ZalriTix.Commun.Outils.Info("Vous n'avez pas sélectionné un ou des comptes pour la modification de la sous-famille des écritures."); return; }
        // Ids are written in invariant culture, so accounts 4 and 12 give the list "4,12".
        string idComptes = string.Join(",", comptes.Select(c => c.ToString(CultureInfo.InvariantCulture)));
        // Only entries of the checked accounts that are currently in the old subfamily change. nbModifiees
        // is the number of rows updated.
        int nbModifiees = ZalriTix.Commun.Bdd.Execute(
            "UPDATE OPERATION SET IDSOUSFAMILLE = @N WHERE IDSOUSFAMILLE = @A AND IDCOMPTE IN (" + idComptes + ")",
            ("@N", nouvelle), ("@A", ancienne));
        // When nothing matched, Modifie stays unchanged.
        if (nbModifiees == 0) { ZalriTix.Commun.Outils.Info("Aucune écriture existe pour la sous-famille sélectionnée sur le(s) compte(s) sélectionné(s)."); return; }
        Modifie = true;
        // The count picks the singular or plural wording, for example 1 gives "écriture a été
        // modifiée".
        ZalriTix.Commun.Outils.Info("La modification des écritures s'est bien déroulée." + Environment.NewLine + Environment.NewLine + nbModifiees + (nbModifiees == 1 ? " écriture a été modifiée." : " écritures ont été modifiées."));
    }

    // Élément de la liste de comptes : le texte seul s'affiche, l'identifiant voyage à part.
    private sealed class Element
    {
        public long Id;
        public string Nom = "";
        /// <summary>
        /// The CheckedListBox displays this text.
        /// </summary>
        public override string ToString() { return Nom; }
    }
}
