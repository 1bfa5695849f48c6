/*
 * Drives the main window through its real controls over a new folder base, and checks both what
 * the screen shows and what reaches the base or the INI files. The constructor creates one
 * account, a payment mode and three families with their sub-families. Ecriture then adds entries
 * to them by sub-family name. Ouvre shows Fen_Demarrage, Menu and Bouton fire clicks, and Pendant
 * wraps any action that opens modal windows, so messages are answered and other forms are filled.
 * Protected handlers are reached by reflection with the Prive flags, and tests that change a
 * static setting put it back themselves.
 */
using System.ComponentModel;
using System.Reflection;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>
/// La fenêtre principale, ouverte comme Program.Main l'ouvre : l'arbre des familles, les statistiques du mois,
/// les options d'affichage, les automatismes du menu ? et le mot de passe du collaborateur connecté.
/// </summary>
public class AffichageTests : DossierEssai
{
    /// <summary>
    /// Instance and non-public together reach the protected OnMouseDown, OnMouseClick and OnOpening
    /// methods of the WinForms controls.
    /// </summary>
    private const BindingFlags Prive = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Keys of rows made in the constructor; _maison and _loyer also build tree node keys, as "F"
    /// or "S" followed by the key.
    /// </summary>
    private readonly long _compte, _maison, _loyer, _travaux;

    public AffichageTests()
    {
        // The connected user is whichever PERSONNE row the query returns first, so the window
        // opens with that person's rights.
        Globales.gnUtilisateur = Convert.ToInt64(Bdd.Valeur("SELECT PECLEUNIK FROM PERSONNE"));
        _compte = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Courant"), ("SOLDEINITIAL", 1000m));
        long mode = Ajoute("MODEPAIEMENT", "IDMODEPAIEMENT", ("NOMMODEPAIEMENT", "Virement"));
        // Maison and Voiture get type 1 and Mouvements gets type 3; Epargne, under type 3, only
        // shows in the statistics once transfers are included.
        _maison = Famille("Maison", 1);
        _loyer = SousFamille("Loyer", _maison, mode);
        _travaux = SousFamille("Travaux", _maison, mode);
        // Carburant and Epargne are discarded here because Ecriture only ever finds them again by
        // name.
        _ = SousFamille("Carburant", Famille("Voiture", 1), mode);
        _ = SousFamille("Epargne", Famille("Mouvements", 3), mode);
    }

    /// <summary>
    /// DEPREVTRANS holds the family type; a family added from node R3 gets 3, as the first test
    /// asserts.
    /// </summary>
    private static long Famille(string nom, int type) => Ajoute("FAMILLE", "IDFAMILLE", ("FAMILLE", nom), ("DEPREVTRANS", type));

    /// <summary>
    /// Every sub-family shares the one payment mode and the same COULTYPE value.
    /// </summary>
    private static long SousFamille(string nom, long famille, long mode) =>
        Ajoute("SOUSFAMILLE", "IDSOUSFAMILLE", ("SOUSFAMILLE", nom), ("IDFAMILLE", famille), ("IDMODEPAIEMENT", mode), ("COULTYPE", 0xFF8000));

    /// <summary>
    /// Entries always go to the single test account; dc defaults to 1, the side the plan sums in
    /// DemarrageFenetresTests count as expenses, and pointee is stored as 1 or 0.
    /// </summary>
    private void Ecriture(DateTime jour, string sousFamille, decimal montant, int dc = 1, bool pointee = false)
    {
        // LIBELLE repeats the sub-family name so Libelles can tell rows apart; the sub-family is
        // looked up by name, so names made in the constructor must stay distinct.
        var r = new Dictionary<string, object> { ["IDCOMPTE"] = _compte, ["MONTANT"] = montant, ["DC"] = dc, ["LIBELLE"] = sousFamille,
            ["IDSOUSFAMILLE"] = Bdd.Valeur("SELECT IDSOUSFAMILLE FROM SOUSFAMILLE WHERE SOUSFAMILLE = @S", ("@S", sousFamille)), ["POINTEE"] = pointee ? 1 : 0 };
        // The day goes in through Tresorerie.DateDans instead of a direct column assignment, so
        // the row carries its date the way the application writes it.
        Tresorerie.DateDans(r, jour);
        Bdd.Ajoute("OPERATION", r);
    }

