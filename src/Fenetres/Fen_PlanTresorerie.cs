/*
 * A cash-flow plan window with three controls on the left. They are a year picker, a checked list
 * of what to consult (real entries as id 0, then each simulation), and a checked list of accounts.
 * Every change calls Calcule, which turns the checked items into account ids and a
 * Tresorerie.Filtre. It then rebinds the grid to the DataTable that Table builds from
 * PlanTresorerie.Calcule. The lists are filled on Load. _remplit keeps their check events from
 * recalculating during filling and bulk checking.
 */
using System.Data;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Plan de trésorerie de l'année (PlanTresorerie.Calcule) : solde précédent, dépenses et revenus
/// par sous-famille et par mois, leurs totaux et le solde de fin de mois, pour les comptes et
/// les écritures (réelles, simulations) cochés.
/// </summary>
public class Fen_PlanTresorerie : FenetreTitre
{
    /// <summary>
    /// Row backgrounds used by StyleLigne: pink for expense totals, blue for income totals, and
    /// green for both balance lines.
    /// </summary>
    static readonly Color FondDepenses = Color.FromArgb(251, 228, 230);
    static readonly Color FondRevenus = Color.FromArgb(223, 236, 250);
    static readonly Color FondSolde = Color.FromArgb(224, 243, 228);

    readonly Label LIB_Annee;
    readonly CheckedListBox TABLE_SIMULATION;
    readonly CheckedListBox TABLE_COMPTE;
    readonly SfDataGrid Table_Plan;
    /// <summary>
    /// Starts at the current year. The year buttons change it, and Calcule writes it into
    /// LIB_Annee.
    /// </summary>
    int _annee = DateTime.Today.Year;
    /// <summary>Vrai pendant le remplissage des listes : leurs événements ne recalculent rien.</summary>
    bool _remplit = true;

    public Fen_PlanTresorerie() : base("Plan de trésorerie", 1240, 720, false)
    {
        BoutonsTitre(true, true);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Look.Fond;

        var zone = new Panel { Location = new Point(14, 44), Size = new Size(240, 662), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom, BackColor = Look.Fond };
        Controls.Add(zone);
        var annee = Carte("Année", 0, 0, 240, 82, zone);
        var bMoins = new BoutonCampinGest { Text = "‹", Location = new Point(12, 12), Size = new Size(34, 32) };
        var bPlus = new BoutonCampinGest { Text = "›", Location = new Point(192, 12), Size = new Size(34, 32) };
        LIB_Annee = new Label { Location = new Point(48, 12), Size = new Size(142, 32), TextAlign = ContentAlignment.MiddleCenter, Font = Theme.PoliceTitre, ForeColor = Look.TexteTitre };
        // The lower bound is 1583: from 1584 the button goes down to 1583 and then does nothing.
        // There is no upper bound.
        bMoins.Click += (s, e) => { if (_annee > 1583) { _annee--; Calcule(); } };
        bPlus.Click += (s, e) => { _annee++; Calcule(); };
        annee.Controls.AddRange(new Control[] { bMoins, LIB_Annee, bPlus });

        TABLE_SIMULATION = Liste(Carte("Consultation de ?", 0, 92, 240, 170, zone));
        var comptes = Carte("Pour quels comptes ?", 0, 272, 240, 390, zone);
        // comptes is the inner white panel, so its Parent is the framed card. Anchoring the card
        // to the bottom lets the account list grow with the window.
        comptes.Parent.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom;
        TABLE_COMPTE = Liste(comptes);
        var bas = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = Color.White };
        var bTous = new BoutonCampinGest { Text = "Tous", Location = new Point(10, 6), Size = new Size(104, 28) };
        var bAucun = new BoutonCampinGest { Text = "Aucun", Location = new Point(124, 6), Size = new Size(104, 28) };
        bTous.Click += (s, e) => CocheComptes(true);
        bAucun.Click += (s, e) => CocheComptes(false);
        bas.Controls.AddRange(new Control[] { bTous, bAucun });
        comptes.Controls.Add(bas);
        // The list was added before the docked bottom bar. Bringing it to the front makes WinForms
        // dock the bar first, so the Fill list takes only the space left above it.
        TABLE_COMPTE.BringToFront();

