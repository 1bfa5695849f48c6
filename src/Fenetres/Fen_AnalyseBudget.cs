/*
 * Shows, for one chosen budget and year, each sub-family's budget against its actual amount month
 * by month and for the whole year, with the percentage achieved. The controls on the left pick the
 * year, budget, analysis post, sources and accounts, and any change calls Calcule. Calcule asks
 * AnalyseBudget.Calcule for the lines, keeps them in _lignes, and copies them into a DataTable
 * whose column names match the grid's mapping names. The grid is styled row by row from the hidden
 * TYPE column. Export and print both work from that state, and the selections are read from
 * PERIODE.INI on Load and written back on closing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;
using static ZalriTix.Commun.Analyses;
using static ZalriTix.Commun.Tresorerie;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using Color = System.Drawing.Color;

namespace ZalriTix.Fenetres;

/// <summary>
/// Compare, par sous-famille, le budget et le réalisé de chaque mois et
/// de l'année, avec le pourcentage de réalisation.
/// </summary>
public class Fen_AnalyseBudget : FenetreTitre
{
    /// <summary>
    /// Background fills for the total-expense, total-income and balance rows, chosen by FondDe and
    /// used by both the grid and the printed report.
    /// </summary>
    private static readonly Color FondDepenses = Color.FromArgb(251, 228, 230);
    private static readonly Color FondRevenus = Color.FromArgb(223, 236, 250);
    private static readonly Color FondSolde = Color.FromArgb(224, 243, 228);
    /// <summary>
    /// BandeMois shades every second month and BandeTotal the yearly total, in the grid columns and
    /// in the printed cells alike.
    /// </summary>
    private static readonly Color BandeMois = Color.FromArgb(244, 246, 249);
    private static readonly Color BandeTotal = Color.FromArgb(255, 248, 225);
    /// <summary>
    /// Text colours that StyleCellule applies to percentage cells.
    /// </summary>
    private static readonly Color Rouge = Color.FromArgb(198, 40, 40);
    private static readonly Color Vert = Color.FromArgb(46, 125, 50);

    /// <summary>
    /// Short month labels used only by the printed report's header row, indexed 0 to 11.
    /// </summary>
    private static readonly string[] Abreges = { "Janv.", "Févr.", "Mars", "Avril", "Mai", "Juin", "Juil.", "Août", "Sept.", "Oct.", "Nov.", "Déc." };

    private readonly Label LIB_Annee;
    private readonly ChampCombo Combo_NOMBUDGET;
    private readonly ChampCombo Combo_IDPoste;
    private readonly CheckedListBox TABLE_SIMULATION;
    private readonly CheckedListBox TABLE_COMPTE;
    private readonly Syncfusion.WinForms.DataGrid.SfDataGrid Table_AnalyseBudget;

    /// <summary>
    /// Displayed year, written to LIB_Annee by Calcule.
    /// </summary>
    private int _annee;
    /// <summary>
    /// Starts true so that the selection events fired while the form is built and Initialise fills
    /// the lists do not call Calcule; Initialise clears it once every control is filled, and
    /// CocheComptes sets it again during bulk checking.
    /// </summary>
    private bool _remplit = true;
    /// <summary>
    /// Lines from the last calculation, shared by the grid, the export guard and the printed
    /// report.
    /// </summary>
    private List<AnalyseBudget.Ligne> _lignes = new();
    /// <summary>
    /// Settings file in the data folder, read by Initialise and written by Sauve under the
    /// LASTVALUES_BUDGET section.
    /// </summary>
    private string FichierPeriode => Path.Combine(Globales.RepDossier, "PERIODE.INI");

    public Fen_AnalyseBudget() : base("Analyse des budgets", 1240, 720, redimensionnable: false)
    {
        _annee = DateTime.Today.Year;

        BoutonsTitre(plein: true, minimiser: true);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Look.Fond;

        var zone = new Panel { Location = new Point(14, 44), Size = new Size(240, 662), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom, BackColor = Look.Fond };
        Controls.Add(zone);

        // Each Carte call builds a titled frame in the left column and hands back its white inner
        // panel through fond.
        Carte("Année", 0, 0, 240, 82, zone, out var anneeFond);
        var bMoins = new BoutonCampinGest { Text = "‹", Font = new Font("Segoe UI", 13f), Location = new Point(12, 12), Size = new Size(34, 32) };
        var bPlus = new BoutonCampinGest { Text = "›", Font = new Font("Segoe UI", 13f), Location = new Point(192, 12), Size = new Size(34, 32) };
        LIB_Annee = new Label { Location = new Point(48, 12), Size = new Size(142, 32), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = Look.TexteTitre };
        // The decrement stops once the year reaches 1583, and the increment has no bound here.
        // Each change recalculates at once.
        bMoins.Click += (s, e) => Protege(() => { if (_annee > 1583) { _annee--; Calcule(); } });
        bPlus.Click += (s, e) => Protege(() => { _annee++; Calcule(); });
        anneeFond.Controls.AddRange(new Control[] { bMoins, LIB_Annee, bPlus });

        Carte("Quel budget ?", 0, 92, 240, 72, zone, out var budgetFond);
        Combo_NOMBUDGET = new ChampCombo { Libelle = "", LargeurLibelle = 0, Location = new Point(10, 8), Size = new Size(218, 26) };
        // Selections made while the lists are being filled are ignored, because _remplit is still
        // true then.
        Combo_NOMBUDGET.SelectionLigne += (s, e) => { if (!_remplit) Protege(Calcule); };
        budgetFond.Controls.Add(Combo_NOMBUDGET);

        Carte("Quel poste d'analyse ?", 0, 174, 240, 72, zone, out var posteFond);
        Combo_IDPoste = new ChampCombo { Libelle = "", LargeurLibelle = 0, Location = new Point(10, 8), Size = new Size(218, 26) };
        Combo_IDPoste.SelectionLigne += (s, e) => { if (!_remplit) Protege(Calcule); };
        posteFond.Controls.Add(Combo_IDPoste);

        Carte("Consultation de ?", 0, 256, 240, 160, zone, out var natureFond);
        TABLE_SIMULATION = new CheckedListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, CheckOnClick = true, IntegralHeight = false, Font = Theme.Police };
        // ItemCheck fires before the check state changes, so the call is posted with BeginInvoke
        // to run Calcule after the new state is in CheckedItems.
        TABLE_SIMULATION.ItemCheck += (s, e) => { if (!_remplit) BeginInvoke(new Action(() => Protege(Calcule))); };
        natureFond.Controls.Add(TABLE_SIMULATION);

        // The accounts card is anchored to the bottom, so it stretches with the left column when
        // the window is resized.
        Carte("Pour quels comptes ?", 0, 426, 240, 236, zone, out var comptesFond).Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom;
        TABLE_COMPTE = new CheckedListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, CheckOnClick = true, IntegralHeight = false, Font = Theme.Police };
        TABLE_COMPTE.ItemCheck += (s, e) => { if (!_remplit) BeginInvoke(new Action(() => Protege(Calcule))); };

        var comptesBas = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = Color.White };
        var bTous = new BoutonCampinGest { Text = "Tous", Location = new Point(10, 6), Size = new Size(104, 28) };
        var bAucun = new BoutonCampinGest { Text = "Aucun", Location = new Point(124, 6), Size = new Size(104, 28) };
        bTous.Click += (s, e) => Protege(() => CocheComptes(true));
        bAucun.Click += (s, e) => Protege(() => CocheComptes(false));
        comptesBas.Controls.AddRange(new Control[] { bTous, bAucun });

        comptesFond.Controls.Add(TABLE_COMPTE);
        comptesFond.Controls.Add(comptesBas);
        // The last docked control in the collection is laid out first. Bringing the list to the
        // front makes it fill what remains after the bottom button bar has taken its 40 pixels.
        TABLE_COMPTE.BringToFront();

        // Grille ------------------------------------------------------
        Table_AnalyseBudget = new SfDataGrid
        {
            Name = "Table_AnalyseBudget",
            Location = new Point(266, 44),
            Size = new Size(960, 620),
            AutoGenerateColumns = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            FrozenColumnCount = 2
        };
        // Columns and the stacked header are added between BeginInit and EndInit so the grid
        // applies them in one pass.
        Table_AnalyseBudget.BeginInit();

        // The two label columns stay frozen, so they remain visible while the 39 numeric columns
        // scroll.
        Table_AnalyseBudget.Columns.Add(new GridTextColumn { MappingName = "SOUSFAMILLE", HeaderText = "Sous-famille", Width = 160 });
        Table_AnalyseBudget.Columns.Add(new GridTextColumn { MappingName = "MOUVEMENT", HeaderText = "Dépense ou revenu", Width = 110 });

        var rangMois = new StackedHeaderRow();

        // Thirteen groups of three columns are built. Month m gives B, R and P followed by m, and
        // m = 13 gives BT, RT and PT; for example, March gives B3, R3 and P3. These names must
        // match the DataTable that Calcule builds.
        for (int m = 1; m <= 13; m++)
        {
            string t = m == 13 ? "T" : m.ToString();
            // Even months get BandeMois, the total gets BandeTotal, and odd months keep the
            // default background.
            Color? fond = m == 13 ? BandeTotal : (m % 2 == 0 ? BandeMois : null);

            foreach (var (prefixe, libelle, largeur, format) in new[]
            {
                ("B", "Budget", 82, "N2"),
                ("R", "Réalisé", 82, "N2"),
                ("P", "%", 52, "N1")
            })
            {
                var col = new GridNumericColumn
                {
                    MappingName = prefixe + t,
                    HeaderText = libelle,
                    Width = largeur,
                    Format = format,
                    CellStyle = { HorizontalAlignment = HorizontalAlignment.Right }
                };
                if (fond != null) col.CellStyle.BackColor = fond.Value;
                Table_AnalyseBudget.Columns.Add(col);
            }

            // Each stacked header spans the three columns of its month, or of the year total for m
            // = 13.
            rangMois.StackedColumns.Add(new StackedColumn
            {
                ChildColumns = $"B{t},R{t},P{t}",
                HeaderText = m == 13 ? "Total de l'année" : PlanTresorerie.NomsMois[m - 1]
            });
        }

        // Hidden column holding the row type as an int, read by TypeDe to choose row and cell
        // styles.
        Table_AnalyseBudget.Columns.Add(new GridTextColumn { MappingName = "TYPE", HeaderText = "TYPE", Visible = false });

        Table_AnalyseBudget.StackedHeaderRows.Add(rangMois);
        Table_AnalyseBudget.EndInit();

        // Sorting and filtering are turned off after the theme is applied, because the row order
        // built by AnalyseBudget includes total and balance rows that must stay in place.
        Theme.StyleTable(Table_AnalyseBudget, false);
        Table_AnalyseBudget.AllowSorting = false;
        Table_AnalyseBudget.AllowFiltering = false;
        Table_AnalyseBudget.QueryRowStyle += StyleLigne;
        Table_AnalyseBudget.QueryCellStyle += StyleCellule;

        Controls.Add(Table_AnalyseBudget);

        var boutonExcel = new BoutonCampinGest
        {
            Text = "Exporter vers Excel",
            Location = new Point(266, 674),
            Size = new Size(160, 30),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        boutonExcel.Click += (s, e) => Protege(() =>
        {
            // The check uses _lignes rather than the grid, so an empty result from the last
            // Calcule blocks the export.
            if (_lignes.Count == 0)
            {
                Outils.Info("Il n'y a pas de données dans votre table.");
                return;
            }
            // The file title combines the budget name shown in the combo with the current year.
            ExportExcel.ExporteAvecChoix(Table_AnalyseBudget, "Analyse du budget " + Combo_NOMBUDGET.Combo.Text + " " + _annee);
        });

        var bImprimer = new BoutonCampinGest
        {
            Text = "Imprimer",
            Location = new Point(434, 674),
            Size = new Size(120, 30),
            Principal = true,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        bImprimer.Click += (s, e) => Protege(() =>
        {
            // With no lines there is nothing to print, so the user is told and the preview does
            // not open.
            if (_lignes.Count == 0)
            {
                Outils.Info("Il n'y a pas de données dans votre table.");
                return;
            }
            // The report gets the same _lignes list as the grid, so both show the result of the
            // last Calcule.
            Impression.Apercu(this, new EtatAnalyseBudget(Combo_NOMBUDGET.Combo.Text, _annee, _lignes), "Analyse du budget " + _annee);
        });

        Controls.AddRange(new Control[] { boutonExcel, bImprimer });

        // The lists are filled on Load rather than in the constructor, and the selections are
        // saved when the form closes; both run inside Protege.
        Load += (s, e) => Protege(Initialise);
        FormClosing += (s, e) => Protege(Sauve);
    }

    /// <summary>
    /// Runs an action and turns any exception into a displayed error report, so a failing event
    /// handler does not end the window. The cursor is reset first because the exception may have
    /// come from inside a wait-cursor section.
    /// </summary>
    private void Protege(Action a)
    {
        try
        {
            a();
        }
        catch (Exception exception)
        {
            Cursor = Cursors.Default;
            JournalErreurs.Affiche(exception, "Une erreur est survenue dans la fenêtre");
        }
    }

    /// <summary>
    /// Builds a bordered card: the outer panel's 1-pixel padding shows Look.Cadre as a frame. The
    /// fill panel is added before the title label so that the label, added last, docks to the top
    /// first and the fill takes the rest. The frame is returned so callers can adjust it.
    /// </summary>
    private static Panel Carte(string titre, int x, int y, int l, int h, Control parent, out Panel fond)
    {
        var cadre = new Panel { Location = new Point(x, y), Size = new Size(l, h), BackColor = Look.Cadre, Padding = new Padding(1) };
        fond = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        cadre.Controls.Add(fond);
        cadre.Controls.Add(new Label { Text = titre, Dock = DockStyle.Top, Height = 28, BackColor = Look.FondTitre, ForeColor = Look.TexteTitre, Font = Theme.PoliceTitre, Padding = new Padding(10, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false });
        parent.Controls.Add(cadre);
        return cadre;
    }

    // Initialisation, sauvegarde -------------------------------------

    private void Initialise()
    {
        // The window opens maximised whatever its constructed size.
        WindowState = FormWindowState.Maximized;

        // Every saved value is read as a trimmed string, with an empty string when the key is
        // absent.
        string Lit(string cle) => Outils.IniLit("LASTVALUES_BUDGET", cle, "", FichierPeriode).Trim();

        // A saved year is used only when it parses and lies strictly between 1583 and 3000;
        // otherwise the current year set in the constructor stays.
        if (int.TryParse(Lit("ANNEE"), out int a) && a > 1583 && a < 3000) _annee = a;

        Combo_NOMBUDGET.Remplit(Bdd.Requete($"SELECT IDNOMBUDGET, NOMBUDGET FROM NOMBUDGET ORDER BY {Bdd.Alpha("NOMBUDGET")}"), "NOMBUDGET", "IDNOMBUDGET");
        // A missing or non-numeric saved budget becomes 0, which leads to the fallback below.
        Combo_NOMBUDGET.Valeur = long.TryParse(Lit("BUDGET"), out long b) ? b : 0;
        // If the saved budget is not found, the first budget is selected: the list has no blank
        // first row, so index 1 would skip it (and a single budget would leave the grid empty).
        if (Combo_NOMBUDGET.ValeurId == 0 && Combo_NOMBUDGET.Combo.Items.Count > 0) Combo_NOMBUDGET.Combo.SelectedIndex = 0;

        // A "<Aucun>" row with id 0 is inserted at the top, so choosing no analysis post is an
        // ordinary selection whose ValeurId is 0.
        var postes = Bdd.Requete($"SELECT IDPOSTE_ANALYSE, NOMPOSTE FROM POSTE_ANALYSE ORDER BY {Bdd.Alpha("NOMPOSTE")}");
        var aucun = postes.NewRow();
        aucun["IDPOSTE_ANALYSE"] = 0L;
        aucun["NOMPOSTE"] = "<Aucun>";
        postes.Rows.InsertAt(aucun, 0);
        Combo_IDPoste.Remplit(postes, "NOMPOSTE", "IDPOSTE_ANALYSE", null);
        Combo_IDPoste.Valeur = long.TryParse(Lit("IDPoste"), out long p) ? p : 0;
        // If the saved post no longer exists, the combo is set back to the "<Aucun>" row.
        if (Combo_IDPoste.Valeur == null || Combo_IDPoste.Valeur is DBNull) Combo_IDPoste.Valeur = 0L;

        // Non-numeric entries in ListeSimul become 0, which matches no simulation id.
        var sims = Lit("ListeSimul").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => long.TryParse(x, out long n) ? n : 0).ToHashSet();
        // Id 0 stands for real entries. They are checked unless AFFICHEREELLES is exactly "0", so
        // they are also checked when the key has never been written.
        TABLE_SIMULATION.Items.Add(new Element { Id = 0, Nom = "Écritures réelles" }, Lit("AFFICHEREELLES") != "0");
        foreach (DataRow l in Bdd.Requete($"SELECT IDSIMULATION, NOMSIMULATION FROM SIMULATION ORDER BY {Bdd.Alpha("NOMSIMULATION")}").Rows)
        {
            long id = Convert.ToInt64(l["IDSIMULATION"]);
            TABLE_SIMULATION.Items.Add(new Element { Id = id, Nom = Convert.ToString(l["NOMSIMULATION"])?.Trim() ?? "" }, sims.Contains(id));
        }

        string liste = Lit("ListeCompte");
        // An empty ListeCompte checks every account. Sauve writes ";" when none is checked: that
        // is not empty, yet it splits into no ids, so every account comes back unchecked.
        var cochesInit = liste.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => long.TryParse(x, out long n) ? n : 0).ToHashSet();
        foreach (DataRow l in Bdd.Requete(ComptesVisibles.Sql("IDCOMPTE, NOMCOMPTE")).Rows)
        {
            long id = Convert.ToInt64(l["IDCOMPTE"]);
            TABLE_COMPTE.Items.Add(new Element { Id = id, Nom = Convert.ToString(l["NOMCOMPTE"])?.Trim() ?? "" }, liste == "" || cochesInit.Contains(id));
        }

        // Event handling is turned on only after every list holds its saved state, and one Calcule
        // then fills the grid.
        _remplit = false;
        Calcule();
    }

    private void Sauve()
    {
        // With no data folder there is no path for PERIODE.INI, so nothing is saved.
        if (Globales.RepDossier == "") return;
        void Ecrit(string cle, string v) => Outils.IniEcrit("LASTVALUES_BUDGET", cle, v, FichierPeriode);

        Ecrit("ANNEE", _annee.ToString());
        Ecrit("BUDGET", Combo_NOMBUDGET.ValeurId.ToString());
        Ecrit("IDPoste", Combo_IDPoste.ValeurId.ToString());
        var simuls = Coches(TABLE_SIMULATION);
        // Id 0 is kept out of ListeSimul and stored as the AFFICHEREELLES flag, as Initialise
        // expects.
        Ecrit("ListeSimul", string.Join(";", simuls.Where(id => id != 0)));
        Ecrit("AFFICHEREELLES", simuls.Contains(0) ? "1" : "0");
        var comptes = Coches(TABLE_COMPTE);
        Ecrit("ListeCompte", comptes.Count == 0 ? ";" : string.Join(";", comptes));
    }

    /// <summary>
    /// Ids of the checked items, in list order. Every item in both lists is an Element.
    /// </summary>
    private static List<long> Coches(CheckedListBox l) => l.CheckedItems.Cast<Element>().Select(e => e.Id).ToList();

    private void CocheComptes(bool coche)
    {
        // _remplit stays set while each item is checked, so the ItemCheck handler posts no
        // recalculation per item. The finally block clears it even if checking fails, and then a
        // single Calcule runs.
        _remplit = true;
        try
        {
            for (int i = 0; i < TABLE_COMPTE.Items.Count; i++) TABLE_COMPTE.SetItemChecked(i, coche);
        }
        finally
        {
            _remplit = false;
        }
        Calcule();
    }

    // Calcul et affichage -------------------------------------------

    private void Calcule()
    {
        // Nothing is calculated while the lists are being filled.
        if (_remplit) return;
        Cursor = Cursors.WaitCursor;
        try
        {
            LIB_Annee.Text = _annee.ToString();

            // Id 0 in the simulation list selects real entries; the other checked ids are
            // simulations.
            var simuls = Coches(TABLE_SIMULATION);

            var criteres = new Criteres
            {
                Comptes = Coches(TABLE_COMPTE),
                IdPoste = Combo_IDPoste.ValeurId,
                Filtre = new Filtre
                {
                    Reelles = simuls.Contains(0),
                    Simulations = simuls.Where(id => id != 0).ToList()
                }
            };

            // Replaces the shared line list before the table is rebuilt, so export and print
            // follow the latest selection even if filling the grid fails.
            _lignes = AnalyseBudget.Calcule(Combo_NOMBUDGET.ValeurId, _annee, criteres);

            // The table is rebuilt with the same column names as the grid columns.
            var t = new DataTable();
            t.Columns.Add("SOUSFAMILLE", typeof(string));
            t.Columns.Add("MOUVEMENT", typeof(string));

            for (int m = 1; m <= 13; m++)
            {
                string mois = m == 13 ? "T" : m.ToString();
                t.Columns.Add("B" + mois, typeof(decimal));
                t.Columns.Add("R" + mois, typeof(decimal));
                t.Columns.Add("P" + mois, typeof(decimal));
            }
            t.Columns.Add("TYPE", typeof(int));

            foreach (var l in _lignes)
            {
                var r = t.NewRow();
                r["SOUSFAMILLE"] = l.SousFamille;
                r["MOUVEMENT"] = l.Mouvement;
                r["TYPE"] = (int)l.Type;
                // Index 12 maps to the T columns and takes the yearly totals; indexes 0 to 11 take
                // month i + 1.
                for (int i = 0; i < 13; i++)
                {
                    string mois = i == 12 ? "T" : (i + 1).ToString();
                    decimal b = i == 12 ? l.TotalBudget : l.Budget[i];
                    decimal realise = i == 12 ? l.TotalRealise : l.Realise[i];
                    r["B" + mois] = b;
                    r["R" + mois] = realise;
                    // When Pourcentage gives no value, DBNull is stored, so the cell shows empty
                    // and StyleCellule leaves it uncoloured.
                    decimal? p = AnalyseBudget.Ligne.Pourcentage(b, realise);
                    r["P" + mois] = p.HasValue ? p.Value : DBNull.Value;
                }
                t.Rows.Add(r);
            }

            // Assigning a new table redraws the grid and fires the style queries again for every
            // row.
            Table_AnalyseBudget.DataSource = t;
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    // Le type de ligne est rangé dans la colonne invisible TYPE ; on le lit là.
    private static AnalyseBudget.TypeLigne TypeDe(object? donnees)
        => donnees is DataRowView v && v.Row["TYPE"] is int i ? (AnalyseBudget.TypeLigne)i : AnalyseBudget.TypeLigne.Depense;

    /// <summary>
    /// Only the two total rows and the balance row get a fill; detail lines keep the grid's default
    /// style.
    /// </summary>
    private static Color? FondDe(AnalyseBudget.TypeLigne t) => t switch
    {
        AnalyseBudget.TypeLigne.TotalDepenses => FondDepenses,
        AnalyseBudget.TypeLigne.TotalRevenus => FondRevenus,
        AnalyseBudget.TypeLigne.Solde => FondSolde,
        _ => null
    };

    /// <summary>
    /// Only data rows are styled, so header rows keep the theme. Total and balance rows get their
    /// fill and bold text.
    /// </summary>
    private void StyleLigne(object? sender, QueryRowStyleEventArgs e)
    {
        if (e.RowType != RowType.DefaultRow) return;
        var fond = FondDe(TypeDe(e.RowData));
        if (fond == null) return;
        e.Style.BackColor = fond.Value;
        e.Style.Font.Bold = true;
    }

    private void StyleCellule(object? sender, QueryCellStyleEventArgs e)
    {
        // Only percentage columns holding a decimal are coloured, and empty percentages are
        // skipped.
        if (e.Column is not { } c || !c.MappingName.StartsWith("P") || e.DataRow?.RowData is not DataRowView v || v.Row[c.MappingName] is not decimal p) return;

        switch (TypeDe(v))
        {
            // For an expense, going over the budget is shown in red: 120 is red and 100 or less is
            // green. For income, falling short is red: 80 is red and 100 or more is green. Total
            // and balance rows are not coloured.
            case AnalyseBudget.TypeLigne.Depense: e.Style.TextColor = p > 100 ? Rouge : Vert; break;
            case AnalyseBudget.TypeLigne.Revenu: e.Style.TextColor = p < 100 ? Rouge : Vert; break;
        }
    }

    /// <summary>
    /// Item shown in both check lists. ToString gives the displayed name, and Coches reads Id.
    /// </summary>
    private sealed class Element
    {
        public long Id;
        public string Nom = "";
        public override string ToString() => Nom;
    }

    // Export et impression ------------------------------------------

    private sealed class EtatAnalyseBudget(string budget, int annee, List<AnalyseBudget.Ligne> lignes) : IDocument
    {
        /// <summary>
        /// Document title for the PDF, built from the budget name and the year.
        /// </summary>
        public DocumentMetadata GetMetadata() => new() { Title = "Analyse du budget " + budget + " " + annee, Creator = "SELVIVIATRESORERIE" };
        public DocumentSettings GetSettings() => DocumentSettings.Default;

        /// <summary>
        /// Converts a colour to "#RRGGBB"; for example, BandeTotal (255, 248, 225) becomes
        /// "#FFF8E1".
        /// </summary>
        private static string Hex(Color c) => "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        /// <summary>
        /// Amounts are printed with no decimals and thousands grouping from the BlocEtat.Fr
        /// culture; for example, 1234.56 prints as 1235 with that culture's group separator.
        /// </summary>
        private static string N0(decimal v) => v.ToString("#,##0", BlocEtat.Fr);

        public void Compose(IDocumentContainer document)
        {
            document.Page(page =>
            {
                // A4 landscape with a 5.5-point font, so the 41 columns fit across one page.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(6, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(5.5f));

                page.Header().PaddingBottom(4).Row(r =>
                {
                    r.RelativeItem().Text("Analyse du budget « " + budget + " » pour l'année " + annee).Bold().FontSize(12);
                    r.ConstantItem(70).AlignRight().Text(DateTime.Today.ToString("dd/MM/yyyy")).FontSize(7);
                });

                page.Content().Table(t =>
                {
                    // Two label columns, then three columns for each of the 13 periods, 41 in
                    // total; the budget and actual columns are wider than the percentage column.
                    t.ColumnsDefinition(c => { c.RelativeColumn(3.2f); c.RelativeColumn(1.8f); for (int j = 0; j < 13; j++) { c.RelativeColumn(1.25f); c.RelativeColumn(1.25f); c.RelativeColumn(0.8f); } });

                    t.Header(h =>
                    {
                        // The two label cells span both header rows, so the month row and the
                        // sub-label row only fill the 39 numeric columns.
                        h.Cell().RowSpan(2).Background("#335273").Padding(1.5f).Text("Sous-famille").Bold().FontColor("#FFFFFF");
                        h.Cell().RowSpan(2).Background("#335273").Padding(1.5f).Text("Mouvement").Bold().FontColor("#FFFFFF");

                        for (int m = 0; m < 13; m++)
                        {
                            h.Cell().ColumnSpan(3).Background("#335273").BorderLeft(0.5f).BorderColor("#FFFFFF").Padding(1.5f).AlignCenter().Text(m == 12 ? "Année" : Abreges[m]).Bold().FontColor("#FFFFFF");
                        }

                        for (int m = 0; m < 13; m++)
                        {
                            foreach (string libelle in new[] { "Budget", "Réalisé", "%" })
                            {
                                h.Cell().Background("#4A6A8F").Padding(1.5f).AlignRight().Text(libelle).FontColor("#FFFFFF");
                            }
                        }
                    });

                    // Per-line state read by the local functions below; each loop pass sets it
                    // before emitting that line's cells.
                    Color? fond = null;
                    bool gras = false;

                    // Le fond alterné : une bande par mois, le total à part ;
                    // les lignes de total gardent leur propre fond.
                    IContainer Cellule(int m = -1)
                    {
                        var c = t.Cell().BorderBottom(0.3f).BorderColor("#D3DCE6");
                        // A row fill takes priority over the column bands. Otherwise m = 12 gets
                        // BandeTotal and odd indexes (February, April, and so on) get BandeMois,
                        // matching the grid's even months. The default m = -1 gets no band.
                        Color? bande = fond ?? (m == 12 ? BandeTotal : (m >= 0 && m % 2 == 1) ? BandeMois : (Color?)null);
                        return (bande == null ? c : c.Background(Hex(bande.Value))).Padding(1.5f);
                    }

                    void Donne(string s)
                    {
                        // Label cells use the default m = -1, so they are never banded.
                        var texte = Cellule().Text(s);
                        if (gras) texte.Bold();
                    }

                    void DonneMontant(int m, string s)
                    {
                        var texte = Cellule(m).AlignRight().Text(s);
                        if (gras) texte.Bold();
                    }

                    foreach (var l in lignes)
                    {
                        fond = FondDe(l.Type);
                        // Only rows with a fill, the totals and the balance, are printed in bold.
                        gras = fond.HasValue;
                        Donne(l.SousFamille);
                        Donne(l.Mouvement);
                        for (int m = 0; m < 13; m++)
                        {
                            decimal b = m == 12 ? l.TotalBudget : l.Budget[m];
                            decimal realise = m == 12 ? l.TotalRealise : l.Realise[m];
                            decimal? p = AnalyseBudget.Ligne.Pourcentage(b, realise);

                            DonneMontant(m, N0(b));
                            DonneMontant(m, N0(realise));
                            // Percentages print as whole numbers, and a missing percentage leaves
                            // the cell empty.
                            DonneMontant(m, p.HasValue ? p.Value.ToString("0", BlocEtat.Fr) : "");
                        }
                    }
                });

                // The footer prints the current page and the page count on each page.
                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span("Page ");
                    x.CurrentPageNumber();
                    x.Span(" / ");
                    x.TotalPages();
                });
            });
        }
    }
}