    private static Fen_Demarrage Ouvre()
    {
        var f = new Fen_Demarrage();
        f.Show();
        // Attend(300) gives the shown window time to finish its start-up work before any control
        // is read.
        Attend(300);
        return f;
    }

    /// <summary>
    /// Reads a key from an INI file in the test folder _rep and gives "" when the key is absent.
    /// </summary>
    private string Ini(string fichier, string section, string cle) => Outils.IniLit(section, cle, "", Path.Combine(_rep, fichier));

    /// <summary>
    /// Lance l'action en répondant aux fenêtres modales qu'elle ouvre : chaque message est noté puis validé (Oui),
    /// toute autre fenêtre est remplie par <paramref name="remplit"/>, une fois. Renvoie les messages vus.
    /// </summary>
    private static List<string> Pendant(Action action, Action<Form> remplit = null)
    {
        // Disposed when Pendant returns, so answering covers only the action; Vus is still read
        // after the action ends.
        using var reponses = new Messages(remplit);
        action();
        return reponses.Vus;
    }

    /// <summary>
    /// Single fails the test if no field, or more than one, carries the label.
    /// </summary>
    private static void Saisit(Form f, string libelle, string valeur) => Tous(f).OfType<ChampSaisie>().Single(c => c.Libelle == libelle).Valeur = valeur;

    private static void Bouton(Form f, string texte) => Tous(f).OfType<BoutonCampinGest>().Single(b => b.Text == texte).PerformClick();

