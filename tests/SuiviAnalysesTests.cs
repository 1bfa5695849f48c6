/*
 * Seeds two accounts, two families with one sub-family each, a simulation and six entries. It then
 * opens the search, the chart analysis, the budget analysis and the operation list, each steered
 * by PERIODE.INI values written before it opens. Attend here asserts the condition once its five
 * seconds are up. Dialogues, at the end, answers modal boxes from a timer and records their text,
 * and it fills save dialogs with a given path. Exported workbooks are read back with ClosedXML,
 * and printed PDFs are located in the temp folder by title and write time.
 */
using System.Data;
using System.Reflection;
using ClosedXML.Excel;
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>
/// Recherche, analyses graphiques, analyse des budgets et liste des opérations, ouvertes comme le menu
/// Traitements les ouvre, sur une base embarquée neuve : deux comptes, des écritures réelles, pointées
/// et de simulation.
/// </summary>
public class SuiviAnalysesTests : DossierEssai
{
    private readonly long _courant, _livret, _loyer, _salaire, _simulation;
    private readonly long _loyerMars, _loyerAvril, _salaireMars, _interets;
    private readonly string _periode;
    /// <summary>
    /// Set one second before the test starts. Only PDFs written after it count, so older printouts
    /// with the same title are ignored.
    /// </summary>
    private readonly DateTime _debut = DateTime.Now.AddSeconds(-1);

    public SuiviAnalysesTests()
    {
        Globales.gnUtilisateur = Convert.ToInt64(Bdd.Valeur("SELECT PECLEUNIK FROM PERSONNE"));
        _periode = Path.Combine(_rep, "PERIODE.INI");
        _courant = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Courant"), ("SOLDEINITIAL", 1000m));
        // The savings account has no opening balance; only the interest entry uses it.
        _livret = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Livret"));
        long maison = Ajoute("FAMILLE", "IDFAMILLE", ("FAMILLE", "Maison"), ("DEPREVTRANS", 1));
        long revenus = Ajoute("FAMILLE", "IDFAMILLE", ("FAMILLE", "Revenus"), ("DEPREVTRANS", 2));
        _loyer = Ajoute("SOUSFAMILLE", "IDSOUSFAMILLE", ("SOUSFAMILLE", "Loyer"), ("IDFAMILLE", maison));
        _salaire = Ajoute("SOUSFAMILLE", "IDSOUSFAMILLE", ("SOUSFAMILLE", "Salaire"), ("IDFAMILLE", revenus));
        _simulation = Ajoute("SIMULATION", "IDSIMULATION", ("NOMSIMULATION", "Projet"));
        // The only entry of the previous year. It counts only in the five-year comparison and in
        // the list's previous balance.
        Ecriture(_courant, new DateTime(2024, 3, 1), 1, 650m, _loyer, "Loyer 2024");
        // This entry is ticked, which the search, the list's deletion and the budget analysis each
        // rely on.
        _loyerMars = Ecriture(_courant, new DateTime(2025, 3, 5), 1, 720m, _loyer, "Loyer mars", pointee: 1);
        _salaireMars = Ecriture(_courant, new DateTime(2025, 3, 25), 2, 2000m, _salaire, "Salaire mars");
        _loyerAvril = Ecriture(_courant, new DateTime(2025, 4, 5), 1, 720m, _loyer, "Loyer avril");
        _interets = Ecriture(_livret, new DateTime(2025, 6, 30), 2, 15.75m, _salaire, "Intérêts");
        // A simulated entry on Courant. It appears only where this simulation is selected.
        Ecriture(_courant, new DateTime(2025, 5, 10), 1, 100m, _loyer, "Acompte", simulation: _simulation);
    }

    private static long Ecriture(long compte, DateTime date, int dc, decimal montant, long sousFamille, string libelle, int pointee = 0, long simulation = 0)
    {
        var v = new Dictionary<string, object> { ["IDCOMPTE"] = compte, ["DC"] = dc, ["MONTANT"] = montant, ["IDSOUSFAMILLE"] = sousFamille, ["LIBELLE"] = libelle, ["POINTEE"] = pointee };
        // The simulation flag and id are set only when a simulation is given; real entries leave
        // both columns alone.
        if (simulation != 0) { v["SIMULATION"] = 1; v["IDSIMULATION"] = simulation; }
        Tresorerie.DateDans(v, date);
        return Bdd.AjouteId("OPERATION", v, "IDOPERATION");
    }

    /// <summary>
    /// Unlike Clic elsewhere, Single also fails when two buttons share the text.
    /// </summary>
    private static void Clique(Form f, string texte) => Tous(f).OfType<Button>().Single(b => b.Text == texte).PerformClick();

