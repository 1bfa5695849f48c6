/*
 * Opens settings forms and list windows non-modally on a fresh embedded base. Each test fills the
 * ChampSaisie fields by position or by label, presses OK, and reads the record back with SQL. List
 * windows are driven by selecting a grid row through its DataTable and clicking the matching
 * context-menu item. A Messages created before the action collects every text shown, so refusals
 * are asserted by their exact wording while the form stays open and the table stays unchanged.
 */
using System.Data;
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>
/// Les fiches de paramétrage, ouvertes sur une vraie base Firebird embarquée neuve : elles lisent et écrivent
/// l'enregistrement, et refusent ce que leur code refuse.
/// </summary>
public class FichesTests : DossierEssai
{
    public FichesTests()
    {
        // The forms save records on behalf of this user, so it is set before any form opens.
        Globales.gnUtilisateur = Convert.ToInt64(Bdd.Valeur("SELECT PECLEUNIK FROM PERSONNE"));
    }

    private static T Ouvre<T>(T fiche) where T : Form
    {
        // Show rather than ShowDialog, so the test can fill the fields and press OK on the same
        // thread.
        fiche.Show();
        return fiche;
    }

    /// <summary>
    /// Only the form's direct children, in the order of its Controls collection, so the indexes
    /// below depend on that order.
    /// </summary>
    private static List<ChampSaisie> Saisies(Control c) => c.Controls.OfType<ChampSaisie>().ToList();

    /// <summary>
    /// Single throws if the form does not have exactly one direct OK button.
    /// </summary>
    private static void Ok(Form f) => f.Controls.OfType<BoutonCampinGest>().Single(b => b.Text == "OK").PerformClick();

    private static object Lit(string sql, params (string, object)[] p) => Bdd.Valeur(sql, p);

    [Fact]
    public void UnModeDePaiementEstCreePuisModifie()
    {
        var creation = Ouvre(new Fiche_MODEPAIEMENT("Création", 0));
        // The surrounding spaces are dropped before saving, so the stored name is "Virement".
        Saisies(creation)[0].Valeur = "  Virement ";
        Saisies(creation)[1].Valeur = "Virement permanent";
        Ok(creation);
        Assert.Equal(DialogResult.OK, creation.DialogResult);
        // A form opened for creation exposes the id of the row it inserted.
        long id = creation.IdCree;
        Assert.Equal("Virement", Lit("SELECT NOMMODEPAIEMENT FROM MODEPAIEMENT WHERE IDMODEPAIEMENT = @I", ("@I", id)));

        var modif = Ouvre(new Fiche_MODEPAIEMENT("Modif", id));
        Assert.Equal("Virement", Saisies(modif)[0].Valeur);
        Assert.Equal("Virement permanent", Saisies(modif)[1].Valeur);
        Saisies(modif)[0].Valeur = "Virement SEPA";
        Ok(modif);
        Assert.Equal("Virement SEPA", Lit("SELECT NOMMODEPAIEMENT FROM MODEPAIEMENT WHERE IDMODEPAIEMENT = @I", ("@I", id)));
    }

    [Fact]
    public void UnNomVideEstRefuse()
    {
        using var messages = new Messages();
        var fiche = Ouvre(new Fiche_MODEPAIEMENT("Création", 0));
        // A name made only of spaces counts as empty. The form stays open and no row is written.
        Saisies(fiche)[0].Valeur = "   ";
        Ok(fiche);
        Assert.Equal(new[] { "Vous devez donner un nom à ce mode de paiement." }, messages.Vus);
        Assert.True(fiche.Visible);
        Assert.Equal(0, Convert.ToInt32(Lit("SELECT COUNT(*) FROM MODEPAIEMENT")));
    }