    /// <summary>Clic droit sur un nœud de l'arbre, puis une option du menu qui s'ouvre.</summary>
    private static void Menu(TreeView arbre, string nom, string option)
    {
        // Nodes.Find matches node keys, not their text, and with true it searches every level.
        var noeud = arbre.Nodes.Find(nom, true).Single();
        // EnsureVisible scrolls the node into view, so its Bounds point inside the visible tree.
        noeud.EnsureVisible();
        // Raises the tree's OnMouseDown by reflection with a right-button press 4 pixels inside
        // the node's bounds, the event a user's right-click on that node produces.
        typeof(Control).GetMethod("OnMouseDown", Prive)!.Invoke(arbre, new object[] { new MouseEventArgs(MouseButtons.Right, 1, noeud.Bounds.X + 4, noeud.Bounds.Y + 4, 0) });
        var menu = arbre.ContextMenuStrip;
        // OnOpening runs the menu's Opening handlers without showing the menu, so the items they
        // set up exist before one is clicked by its text.
        typeof(ToolStripDropDown).GetMethod("OnOpening", Prive)!.Invoke(menu, new object[] { new CancelEventArgs() });
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == option).PerformClick();
    }

    [Fact]
    public void LesFamillesSeGerentDepuisLArbre()
    {
        // One entry on Loyer makes it a used sub-family, which blocks its deletion until the entry
        // is moved.
        Ecriture(DateTime.Today, "Loyer", 650m);
        var f = Ouvre();
        // TableFAMSSFAM is a private field of the form, read through Champ.
        var arbre = Champ<TreeView>(f, "TableFAMSSFAM");

        // A family added from the Transferts branch is a transfer family.
        Pendant(() => Menu(arbre, "R3", "Ajouter famille"), fiche => { Saisit(fiche, "Famille", "Virements"); Bouton(fiche, "OK"); });
        Assert.Equal(3, Convert.ToInt32(Bdd.Valeur("SELECT DEPREVTRANS FROM FAMILLE WHERE FAMILLE = 'Virements'")));
        Assert.Contains("Virements", arbre.Nodes.Find("R3", false).Single().Nodes.Cast<TreeNode>().Select(n => n.Text));

        // Both refusals come back from one Pendant, in order: the family first, then the
        // sub-family.
        var refus = Pendant(() =>
        {
            Menu(arbre, "F" + _maison, "Supprimer famille sélectionnée");
            Menu(arbre, "S" + _loyer, "Supprimer sous-famille sélectionnée");
        });
        // Maison still holds Loyer and Travaux, hence the refusal.
        Assert.StartsWith("Cette famille contient des sous-familles.", refus[0]);
        Assert.Equal("Cette sous-famille a déjà été utilisée pour des écritures. Vous ne pouvez pas la supprimer.", refus[1]);

        var vus = Pendant(() => Menu(arbre, "S" + _loyer, "Changer la sous-famille des écritures"), fenetre =>
        {
            // Both trees have three levels (a root, the families, then the sub-families), and the
            // two SelectMany steps reach the sub-family nodes.
            Champ<TreeView>(fenetre, "TableAncienne").SelectedNode = Champ<TreeView>(fenetre, "TableAncienne").Nodes.Cast<TreeNode>()
                .SelectMany(n => n.Nodes.Cast<TreeNode>()).SelectMany(n => n.Nodes.Cast<TreeNode>()).Single(n => n.Text == "Loyer");
            Champ<TreeView>(fenetre, "TableNouvelle").SelectedNode = Champ<TreeView>(fenetre, "TableNouvelle").Nodes.Cast<TreeNode>()
                .SelectMany(n => n.Nodes.Cast<TreeNode>()).SelectMany(n => n.Nodes.Cast<TreeNode>()).Single(n => n.Text == "Travaux");
            // Item 0 is the only account; it is ticked so the move applies to it.
            Champ<CheckedListBox>(fenetre, "TABLE_COMPTE").SetItemChecked(0, true);
            // GO performs the move and reports it in a message; Fermer closes the form so
            // Pendant's action can end.
            Bouton(fenetre, "GO");
            Bouton(fenetre, "Fermer");
        });
        // The one Loyer entry of 650 now sits on Travaux, and the main grid shows the change.
        Assert.EndsWith("1 écriture a été modifiée.", vus.Single());
        Assert.Equal("Travaux", Champ<GrilleTresorerie>(f, "_grille").Operations.Single().SousFamille);

        // No longer used, the sub-family goes once confirmed.
        Assert.Equal("Etes vous certain de vouloir supprimer cette sous-famille ?", Pendant(() => Menu(arbre, "S" + _loyer, "Supprimer sous-famille sélectionnée")).Single());
        // Messages answered the confirmation with Oui, so the row is gone from the base and the
        // node from the tree.
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM SOUSFAMILLE WHERE IDSOUSFAMILLE = @S", ("@S", _loyer))));
        Assert.Empty(arbre.Nodes.Find("S" + _loyer, true));
    }

    [Fact]
    public void LesStatistiquesDuMoisVontDesSousFamillesAuxFamilles()
    {
        // The screen reopens on March 2026, as PERIODE.INI left it.
        Outils.IniEcrit("LASTVALUES", "MOIS", "03", Path.Combine(_rep, "PERIODE.INI"));
        Outils.IniEcrit("LASTVALUES", "ANNEE", "2026", Path.Combine(_rep, "PERIODE.INI"));
        // The January Loyer entry of 500 counts only in the cumulative graph; the three March
        // entries make up the month.
        Ecriture(new DateTime(2026, 1, 10), "Loyer", 500m);
        Ecriture(new DateTime(2026, 3, 5), "Loyer", 650m);
        Ecriture(new DateTime(2026, 3, 7), "Carburant", 40m);
        Ecriture(new DateTime(2026, 3, 8), "Epargne", 300m);
        var f = Ouvre();
        var grille = Champ<GrilleTresorerie>(f, "_grille");
        // Index 0 is the month graph and index 2 the cumulative one, as the sums show: 650 against
        // 500 + 650 = 1150.
        var graphes = Champ<GrapheBarres[]>(f, "_graphesStats");
        // Renders a graph as "category=amount" pairs from its single series, with amounts rounded
        // to whole units by "0".
        string Barres(int i) => string.Join(" ", graphes[i].Categories.Zip(graphes[i].Series.Single().Montants, (c, m) => c + "=" + m.ToString("0")));

        // A click on the grid's bottom band, the statistics zone.
        typeof(Control).GetMethod("OnMouseClick", Prive)!.Invoke(grille, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 20, grille.ClientSize.Height - 5, 0) });
        Assert.True(Champ<Panel>(f, "_stats").Visible);
        // By default Epargne, under the type 3 family, is left out, and the bars run from the
        // largest amount down.
        Assert.Equal("Loyer=650 Carburant=40", Barres(0));
        Assert.Equal("Loyer=1150 Carburant=40", Barres(2));

        // With this switch off, the transfer sub-family comes in between 650 and 40, and "0" is
        // written under SansTransferts in PERIODE.INI.
        Champ<InterrupteurBascule>(f, "Int_StatsTransferts").Checked = false;
        Assert.Equal("Loyer=650 Epargne=300 Carburant=40", Barres(0));
        Assert.Equal("0", Ini("PERIODE.INI", "LASTVALUES_ANALYSE", "SansTransferts"));

        // BT_StatsBas groups by family: Maison adds up Loyer's 1150 (Travaux has no entries), and
        // Mouvements stays in because the switch is still off.
        Champ<BoutonCampinGest>(f, "BT_StatsBas").PerformClick();
        Assert.Equal("Maison=1150 Mouvements=300 Voiture=40", Barres(2));
        // Two presses of BT_StatsHaut bring the grid back into view.
        Champ<BoutonCampinGest>(f, "BT_StatsHaut").PerformClick();
        Champ<BoutonCampinGest>(f, "BT_StatsHaut").PerformClick();
        Assert.True(grille.Visible);
    }

    /// <summary>
    /// Grid labels, which Ecriture sets to the sub-family name.
    /// </summary>
    private static IEnumerable<string> Libelles(Fen_Demarrage f) => Champ<GrilleTresorerie>(f, "_grille").Operations.Select(o => o.Libelle);

    [Fact]
    public void LesOptionsDAffichageFiltrentLaGrilleEtSeRetrouventALaReouverture()
    {
        // Only the Loyer entry is pointed.
        Ecriture(DateTime.Today, "Loyer", 650m, pointee: true);
        Ecriture(DateTime.Today, "Travaux", 90m);
        var f = Ouvre();
        // Setting Checked applies each option at once, with no button press.
        Champ<InterrupteurBascule>(f, "Int_Pointe").Checked = true;
        Champ<InterrupteurBascule>(f, "Int_Reperes").Checked = false;
        Champ<InterrupteurBascule>(f, "Int_Franches").Checked = true;
        // Only the pointed Loyer entry remains in the grid.
        Assert.Equal(new[] { "Loyer" }, Libelles(f));
        Assert.False(Champ<GrilleTresorerie>(f, "_grille").Reperes);
        Assert.True(Tresorerie.CouleursFranches);
        // Closing raises exactly one message, which Pendant answers.
        Assert.Single(Pendant(f.Close));

        // The static is cleared by hand, so the reopened window can only show franc colours on if
        // it reloads the setting.
        Tresorerie.CouleursFranches = false;
        var g = Ouvre();
        Assert.True(Champ<InterrupteurBascule>(g, "Int_Pointe").Checked);
        Assert.Equal(new[] { "Loyer" }, Libelles(g));
        // Both the switch and the grid's Reperes must be off.
        Assert.False(Champ<InterrupteurBascule>(g, "Int_Reperes").Checked || Champ<GrilleTresorerie>(g, "_grille").Reperes);
        Assert.True(Champ<InterrupteurBascule>(g, "Int_Franches").Checked && Tresorerie.CouleursFranches);
        // Static state outlives the test, so it is put back for the next one.
        Tresorerie.CouleursFranches = false;
    }

    [Fact]
    public void LesAutomatismesSAnnulentDepuisLeMenu()
    {
        // LOGINAUTO.ini in the test folder holds the automatic login user and, under TOAST, the
        // messages option set to 1.
        Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", Globales.gnUtilisateur.ToString(), Path.Combine(_rep, "LOGINAUTO.ini"));
        Outils.IniEcrit("LOGINAUTO", "TOAST", "1", Path.Combine(_rep, "LOGINAUTO.ini"));
        // As the folder choice leaves them when its automatic opening is ticked.
        Dossiers.DossierAuto = Globales.DossierStocké = "Essai";
        var f = Ouvre();
        // Three private menu items: automatic login, automatic folder, and the messages option
        // whose text follows its state.
        var connexion = Champ<ToolStripMenuItem>(f, "Menu_AnnuleAutomatisme");
        var dossier = Champ<ToolStripMenuItem>(f, "Menu_AnnuleAutomatismeDossier");
        var messages = Champ<ToolStripMenuItem>(f, "ANNULE_TOASTS");
        Assert.True(connexion.Enabled && dossier.Enabled);
        Assert.StartsWith("Faire apparaître", messages.Text);

        // Each click raises one message, three in all, each answered by Pendant.
        Assert.Equal(3, Pendant(() => { connexion.PerformClick(); dossier.PerformClick(); messages.PerformClick(); }).Count);
        Assert.Equal("0", Ini("LOGINAUTO.ini", "LOGINAUTO", "LOGINAUTO"));
        Assert.Equal("0", Ini("LOGINAUTO.ini", "LOGINAUTO", "TOAST"));
        // Concatenating both values proves that both are empty.
        Assert.Equal("", Dossiers.DossierAuto + Globales.DossierStocké);
        Assert.False(connexion.Enabled || dossier.Enabled);
        Assert.StartsWith("Ne pas faire apparaître", messages.Text);

        // At the next start nothing is left to cancel.
        var g = Ouvre();
        // The second window reads the cleared settings when it opens, so both items start
        // disabled.
        Assert.False(Champ<ToolStripMenuItem>(g, "Menu_AnnuleAutomatisme").Enabled || Champ<ToolStripMenuItem>(g, "Menu_AnnuleAutomatismeDossier").Enabled);
    }

    /// <summary>
    /// The LOGIN column holds the password hash; Empreinte reads it for the connected user.
    /// </summary>
    private static object Empreinte() => Bdd.Valeur("SELECT LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", Globales.gnUtilisateur));

    [Fact]
    public void MonMotDePasseSeSaisitParLaBarreDEtatPuisSeChangeParLeMenu()
    {
        var f = Ouvre();
        // Case3 is a status bar label; clicking it with no password yet shows a message, then the
        // password form.
        var vus = Pendant(() => Champ<ToolStripStatusLabel>(f, "Case3").PerformClick(), fenetre =>
        {
            Saisit(fenetre, "Nouveau Mot de passe :", "secret");
            Saisit(fenetre, "Confirmation Nouveau :", "secret");
            Bouton(fenetre, "OK");
        });
        Assert.StartsWith("Vous n'avez pas encore de mot de passe.", vus.Single());
        // The stored value is Demarrage.EmpreinteMotDePasse of the typed text, not the text
        // itself.
        Assert.Equal(Demarrage.EmpreinteMotDePasse("secret"), Empreinte());

        var parametrage = (ToolStripMenuItem)f.MainMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Paramétrage");
        // The fill runs once for one form, so both attempts happen in the same window: the first
        // OK, with a wrong old password, is refused with a message, and the second succeeds.
        vus = Pendant(() => parametrage.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Modifier mon mot de passe...").PerformClick(), fenetre =>
        {
            Saisit(fenetre, "Ancien Mot de passe :", "faux");
            Saisit(fenetre, "Nouveau Mot de passe :", "nouveau");
            Saisit(fenetre, "Confirmation Nouveau :", "nouveau");
            Bouton(fenetre, "OK");
            Saisit(fenetre, "Ancien Mot de passe :", "secret");
            Bouton(fenetre, "OK");
        });
        Assert.StartsWith("L'ancien Mot de passe saisi n'est pas correct.", vus.Single());
        // Only the second attempt changed the stored hash.
        Assert.Equal(Demarrage.EmpreinteMotDePasse("nouveau"), Empreinte());
    }
}