    private static DataTable Table(Form f) => (DataTable)Tous(f).OfType<SfDataGrid>().Single().DataSource;

    /// <summary>Laisse tourner la boucle des messages (minuteries, BeginInvoke) jusqu'à ce que la condition tienne.</summary>
    private static void Attend(Func<bool> condition)
    {
        var fin = DateTime.Now.AddSeconds(5);
        while (!condition() && DateTime.Now < fin) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(condition());
    }

    private void Ini(string section, params (string Cle, string Valeur)[] valeurs)
    {
        foreach (var (cle, valeur) in valeurs) Outils.IniEcrit(section, cle, valeur, _periode);
    }

    /// <summary>Le début de l'état PDF que l'aperçu vient d'écrire dans le dossier temporaire, qui est ensuite effacé.</summary>
    private string PdfEcrit(string titre)
    {
        // Single fails if no fresh file, or more than one, matches the title.
        string pdf = Directory.GetFiles(Path.GetTempPath(), titre + " *.pdf").Single(f => File.GetLastWriteTime(f) >= _debut);
        // The first five bytes are read as ASCII to compare with the PDF header.
        string debut = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 5);
        File.Delete(pdf);
        return debut;
    }

    [Fact]
    public void LaRechercheTrouveParTexteOuMontantEtRenvoieLEcritureChoisie()
    {
        // The criterion is stored before the window opens, so it starts already filtered. "LOYER"
        // finds all three rents, listed latest first.
        Fen_Recherche.Memorise("Libelle", "LOYER");
        using var messages = new Dialogues();
        var f = new Fen_Recherche();
        f.Show();
        var lignes = Table(f).Rows.Cast<DataRow>().ToList();
        Assert.Equal(new[] { "Loyer avril", "Loyer mars", "Loyer 2024" }, lignes.Select(r => (string)r["LIBELLE"]));
        // The ticked March rent is shown as "Oui" in the POINTE column.
        Assert.Equal("Oui", lignes[1]["POINTE"]);

        // A ticked entry is not opened.
        var grille = Tous(f).OfType<SfDataGrid>().Single();
        // Row 1 of the view is the March rent, which is ticked.
        grille.SelectedItem = Table(f).DefaultView[1];
        Clique(f, "Voir l'écriture");
        Assert.StartsWith("Vous ne pouvez pas ouvrir une opération pointée.", messages.Vus.Single());

        // Typing restarts the search: an amount alone, written the French way.
        var saisies = Tous(f).OfType<ChampSaisie>().ToList();
        saisies.Single(s => s.Libelle.StartsWith("Libellé")).Valeur = "";
        saisies.Single(s => s.Libelle == "Montant").Valeur = "15,75 €";
        // Changing a field reruns the search through the message loop. Only the interest of 15.75
        // matches.
        Attend(() => Table(f).Rows.Count == 1);
        grille.SelectedItem = Table(f).DefaultView[0];
        Clique(f, "Aller à l'écriture");
        // Going to the entry closes the window with OK and exposes the chosen id.
        Assert.Equal(DialogResult.OK, f.DialogResult);
        Assert.Equal(_interets, f.IdAller);
    }

    [Fact]
    public void UnMontantCopieAvecUnEspaceInsecableEstTrouve()
    {
        var f = new Fen_Recherche();
        f.Show();
        var saisies = Tous(f).OfType<ChampSaisie>().ToList();
        saisies.Single(s => s.Libelle.StartsWith("Libellé")).Valeur = "";
        // With its no-break thousands space, "2 000,00 €" is read as 2000 and finds only the
        // salary.
        saisies.Single(s => s.Libelle == "Montant").Valeur = "2\u00A0000,00 €";
        Attend(() => Table(f).Rows.Count == 1);
        Assert.Equal("Salaire mars", Table(f).Rows.Cast<DataRow>().Single()["LIBELLE"]);
    }

    [Fact]
    public void LesAnalysesGraphiquesSuiventLaPeriodeLesComptesLaSimulationEtLesDouzeMois()
    {
        // Sets the period to the whole year, the simulation list to this simulation, and month 12
        // of that year.
        Ini("LASTVALUES_ANALYSE", ("DATEDEBUT", "20250101"), ("DATEFIN", "20251231"), ("ListeSimul", _simulation.ToString()), ("MOIS", "12"), ("ANNEE", "2025"));
        var f = new Fen_AnalysePeriode(null, null, 0);
        f.Show();
        var graphes = Tous(f).OfType<GrapheBarres>().ToList();
        Assert.Equal(new[] { "Loyer" }, graphes[0].Categories);
        // Expenses on Loyer are 720 + 720 + 100 = 1540. The simulated advance counts because its
        // simulation is listed, and the previous year's rent falls outside the period.
        Assert.Equal(1540m, graphes[0].Series.Single().Montants.Single());
        // Income is the salary of 2000 plus the interest of 15.75.
        Assert.Equal(2015.75m, graphes[1].Series.Single().Montants.Single());

        // Without the savings account, its interest leaves the income chart.
        Tous(f).OfType<CheckedListBox>().Last().SetItemChecked(1, false);
        // The chart refreshes through the message loop; without Livret's 15.75, income falls to
        // 2000.
        Attend(() => graphes[1].Series.Single().Montants.Single() == 2000m);

        // The same period over the last five years: 2024 is the fourth series.
        Clique(f, "Selon période sur les 5 dernières années");
        Assert.Equal(5, graphes[0].Series.Count);
        // Series run oldest first, so the last one is the current period at 1540.
        Assert.Equal(650m, graphes[0].Series[3].Montants.Single());
        Assert.Equal(1540m, graphes[0].Series[4].Montants.Single());

        // The twelve months of a family, ending in December 2025.
        Clique(f, "Sur les 12 mois, par famille / sous-famille");
        var arbre = Tous(f).OfType<TreeView>().Single();
        // The first root's children are the families; selecting Maison redraws the twelve-month
        // charts.
        arbre.SelectedNode = arbre.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "Maison");
        Assert.Equal("03/2025", graphes[4].Categories[2]);
        // The months from March to May carry 720, 720 and the simulated 100; every other month is
        // zero.
        Assert.Equal(new[] { 0m, 0m, 720m, 720m, 100m, 0m, 0m, 0m, 0m, 0m, 0m, 0m }, graphes[4].Series.Single().Montants);
        Assert.Equal("Analyse des recettes de la famille <Maison>", graphes[5].Titre);
    }

    [Fact]
    public void LAnalyseDuBudgetSeCompareAuRealiseEtSExporteEnExcelEtEnPdf()
    {
        long budget = Ajoute("NOMBUDGET", "IDNOMBUDGET", ("NOMBUDGET", "Maison"));
        // Each budget line sets the same amount in all twelve month columns: 700 a month for Loyer
        // as an expense, 2000 for Salaire as income.
        foreach (var (sf, sens, montant) in new[] { (_loyer, 1, 700m), (_salaire, 2, 2000m) })
            Ajoute("BUDGET", "IDBUDGET", new[] { ("IDNOMBUDGET", (object)budget), ("IDSOUSFAMILLE", sf), ("DEPREVTRANS", sens) }
                .Concat("JANVIER FEVRIER MARS AVRIL MAI JUIN JUILLET AOUT SEPTEMBRE OCTOBRE NOVEMBRE DECEMBRE".Split(' ').Select(m => (m, (object)montant))).ToArray());
        // Nothing saved but the year: the only budget is chosen.
        Ini("LASTVALUES_BUDGET", ("ANNEE", "2025"));
        // The save dialog raised by the export is answered with this path.
        using var dialogues = new Dialogues(Path.Combine(_rep, "budget.xlsx"));
        var f = new Fen_AnalyseBudget();
        f.Show();
        var lignes = Table(f).Rows.Cast<DataRow>().ToList();
        // Rows with an empty SOUSFAMILLE follow each sub-family line, and the last of them holds
        // the totals.
        Assert.Equal(new[] { "Loyer", "", "Salaire", "", "" }, lignes.Select(r => (string)r["SOUSFAMILLE"]));
        Assert.Equal(720m, lignes[0]["R3"]);
        // Realised over budgeted for March: 720 / 700 gives 102.857…, shown as 102.9.
        Assert.Equal(102.9m, lignes[0]["P3"]);
        Assert.Equal(8400m, lignes[0]["BT"]);
        // The total combines income of 2015.75 with the two real rents of 720 each. The simulated
        // advance is left out because no simulation is saved for this window.
        Assert.Equal(2015.75m - 1440m, lignes[4]["RT"]);

        Clique(f, "Exporter vers Excel");
        using (var classeur = new XLWorkbook(Path.Combine(_rep, "budget.xlsx")))
        {
            var feuille = classeur.Worksheets.Single();
            // In the sheet, row 1 holds the month headers, data starts on row 3, and the final
            // balance is labelled on row 7.
            Assert.Equal("Mars", feuille.Cell(1, 9).GetString());
            Assert.Equal("Loyer", feuille.Cell(3, 1).GetString());
            Assert.Equal(720, feuille.Cell(3, 10).GetDouble());
            Assert.Equal("Solde total", feuille.Cell(7, 2).GetString());
        }
        Clique(f, "Imprimer");
        Assert.Equal("%PDF-", PdfEcrit("Analyse du budget 2025"));
    }

    [Fact]
    public void LaListeDesOperationsDonneLeSoldeCourantPointeSupprimeEtExporte()
    {
        // Lists Courant from March through May.
        Ini("LASTVALUES_LISTE", ("DATEDEBUT", "20250301"), ("DATEFIN", "20250531"));
        using var dialogues = new Dialogues(Path.Combine(_rep, "liste.xlsx"));
        var f = new Fen_ListeOperations(_courant);
        f.Show();
        // The previous balance is 1000 less the previous year's rent of 650, which gives 350.
        Assert.Contains("350,00", Tous(f).OfType<Label>().Single(l => l.Text.StartsWith("Solde précédent")).Text);
        // Running balances after the March rent (−370): −370 + 2000 = 1630, then 1630 − 720 = 910.
        // The simulated advance is not listed.
        Assert.Equal(new[] { 1630m, 910m }, Table(f).Rows.Cast<DataRow>().Skip(1).Select(r => (decimal)r["SOLDE"]));

        // A click on the box ticks the entry.
        var table = Tous(f).OfType<SfDataGrid>().Single().TableControl;
        // Column 0 of row 2 is the tick box of the April rent. Invoking the grid's click handler
        // ticks it in the base.
        typeof(DataGridView).GetMethod("OnCellMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(table, new object[] { new DataGridViewCellMouseEventArgs(0, 2, 1, 1, new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0)) });
        Assert.Equal(1, Convert.ToInt32(Bdd.Valeur("SELECT POINTEE FROM OPERATION WHERE IDOPERATION = @I", ("@I", _loyerAvril))));

        // Deleting a ticked entry and another: only the other goes.
        table.Rows[0].Selected = table.Rows[1].Selected = true;
        // Row 0 is the ticked March rent and row 1 is the salary; only the salary is deleted.
        Clique(f, "Supprimer les écritures sélectionnées");
        Assert.Contains("1 écriture(s) pointée(s) n'ont pas été supprimées.", dialogues.Vus.Last());
        Assert.Null(Tresorerie.Lit(_salaireMars));
        Assert.NotNull(Tresorerie.Lit(_loyerMars));
        // The flag tells the caller that entries changed.
        Assert.True(f.Modifie);
        // With the salary gone, the balances become −370 and −370 − 720 = −1090.
        Assert.Equal(new[] { -370m, -1090m }, Table(f).Rows.Cast<DataRow>().Select(r => (decimal)r["SOLDE"]));

        Clique(f, "Exporter vers Excel");
        using (var classeur = new XLWorkbook(Path.Combine(_rep, "liste.xlsx")))
        {
            var feuille = classeur.Worksheets.Single();
            // Row 3 of the sheet holds the April rent, with its running balance in column 10.
            Assert.Equal("Loyer avril", feuille.Cell(3, 4).GetString());
            Assert.Equal(-1090, feuille.Cell(3, 10).GetDouble());
        }
        Clique(f, "Imprimer");
        Assert.Equal("%PDF-", PdfEcrit("Liste des opérations Courant"));
    }
}