    [Fact]
    public void UnNomDeBudgetEstCreePuisModifie()
    {
        var creation = Ouvre(new Fiche_NOMBUDGET("Création", 0));
        Saisies(creation)[0].Valeur = "Budget 2026";
        Saisies(creation)[1].Valeur = "Prévisions";
        Ok(creation);
        long id = creation.IdCree;

        var modif = Ouvre(new Fiche_NOMBUDGET("Modif", id));
        // The second field is read back on reopening, and only the renamed first field changes.
        Assert.Equal("Prévisions", Saisies(modif)[1].Valeur);
        Saisies(modif)[0].Valeur = "Budget 2027";
        Ok(modif);
        Assert.Equal("Budget 2027", Lit("SELECT NOMBUDGET FROM NOMBUDGET WHERE IDNOMBUDGET = @I", ("@I", id)));
    }

    [Fact]
    public void UnCompteGardeSonLogoEtLePerdQuandOnLeRetire()
    {
        // A small PNG built in memory becomes the logo bytes stored directly in the row.
        byte[] logo;
        using (var image = new Bitmap(8, 8))
        using (var flux = new MemoryStream())
        {
            image.Save(flux, System.Drawing.Imaging.ImageFormat.Png);
            logo = flux.ToArray();
        }
        long id = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Banque"), ("SOLDEINITIAL", 10m), ("LOGO", logo));

        var fiche = Ouvre(new Fiche_COMPTE("Modif", id));
        Assert.NotNull(fiche.Controls.OfType<PictureBox>().Single().Image);
        // The third field shows the balance with two decimals and a comma. "1 234,50", with a
        // space for thousands, is saved as 1234.50.
        Assert.Equal("10,00", Saisies(fiche)[2].Valeur);
        Saisies(fiche)[2].Valeur = "1 234,50";
        Ok(fiche);
        // Saving without touching the picture keeps the stored bytes unchanged.
        Assert.Equal(logo, (byte[])Lit("SELECT LOGO FROM COMPTE WHERE IDCOMPTE = @I", ("@I", id)));
        Assert.Equal(1234.50m, Convert.ToDecimal(Lit("SELECT SOLDEINITIAL FROM COMPTE WHERE IDCOMPTE = @I", ("@I", id))));

        var retrait = Ouvre(new Fiche_COMPTE("Modif", id));
        // Retirer clears the picture, so after OK the LOGO column is NULL.
        retrait.Controls.OfType<BoutonValriLin>().Single(b => b.Text == "Retirer").PerformClick();
        Ok(retrait);
        Assert.IsType<DBNull>(Lit("SELECT LOGO FROM COMPTE WHERE IDCOMPTE = @I", ("@I", id)));
    }

    [Fact]
    public void UneFamilleEtUneSousFamilleEnCouleursSontCreees()
    {
        // The third argument is saved as the family's DEPREVTRANS, as the assertion below shows.
        var famille = Ouvre(new Fiche_FAMILLE("Création", 0, 2));
        Saisies(famille)[0].Valeur = "Salaires";
        Ok(famille);
        long idFamille = Convert.ToInt64(Lit("SELECT IDFAMILLE FROM FAMILLE WHERE FAMILLE = 'Salaires'"));
        Assert.Equal(2, Convert.ToInt32(Lit("SELECT DEPREVTRANS FROM FAMILLE WHERE IDFAMILLE = @I", ("@I", idFamille))));
        long mode = Ajoute("MODEPAIEMENT", "IDMODEPAIEMENT", ("NOMMODEPAIEMENT", "Virement"));

        using var messages = new Messages();
        var sf = Ouvre(new Fiche_SOUSFAMILLE("Création", 0, idFamille));
        Saisies(sf)[0].Valeur = "Paie";
        // The last combo on the sub-family form takes the payment mode.
        sf.Controls.OfType<ChampCombo>().Last().Valeur = mode;
        // Without a colour the form says so and opens the colour picker, which is answered with its colour (white).
        Ok(sf);
        Assert.Equal("Choisissez la couleur associée à cette sous-famille !", messages.Vus.Single());
        Assert.True(sf.Visible);
        // The second OK goes through and stores the colour as an integer.
        Ok(sf);
        Assert.Equal(0xFFFFFF, Convert.ToInt32(Lit("SELECT COULTYPE FROM SOUSFAMILLE WHERE SOUSFAMILLE = 'Paie' AND IDFAMILLE = @F", ("@F", idFamille))));
    }

