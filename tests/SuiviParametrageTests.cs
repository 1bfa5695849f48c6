/*
 * Drives the subscription sheet and table, the budget window and an entry's analysis shares on a
 * fresh base, checking the results with SQL. The constructor seeds an account with a zero opening
 * balance, a family, a payment mode and a sub-family using both. Helpers find fields by their
 * Libelle property through reflection, click buttons by caption or by icon position, and commit
 * combo choices the way a user does. A click that opens a modal window blocks inside that window's
 * message loop, so Repond's timer ticks are what reach and answer nested windows.
 */
using System.Data;
using System.Reflection;
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>
/// Abonnements, montants des budgets et postes d'analyse d'une écriture, menés par leurs fenêtres sur une base neuve.
/// </summary>
public class SuiviParametrageTests : DossierEssai
{
    private readonly long _compte, _sf, _mode;

    public SuiviParametrageTests()
    {
        Globales.gnUtilisateur = Convert.ToInt64(Bdd.Valeur("SELECT PECLEUNIK FROM PERSONNE"));
        _compte = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Banque"), ("SOLDEINITIAL", 0m));
        long famille = Ajoute("FAMILLE", "IDFAMILLE", ("FAMILLE", "Maison"), ("DEPREVTRANS", 1));
        _mode = Ajoute("MODEPAIEMENT", "IDMODEPAIEMENT", ("NOMMODEPAIEMENT", "Prélèvement"));
        _sf = Ajoute("SOUSFAMILLE", "IDSOUSFAMILLE", ("SOUSFAMILLE", "Internet"), ("IDFAMILLE", famille), ("IDMODEPAIEMENT", _mode), ("COULTYPE", 255));
    }

    /// <summary>
    /// Shows the form non-modally and returns it, so creation and display fit in one expression.
    /// </summary>
    private static T Ouvre<T>(T f) where T : Form { f.Show(); return f; }

    /// <summary>Le champ (saisie, date, liste) de ce libellé.</summary>
    private static T Champ<T>(Control f, string libelle) where T : Control
        => Tous(f).OfType<T>().Single(c => (string?)typeof(T).GetProperty("Libelle")!.GetValue(c) == libelle);

    /// <summary>
    /// Only BoutonCampinGest buttons are searched, and Single fails on a missing or repeated
    /// caption.
    /// </summary>
    private static void Clic(Control f, string texte) => Tous(f).OfType<BoutonCampinGest>().Single(b => b.Text == texte).PerformClick();

    /// <summary>Le n-ième bouton à icône seule, de haut en bas (les icônes sont des images vierges).</summary>
    private static void ClicIcone(Control f, int n) =>
        Tous(f).OfType<BoutonCampinGest>().Where(b => b.Text == "" && b.Image != null).OrderBy(b => b.Top).ElementAt(n).PerformClick();