/// <summary>
/// Répond aux fenêtres modales : Oui aux messages (dont le texte est gardé), et dans le choix d'un fichier à
/// enregistrer, le chemin donné puis le bouton d'enregistrement.
/// </summary>
internal sealed class Dialogues : IDisposable
{
    /// <summary>
    /// A WinForms timer ticks on the UI thread even while a modal dialog runs its own loop, which
    /// is how it answers boxes opened inside PerformClick.
    /// </summary>
    private readonly System.Windows.Forms.Timer _minuterie = new() { Interval = 50 };
    public readonly List<string> Vus = new();

    public Dialogues(string? fichier = null)
    {
        _minuterie.Tick += (_, _) =>
        {
            // The list is copied because answering a form changes OpenForms while it is being
            // enumerated.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                // Mono's message box keeps its text in a private field.
                if (f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) is string texte)
                {
                    Vus.Add(texte);
                    // Setting DialogResult on a modal form ends it, with Yes as the answer.
                    f.DialogResult = DialogResult.Yes;
                    continue;
                }
                var controles = DossierEssai.Tous(f).ToList();
                // Any other modal form is treated as a save dialog: its first editable combo
                // receives the path.
                controles.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fichier;
                // The ampersand is stripped because it only marks the button's access key.
                controles.OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
            }
        };
        _minuterie.Start();
    }

    /// <summary>
    /// Disposing the timer stops it, so no dialog is answered after the using block ends.
    /// </summary>
    public void Dispose() => _minuterie.Dispose();
}