        Table_Plan = new SfDataGrid
        {
            Name = "Table_Plan", Location = new Point(266, 44), Size = new Size(960, 662), AutoGenerateColumns = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, FrozenColumnCount = 2
        };
        // Columns are declared by hand and bound by MappingName to the DataTable that Table
        // builds. The first two stay frozen while the months scroll.
        Table_Plan.Columns.Add(new GridTextColumn { MappingName = "SOUSFAMILLE", HeaderText = "Sous-famille", Width = 160 });
        Table_Plan.Columns.Add(new GridTextColumn { MappingName = "MOUVEMENT", HeaderText = "Mouvement", Width = 130 });
        // There are thirteen numeric columns with two decimals. M1 to M12 take their titles from
        // PlanTresorerie.NomsMois[m - 1], and M13 is titled Total.
        for (int m = 1; m <= 13; m++)
            Table_Plan.Columns.Add(new GridNumericColumn
            {
                MappingName = "M" + m, HeaderText = m == 13 ? "Total" : PlanTresorerie.NomsMois[m - 1], Width = 90, Format = "N2",
                CellStyle = { HorizontalAlignment = HorizontalAlignment.Right }
            });
        Table_Plan.Columns.Add(new GridTextColumn { MappingName = "TYPE", HeaderText = "TYPE", Visible = false });
        Theme.StyleTable(Table_Plan, false);
        Table_Plan.AllowSorting = false;
        Table_Plan.QueryRowStyle += StyleLigne;
        Controls.Add(Table_Plan);