    /// <summary>Choisit une ligne comme l'utilisateur (la fenêtre n'écoute que ce choix-là).</summary>
    private static void Choisit(ChampCombo c, object valeur)
    {
        // Setting Valeur alone raises no SelectionChangeCommitted, so the next line raises it
        // through the protected method.
        c.Valeur = valeur;
        typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c.Combo, new object[] { EventArgs.Empty });
    }

    /// <summary>Passe une fois chaque fenêtre modale qui s'ouvre à <paramref name="reponse"/>.</summary>
    private static System.Windows.Forms.Timer Repond(Action<Form> reponse)
    {
        // Forms already answered are kept here, so a modal window still open on later ticks is not
        // answered twice.
        var vues = new HashSet<Form>();
        var minuterie = new System.Windows.Forms.Timer { Interval = 50 };
        minuterie.Tick += (_, _) =>
        {
            // Answered after the tick, so that a window opened by the answer gets its own tick. A window the answer
            // does not expect (a refusal message) is closed, so that the test fails instead of waiting.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && vues.Add(f)).ToList())
                f.BeginInvoke(new Action(() =>
                {
                    // Single inside the answer throws InvalidOperationException when the expected
                    // control is absent; that is how an unexpected window ends up cancelled.
                    try { reponse(f); }
                    catch (InvalidOperationException) { f.DialogResult = DialogResult.Cancel; }
                }));
        };
        minuterie.Start();
        // Callers wrap the timer in using; disposing it stops it once the blocking click has
        // returned.
        return minuterie;
    }

    /// <summary>
    /// Reads the amount of the subscription entry on that date, for example "2027-02-15".
    /// </summary>
    private static decimal Montant(string date) => Convert.ToDecimal(Bdd.Valeur(
        "SELECT MONTANT FROM OPERATION WHERE IDABONNEMENT IS NOT NULL AND DATE_ = @D", ("@D", DateTime.Parse(date))));

    [Fact]
    public void UnAbonnementMensuelCreeSesEcrituresLesModifieLesRaccourcitPuisLesSupprime()
    {
        // "Création" with id 0 opens an empty sheet.
        var fiche = Ouvre(new Fiche_ABONNEMENT("Création", 0));
        Champ<ChampSaisie>(fiche, "Nom de l'abonnement").Valeur = "Box";
        Champ<ChampCombo>(fiche, "Compte").Valeur = _compte;
        Champ<ChampDate>(fiche, "Date de début").Valeur = new DateTime(2027, 1, 15);
        Champ<ChampDate>(fiche, "Date de fin").Valeur = new DateTime(2027, 6, 15);
        Champ<ChampSaisie>(fiche, "Montant").Valeur = "39,99";
        Champ<ChampCombo>(fiche, "Fréquence").Valeur = 11L;
        Champ<ChampCombo>(fiche, "Sous-famille").Valeur = _sf;
        Champ<ChampCombo>(fiche, "Mode de paiement").Valeur = _mode;
        Clic(fiche, "OK");
        long id = Convert.ToInt64(Bdd.Valeur("SELECT IDABONNEMENT FROM ABONNEMENT"));
        // From 15 January to 15 June this gives six monthly entries of 39.99.
        Assert.Equal(6, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM OPERATION WHERE IDABONNEMENT = @A AND MONTANT = 39.99", ("@A", id))));
        // The 15 March entry is pointed, so the change that follows must leave it alone.
        Bdd.Execute("UPDATE OPERATION SET POINTEE = 1 WHERE DATE_ = @D", ("@D", new DateTime(2027, 3, 15)));

        // From 1 February on, 45 on the entries not yet reconciled; the subscription now ends on 15 April.
        var modif = Ouvre(new Fiche_ABONNEMENT("Modif", id));
        Champ<ChampDate>(modif, "Date de fin").Valeur = new DateTime(2027, 4, 15);
        Champ<ChampSaisie>(modif, "Montant").Valeur = "45,00";
        // The answer chooses to apply the change from a specific date, 1 February, on the prompt
        // the OK opens.
        using (Repond(p =>
        {
            Tous(p).OfType<RadioButton>().Single(r => r.Text.StartsWith("Date spécifique")).Checked = true;
            Champ<ChampDate>(p, "Date").Valeur = new DateTime(2027, 2, 1);
            Clic(p, "OK");
        }))
            Clic(modif, "OK");
        // 15 January precedes 1 February and keeps 39.99, 15 February becomes 45, the pointed 15
        // March keeps 39.99, and 15 April becomes 45. May and June fall after the new end, hence
        // four entries.
        Assert.Equal(new[] { 39.99m, 45m, 39.99m, 45m }, new[] { "2027-01-15", "2027-02-15", "2027-03-15", "2027-04-15" }.Select(Montant));
        Assert.Equal(4, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM OPERATION WHERE IDABONNEMENT = @A", ("@A", id))));

        using var messages = new Messages();
        var tableau = Ouvre(new Fen_AbonnementTableau());
        var table = Tous(tableau).OfType<SfDataGrid>().Single();
        // The only subscription is the first row of the table's view.
        table.SelectedItem = ((DataTable)table.DataSource).DefaultView[0];
        table.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Supprimer").PerformClick();
        Assert.StartsWith("Voulez-vous supprimer l'enregistrement?", messages.Vus.Single());
        // Deleting the subscription removed every one of its entries, the pointed one included.
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM OPERATION")));
    }

    [Fact]
    public void DesMontantsDeBudgetSontRecopiesEnregistresEtRelus()
    {
        long annee = Ajoute("NOMBUDGET", "IDNOMBUDGET", ("NOMBUDGET", "Budget 2027"));
        long serre = Ajoute("NOMBUDGET", "IDNOMBUDGET", ("NOMBUDGET", "Budget serré"));
        // The family id comes from the only FAMILLE row, so Loyer sits beside Internet.
        long loyer = Ajoute("SOUSFAMILLE", "IDSOUSFAMILLE", ("SOUSFAMILLE", "Loyer"), ("IDFAMILLE", Bdd.Valeur("SELECT IDFAMILLE FROM FAMILLE")), ("COULTYPE", 255));
        using var messages = new Messages();
        var fen = Ouvre(new Fen_GestionBudget());
        var combo = Champ<ChampCombo>(fen, "Sélectionnez un budget");
        var grille = Tous(fen).OfType<SfDataGrid>().Single();
        DataTable Lignes() => (DataTable)grille.DataSource;

        Choisit(combo, annee);
        // The first icon is clicked twice, which leaves two rows to fill.
        ClicIcone(fen, 0);
        ClicIcone(fen, 0);
        // Both rows still lack a sub-family, so saving is refused with a message.
        Clic(fen, "Enregistrer");
        Assert.StartsWith("Certaines lignes n'ont pas de sous famille sélectionnée.", messages.Vus.Last());
        Lignes().Rows[0]["IDSOUSFAMILLE"] = _sf;
        Lignes().Rows[1]["IDSOUSFAMILLE"] = loyer;
        // Loyer gets 800 in March only, so its year total is 800.
        Lignes().Rows[1]["MARS"] = 800m;
        // January typed in the grid: the window offers to copy it over the twelve months, which is accepted.
        var cases = grille.TableControl;
        // The JANVIER cell of row 0 is edited through the grid's editor, like typing, and messages
        // are pumped for up to 5 seconds until the copy offer appears.
        cases.CurrentCell = cases[cases.Columns.Cast<DataGridViewColumn>().Single(c => c.DataPropertyName == "JANVIER").Index, 0];
        cases.BeginEdit(true);
        cases.EditingControl.Text = "300";
        cases.EndEdit();
        for (var fin = DateTime.Now.AddSeconds(5); DateTime.Now < fin && !messages.Vus.Any(m => m.StartsWith("Mettre ce montant"));)
            Application.DoEvents();
        // Copied over twelve months, 300 gives a year of 3600, with 300 in December.
        Clic(fen, "Enregistrer");

        // The second budget gets one row with 150 in June, so its total is 150.
        Choisit(combo, serre);
        ClicIcone(fen, 0);
        Lignes().Rows[0]["IDSOUSFAMILLE"] = _sf;
        Lignes().Rows[0]["JUIN"] = 150m;
        Clic(fen, "Enregistrer");
        Assert.Equal("Votre budget a bien été sauvegardé.", messages.Vus.Last());

        // Selecting the first budget again reloads it, so its totals are read back as saved.
        Choisit(combo, annee);
        Assert.Equal(new[] { 3600m, 800m }, Lignes().Rows.Cast<DataRow>().Select(r => (decimal)r["TOTALANNEE"]));
        Assert.Equal(300m, Convert.ToDecimal(Bdd.Valeur("SELECT DECEMBRE FROM BUDGET WHERE IDNOMBUDGET = @N AND IDSOUSFAMILLE = @S", ("@N", annee), ("@S", _sf))));
        Assert.Equal(150m, Convert.ToDecimal(Bdd.Valeur("SELECT TOTALANNEE FROM BUDGET WHERE IDNOMBUDGET = @N", ("@N", serre))));
    }

    [Fact]
    public void UnPosteCreeDepuisLEcritureRecoitUnePartPuisLeReste()
    {
        // A 720 debit dated 5 December that has no analysis share yet.
        var v = new Dictionary<string, object> { ["MONTANT"] = 720m, ["LIBELLE"] = "Loyer", ["DC"] = 1, ["IDCOMPTE"] = _compte, ["IDSOUSFAMILLE"] = _sf };
        Tresorerie.DateDans(v, new DateTime(2026, 12, 5));
        long op = Bdd.AjouteId("OPERATION", v, "IDOPERATION");
        var fiche = Ouvre(new Fiche_OPERATION("Modif", op));
        var proposes = new List<string>();
        using (Repond(f =>
        {
            // The post sheet opened from the share window is named and confirmed, so the share can
            // use it.
            if (f is Fiche_POSTE_ANALYSE poste)
            {
                Champ<ChampSaisie>(poste, "Nom").Valeur = "Appartement Lyon";
                Clic(poste, "OK");
                return;
            }
            // The share window's proposed amount and percentage are recorded before anything is
            // changed.
            proposes.Add(Champ<ChampSaisie>(f, "Montant").Valeur + " / " + Champ<ChampSaisie>(f, "Pourcentage").Valeur);
            if (proposes.Count == 1)
            {
                // The first share creates a post, then takes 432, which is 60 % of 720.
                Clic(f, "+");
                Champ<ChampSaisie>(f, "Montant").Valeur = "432";
                Champ<ChampSaisie>(f, "Pourcentage").Valeur = "60";
            }
            else
                Champ<ChampCombo>(f, "Poste d'analyse").Combo.SelectedIndex = 0;
            Clic(f, "OK");
        }))
        {
            // Each "+" on the entry sheet opens one share window.
            Clic(fiche, "+");
            Clic(fiche, "+");
        }
        // The second share is offered what the first one left.
        Assert.Equal(new[] { "720,00 / 100,00", "288,00 / 40,00" }, proposes);
        // One distinct name shows both shares went to the same post.
        Assert.Equal("Appartement Lyon", Bdd.Valeur("SELECT LIST(DISTINCT A.NOMPOSTE) FROM POSTE_ANALYSE_OPERATION P JOIN POSTE_ANALYSE A ON A.IDPOSTE_ANALYSE = P.IDPOSTE_ANALYSE WHERE P.IDOPERATION = @O", ("@O", op)));
        // 432 + 288 = 720, the full entry.
        Assert.Equal(720m, Convert.ToDecimal(Bdd.Valeur("SELECT SUM(MONTANT) FROM POSTE_ANALYSE_OPERATION WHERE IDOPERATION = @O", ("@O", op))));
    }
}