    [Fact]
    public void UneSousFamilleSansFamilleEstRefusee()
    {
        using var messages = new Messages();
        // No family id is given, so saving is refused and SOUSFAMILLE stays empty.
        var sf = Ouvre(new Fiche_SOUSFAMILLE("Création", 0));
        Saisies(sf)[0].Valeur = "Paie";
        Ok(sf);
        Assert.Equal("Choisissez la famille de cette sous-famille.", messages.Vus.Single());
        Assert.Equal(0, Convert.ToInt32(Lit("SELECT COUNT(*) FROM SOUSFAMILLE")));
    }

    /// <summary>
    /// Searches all descendants by label. Single throws if two fields share a label.
    /// </summary>
    private static ChampSaisie Champ(Control f, string libelle) => Tous(f).OfType<ChampSaisie>().Single(c => c.Libelle == libelle);

    /// <summary>Choisit dans la liste d'un tableau la ligne de cet identifiant, puis clique le bouton d'action de ce texte.</summary>
    private static void Action(Form tableau, string action, long id = 0)
    {
        var table = tableau.Controls.OfType<SfDataGrid>().Single();
        // An id of 0 leaves the selection alone, which is how "Nouveau" is reached. Otherwise the
        // row is the one whose first column equals the id.
        if (id != 0)
            table.SelectedItem = ((DataTable)table.DataSource).DefaultView.Cast<DataRowView>().Single(v => Convert.ToInt64(v[0]) == id);
        // The side buttons show blank placeholder icons: the list's context menu names the same actions.
        table.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == action).PerformClick();
    }

    [Fact]
    public void UnModeEncoreEmployeNeSeSupprimePas()
    {
        // The mode is the default of the Loyer sub-family, so deleting it is refused with a
        // message naming that sub-family.
        long mode = Ajoute("MODEPAIEMENT", "IDMODEPAIEMENT", ("NOMMODEPAIEMENT", "Chèque"));
        long famille = Ajoute("FAMILLE", "IDFAMILLE", ("FAMILLE", "Maison"), ("DEPREVTRANS", 1));
        long sf = Ajoute("SOUSFAMILLE", "IDSOUSFAMILLE", ("SOUSFAMILLE", "Loyer"), ("IDFAMILLE", famille), ("IDMODEPAIEMENT", mode), ("COULTYPE", 255));
        using var messages = new Messages();
        var tableau = Ouvre(new Fen_ModePaiementTableau());
        Action(tableau, "Supprimer", mode);
        Assert.StartsWith("Le mode de paiement sélectionné est appliqué par défaut pour la sous-famille Loyer.", messages.Vus.Single());
        // Once nothing uses the mode, deletion asks for confirmation, Messages answers it, and the
        // table empties.
        Bdd.Execute("DELETE FROM SOUSFAMILLE WHERE IDSOUSFAMILLE = @S", ("@S", sf));
        Action(tableau, "Supprimer", mode);
        Assert.Equal("Etes vous certain de vouloir supprimer ce mode de paiement ?", messages.Vus.Last());
        Assert.Equal(0, Convert.ToInt32(Lit("SELECT COUNT(*) FROM MODEPAIEMENT")));
    }

    [Fact]
    public void LaDemoNeCreePasDeTroisiemeBudgetEtUnBudgetSeSupprime()
    {
        long premier = Ajoute("NOMBUDGET", "IDNOMBUDGET", ("NOMBUDGET", "Budget 1"));
        Ajoute("NOMBUDGET", "IDNOMBUDGET", ("NOMBUDGET", "Budget 2"));
        using var messages = new Messages();
        var tableau = Ouvre(new Fen_NomBudgetTableau());
        // Two budgets already exist, so the demo refuses a third before any form opens.
        Action(tableau, "Nouveau");
        Assert.Equal("Vous ne pouvez plus enregistrer dans cette version DEMO.", messages.Vus.Single());
        Action(tableau, "Supprimer", premier);
        // LIST joins the remaining names into one string; a single row gives just "Budget 2".
        Assert.Equal("Budget 2", Lit("SELECT LIST(NOMBUDGET) FROM NOMBUDGET"));
    }

    [Fact]
    public void UnCollaborateurEstCreeAvecSonMotDePasse()
    {
        var fiche = Ouvre(new Fiche_Personne("Création", 0));
        Champ(fiche, "Nom").Valeur = "Marie Durand";
        Champ(fiche, "E-Mail").Valeur = "marie@exemple.fr";
        Ok(fiche);
        long id = Convert.ToInt64(Lit("SELECT PECLEUNIK FROM PERSONNE WHERE NOMPRENOM = 'Marie Durand'"));

        using var messages = new Messages();
        var passe = Ouvre(new FEN_ModifPasse(id));
        Champ(passe, "Nouveau Mot de passe :").Valeur = "secret";
        Champ(passe, "Confirmation Nouveau :").Valeur = "secret2";
        // The two entries differ, so nothing is stored and the form waits for a new attempt.
        Ok(passe);
        Assert.Equal("Les codes saisis ne sont pas les mêmes. Veuillez renouveler l'opération.", messages.Vus.Single());
        Champ(passe, "Nouveau Mot de passe :").Valeur = "secret";
        Champ(passe, "Confirmation Nouveau :").Valeur = "secret";
        Ok(passe);
        // The column holds the result of EmpreinteMotDePasse rather than the typed text, so the
        // test compares against the same function.
        Assert.Equal(Demarrage.EmpreinteMotDePasse("secret"), Lit("SELECT LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", id)));
    }

    [Fact]
    public void LaDemoNeCreePasDeSixiemeCollaborateur()
    {
        // Together with the person already in the base, this makes five collaborators, and
        // "Nouveau" is refused.
        for (int i = 2; i <= 5; i++) Ajoute("PERSONNE", "PECLEUNIK", ("NOMPRENOM", "Collaborateur " + i), ("LOGIN", ""));
        using var messages = new Messages();
        Action(Ouvre(new Fen_PersonneTableau()), "Nouveau");
        Assert.Equal("En version DEMO, vous ne pouvez pas créer plus de 5 collaborateurs.", messages.Vus.Single());
    }

    [Fact]
    public void UnGroupwareGardeSesDroits()
    {
        var fiche = Ouvre(new Fiche_GROUPWARE("Création", 0));
        Champ(fiche, "Nom du Groupware").Valeur = "Saisie";
        // Only this box is ticked, so A_OPERATION is saved as 1 and S_OPERATION as 0.
        Tous(fiche).OfType<CheckBox>().Single(c => c.Text == "Peut créer des écritures (y compris par Copier/Coller)").Checked = true;
        Ok(fiche);
        long id = Convert.ToInt64(Lit("SELECT IDGROUPWARE FROM GROUPWARE WHERE NOMGROUPWARE = 'Saisie'"));
        Assert.Equal(1, Convert.ToInt32(Lit("SELECT A_OPERATION FROM GROUPWARE WHERE IDGROUPWARE = @G", ("@G", id))));
        Assert.Equal(0, Convert.ToInt32(Lit("SELECT S_OPERATION FROM GROUPWARE WHERE IDGROUPWARE = @G", ("@G", id))));

        var modif = Ouvre(new Fiche_GROUPWARE("Modif", id));
        Assert.True(Tous(modif).OfType<CheckBox>().Single(c => c.Text == "Peut créer des écritures (y compris par Copier/Coller)").Checked);
        // Reopening must tick back exactly the one box saved.
        Assert.Equal(1, Tous(modif).OfType<CheckBox>().Count(c => c.Checked));
    }

}