        Load += (s, e) => Initialise();
    }

    /// <summary>
    /// Builds a titled card. An outer panel with Padding(1) leaves a one-pixel Look.Cadre frame
    /// around a white fill panel, with the title label docked on top. The method returns the white
    /// panel, so callers put content inside the frame and reach the card through Parent.
    /// </summary>
    static Panel Carte(string titre, int x, int y, int l, int h, Control parent)
    {
        var cadre = new Panel { Location = new Point(x, y), Size = new Size(l, h), BackColor = Look.Cadre, Padding = new Padding(1) };
        var fond = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        cadre.Controls.Add(fond);
        cadre.Controls.Add(new Label { Text = titre, Dock = DockStyle.Top, Height = 28, BackColor = Look.FondTitre, ForeColor = Look.TexteTitre, Font = Theme.PoliceTitre, Padding = new Padding(10, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft });
        parent.Controls.Add(cadre);
        return fond;
    }

    CheckedListBox Liste(Panel fond)
    {
        var l = new CheckedListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, CheckOnClick = true, IntegralHeight = false, Font = Theme.Police };
        // ItemCheck comes before the new state: the calculation waits until it is applied.
        l.ItemCheck += (s, e) => { if (!_remplit) BeginInvoke(new Action(Calcule)); };
        fond.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// The real-entries item gets id 0 and is checked. Simulations follow, sorted by name and
    /// unchecked. Every account from ComptesVisibles is checked. _remplit, true since construction,
    /// drops to false only once all items are in.
    /// </summary>
    void Initialise()
    {
        WindowState = FormWindowState.Maximized;
        TABLE_SIMULATION.Items.Add(new Element { Id = 0, Nom = "Écritures réelles" }, true);
        foreach (DataRow r in Bdd.Requete("SELECT IDSIMULATION, NOMSIMULATION FROM SIMULATION ORDER BY " + Bdd.Alpha("NOMSIMULATION")).Rows)
            TABLE_SIMULATION.Items.Add(new Element { Id = Convert.ToInt64(r["IDSIMULATION"]), Nom = Convert.ToString(r["NOMSIMULATION"]).Trim() }, false);
        foreach (DataRow r in Bdd.Requete(ComptesVisibles.Sql("IDCOMPTE, NOMCOMPTE")).Rows)
            TABLE_COMPTE.Items.Add(new Element { Id = Convert.ToInt64(r["IDCOMPTE"]), Nom = Convert.ToString(r["NOMCOMPTE"]).Trim() }, true);
        _remplit = false;
        Calcule();
    }

    void CocheComptes(bool coche)
    {
        // With the flag set, each SetItemChecked in the loop triggers no calculation. The finally
        // block clears the flag even if an exception is thrown, and a single Calcule runs
        // afterwards.
        _remplit = true;
        try { for (int i = 0; i < TABLE_COMPTE.Items.Count; i++) TABLE_COMPTE.SetItemChecked(i, coche); }
        finally { _remplit = false; }
        Calcule();
    }

    /// <summary>
    /// Returns the Id of each checked Element in list order, or an empty list when nothing is
    /// checked.
    /// </summary>
    static List<long> Coches(CheckedListBox l) => l.CheckedItems.Cast<Element>().Select(e => e.Id).ToList();

    void Calcule()
    {
        LIB_Annee.Text = _annee.ToString();
        var simuls = Coches(TABLE_SIMULATION);
        // In the consultation list, id 0 becomes the Reelles flag and the other ids become
        // Simulations. For example, checking real entries and simulation 7 gives Reelles true and
        // Simulations [7].
        Table_Plan.DataSource = Table(_annee, Coches(TABLE_COMPTE),
            new Tresorerie.Filtre { Reelles = simuls.Contains(0), Simulations = simuls.Where(id => id != 0).ToList() });
    }

    /// <summary>Le plan de l'année en table : une ligne par ligne du plan, colonnes M1..M12 et M13 (total).</summary>
    internal static DataTable Table(int annee, List<long> comptes, Tresorerie.Filtre filtre)
    {
        var t = new DataTable();
        t.Columns.Add("SOUSFAMILLE", typeof(string));
        t.Columns.Add("MOUVEMENT", typeof(string));
        for (int m = 1; m <= 13; m++) t.Columns.Add("M" + m, typeof(decimal));
        t.Columns.Add("TYPE", typeof(int));
        foreach (var l in PlanTresorerie.Calcule(annee, comptes, filtre))
        {
            var r = t.NewRow();
            r["SOUSFAMILLE"] = l.SousFamille;
            r["MOUVEMENT"] = l.Mouvement;
            for (int m = 0; m < 12; m++) r["M" + (m + 1)] = l.Mois[m];
            // Balance lines have no year total: the cell stays empty.
            r["M13"] = l.Total.HasValue ? l.Total.Value : DBNull.Value;
            r["TYPE"] = (int)l.Type;
            t.Rows.Add(r);
        }
        return t;
    }

    void StyleLigne(object sender, QueryRowStyleEventArgs e)
    {
        // Only data rows are styled. Header rows, other row types and rows not backed by a
        // DataRowView keep the grid's style.
        if (e.RowType != RowType.DefaultRow || e.RowData is not DataRowView v) return;
        Color? fond = (PlanTresorerie.TypeLigne)(int)v.Row["TYPE"] switch
        {
            PlanTresorerie.TypeLigne.TotalDepenses => FondDepenses,
            PlanTresorerie.TypeLigne.TotalRevenus => FondRevenus,
            PlanTresorerie.TypeLigne.SoldePrecedent or PlanTresorerie.TypeLigne.SoldeFin => FondSolde,
            _ => null
        };
        if (fond == null) return;
        e.Style.BackColor = fond.Value;
        e.Style.Font.Bold = true;
    }

    sealed class Element
    {
        public long Id;
        public string Nom = "";
        public override string ToString() => Nom;
    }
}
