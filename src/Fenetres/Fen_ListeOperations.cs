/*
 * Lists the operations of one account over a date range, filtered to real entries and/or chosen
 * simulations, with a running balance that starts from the balance before the range. The
 * constructor builds the controls and wires their events. Load runs Initialise, which restores the
 * range and checked simulations from the folder's INI file, fills the account tabs, clears
 * _remplit and calls Affiche. Date edits, the preset menu, simulation checks and tab clicks all
 * funnel into Affiche, which rebuilds the grid's DataTable. Pointing, deletion, export and
 * printing work on that bound table, and FormClosing writes the range and checks back to the INI
 * file.
 */
using QuestPDF.Fluent;
using Syncfusion.WinForms.DataGrid;
using System.Data;
using ZalriTix.Commun;
using FirebirdSql.Data.FirebirdClient;
using ClosedXML.Excel;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;

namespace ZalriTix.Fenetres;

//////// Liste des opérations ---------------
// Période prédéfinie ; consultation de la période en cours, d'une ou
// plusieurs simulations et/ou des écritures réelles. Pointage au clic sur
// la coche, suppression des écritures sélectionnées, exports.
//
// La période et les simulations visibles sont mémorisées dans un fichier
// INI par dossier.

public class Fen_ListeOperations : FenetreTitre
{
    /// <summary>
    /// Set to true after a pointing toggle or a deletion, so the code that opened the window can
    /// tell that the data changed.
    /// </summary>
    public bool Modifie { get; private set; }

    private readonly ChampDate SAI_DATEDEBUT, SAI_DATEFIN;
    private readonly CheckedListBox TABLE_SIMULATION;
    private readonly FlowLayoutPanel ZR_COMPTE;
    private readonly BandeauComptes _bandeauComptes;
    /// <summary>
    /// Grid bound by Affiche to a DataTable whose extra columns (POINTE, IMPORT, DEBIT, CREDIT,
    /// SOLDE, TRANSFERT) are computed there, not read from the database.
    /// </summary>
    private readonly SfDataGrid Table_REQ_OPERATION_LISTE;
    private readonly Label Lib_SoldePrecedent;

    /// <summary>
    /// Account shown; RemplitComptes replaces it with the first visible account when the requested
    /// one is not visible, or with 0 when there are none.
    /// </summary>
    private long _idCompte;
    private string _nomCompte = "";
    /// <summary>
    /// Balance before the start date, computed by Affiche and reused by Imprime for the printed
    /// header.
    /// </summary>
    private decimal _soldePrecedent;
    /// <summary>
    /// Starts true so that events raised while the constructor and Initialise set dates and check
    /// items do not call Affiche before the accounts are loaded; Initialise clears it just before
    /// its single Affiche call.
    /// </summary>
    private bool _remplit = true;

    /// <summary>
    /// One INI file per folder; Sauve writes nothing when the folder path is empty.
    /// </summary>
    private string FichierPeriode =>
        Path.Combine(Globales.RepDossier, "PERIODE.INI");

    public Fen_ListeOperations(long idCompte) : base("Liste des opérations", 1240, 720, false)
    {
        _idCompte = idCompte;
        BoutonsTitre(true, true);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Look.Fond;

        var gauche = new Panel { Location = new Point(14, 44), Size = new Size(240, 662), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom, BackColor = Look.Fond };
        Controls.Add(gauche);

        Carte("Période", 0, 0, 240, 132, gauche, out var fPeriode);
        SAI_DATEDEBUT = new ChampDate { Libelle = "du", LargeurLibelle = 28, Location = new Point(10, 8), Size = new Size(218, 28) };
        SAI_DATEFIN = new ChampDate { Libelle = "au", LargeurLibelle = 28, Location = new Point(10, 40), Size = new Size(218, 28) };
        // Each date edit refreshes the list, except while the code itself is filling the fields.
        SAI_DATEDEBUT.Modification += (s, e) => { if (!_remplit) Protege(Affiche); };
        SAI_DATEFIN.Modification += (s, e) => { if (!_remplit) Protege(Affiche); };
        var predefinie = new BoutonValriLin { Text = "Période prédéfinie  ▾", Location = new Point(10, 72), Size = new Size(218, 28) };
        var menuPeriode = MenuPeriodes();
        predefinie.Click += (s, e) => menuPeriode.Show(predefinie, new Point(0, predefinie.Height));
        fPeriode.Controls.AddRange(new Control[] { SAI_DATEDEBUT, SAI_DATEFIN, predefinie });

        Carte("Consultation de ?", 0, 142, 240, 200, gauche, out var fSim);
        TABLE_SIMULATION = new CheckedListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, CheckOnClick = true, IntegralHeight = false, Font = Theme.Police };
        // ItemCheck fires before CheckedItems reflects the new state, so the refresh is posted
        // with BeginInvoke to run once the check has been applied; otherwise Affiche would read
        // the old selection.
        TABLE_SIMULATION.ItemCheck += (s, e) => { if (!_remplit) BeginInvoke(() => Protege(Affiche)); };
        fSim.Controls.Add(TABLE_SIMULATION);

        _bandeauComptes = new BandeauComptes { Location = new Point(266, 44), Size = new Size(960, 46), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        // Container of the account tabs that RemplitComptes fills and the tab click handlers walk.
        ZR_COMPTE = _bandeauComptes.Onglets;
        Controls.Add(_bandeauComptes);

        Lib_SoldePrecedent = new Label { Location = new Point(266, 96), Size = new Size(500, 24), Font = Theme.PoliceTitre, ForeColor = Look.TexteTitre, TextAlign = ContentAlignment.MiddleLeft };
        Controls.Add(Lib_SoldePrecedent);

        Table_REQ_OPERATION_LISTE = new SfDataGrid
        {
            Name = "Table_REQ_OPERATION_LISTE",
            Location = new Point(266, 124),
            Size = new Size(960, 540),
            AutoGenerateColumns = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };
        ((System.ComponentModel.ISupportInitialize)Table_REQ_OPERATION_LISTE).BeginInit();
        // Not editable in the grid: the toggle goes through CellClick and ClicPointee, which
        // update the database before changing the row.
        Table_REQ_OPERATION_LISTE.Columns.Add(new GridCheckBoxColumn { MappingName = "POINTE", HeaderText = "Pointée", Width = 62, AllowEditing = false });
        Table_REQ_OPERATION_LISTE.Columns.Add(new GridTextColumn { MappingName = "IMPORT", HeaderText = "Importée", Width = 66 });
        Table_REQ_OPERATION_LISTE.Columns.Add(new GridDateTimeColumn { MappingName = "DATE_", HeaderText = "Date", Width = 86, Format = "dd/MM/yyyy" });
        Table_REQ_OPERATION_LISTE.Columns.Add(new GridTextColumn { MappingName = "LIBELLE", HeaderText = "Libellé", Width = 220 });
        Table_REQ_OPERATION_LISTE.Columns.Add(new GridTextColumn { MappingName = "NOMMODEPAIEMENT", HeaderText = "Mode paiement", Width = 110 });
        Table_REQ_OPERATION_LISTE.Columns.Add(new GridTextColumn { MappingName = "SOUSFAMILLE", HeaderText = "Sous-famille", Width = 130 });
        Table_REQ_OPERATION_LISTE.Columns.Add(new GridTextColumn { MappingName = "NOTE", HeaderText = "Note", Width = 160 });
        // Affiche fills only one of DEBIT or CREDIT per row and leaves the other DBNull, so it
        // shows empty.
        Table_REQ_OPERATION_LISTE.Columns.Add(new GridNumericColumn { MappingName = "DEBIT", HeaderText = "Débit", Width = 96, Format = "N2", CellStyle = { HorizontalAlignment = HorizontalAlignment.Right, TextColor = Rouge } });
        Table_REQ_OPERATION_LISTE.Columns.Add(new GridNumericColumn { MappingName = "CREDIT", HeaderText = "Crédit", Width = 96, Format = "N2", CellStyle = { HorizontalAlignment = HorizontalAlignment.Right, TextColor = Bleu } });
        Table_REQ_OPERATION_LISTE.Columns.Add(new GridNumericColumn
        {
            MappingName = "SOLDE", HeaderText = "Solde", Width = 104, Format = "N2",
            CellStyle = { HorizontalAlignment = HorizontalAlignment.Right, Font = { Bold = true } }
        });
        Table_REQ_OPERATION_LISTE.Columns.Add(new GridTextColumn { MappingName = "NOMSIMULATION", HeaderText = "Simulation", Width = 110 });
        Table_REQ_OPERATION_LISTE.Columns.Add(new GridTextColumn { MappingName = "NOMABONNEMENT", HeaderText = "Abonnement", Width = 110 });
        Table_REQ_OPERATION_LISTE.Columns.Add(new GridTextColumn { MappingName = "TRANSFERT", HeaderText = "Transfert vers / de", Width = 120 });
        ((System.ComponentModel.ISupportInitialize)Table_REQ_OPERATION_LISTE).EndInit();
        Theme.StyleTable(Table_REQ_OPERATION_LISTE, false);
        // Sorting and filtering are off because SOLDE is a running total computed in query order
        // (date, DC, id); reordering rows would make the balances stop following one another.
        Table_REQ_OPERATION_LISTE.AllowSorting = false;
        Table_REQ_OPERATION_LISTE.AllowFiltering = false;
        Table_REQ_OPERATION_LISTE.SelectionMode = GridSelectionMode.Extended;
        // Solde coloré selon son signe
        Table_REQ_OPERATION_LISTE.QueryCellStyle += (s, e) =>
        {
            // Only the SOLDE column is restyled: red below zero, blue for zero or above.
            if (e.Column?.MappingName == "SOLDE" && e.DataRow?.RowData is System.Data.DataRowView v && v["SOLDE"] is decimal d)
                e.Style.TextColor = d < 0 ? Rouge : Bleu;
        };
        // Every cell click goes to ClicPointee, which ignores clicks outside the POINTE column.
        Table_REQ_OPERATION_LISTE.CellClick += (s, e) => Protege(() => ClicPointee(e));
        Controls.Add(Table_REQ_OPERATION_LISTE);

        var exporter = new BoutonValriLin { Text = "Exporter vers Excel", Location = new Point(266, 674), Size = new Size(160, 30), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        exporter.Click += (s, e) => Protege(() =>
        {
            // Export needs a bound view holding at least one record.
            if (Table_REQ_OPERATION_LISTE.View == null || Table_REQ_OPERATION_LISTE.View.Records.Count == 0)
            {
                Outils.Info("Il n'y a pas de données dans votre table.");
                return;
            }
            ExportExcel.ExporteAvecChoix(Table_REQ_OPERATION_LISTE, "Opérations " + _nomCompte);
        });
        var impression = new BoutonValriLin { Text = "Imprimer", Location = new Point(434, 674), Size = new Size(120, 30), Principal = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        impression.Click += (s, e) => Protege(Imprime);
        var supprimer = new BoutonValriLin { Text = "Supprimer les écritures sélectionnées", Location = new Point(966, 674), Size = new Size(260, 30), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, TextePerso = Rouge };
        supprimer.Click += (s, e) => Protege(Supprime);
        Controls.AddRange(new Control[] { exporter, impression, supprimer });

        // Both handlers run under Protege, so an error is reported in the error journal instead of
        // escaping the event.
        Load += (s, e) => Protege(Initialise);
        FormClosing += (s, e) => Protege(Sauve);
    }

    /// <summary>
    /// Runs an action and reports any exception through JournalErreurs; the cursor is reset first
    /// in case the action had set the wait cursor.
    /// </summary>
    private void Protege(Action a)
    {
        try { a(); }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre");
        }
    }

    /// <summary>
    /// Builds a card: the outer panel's 1-pixel padding lets Look.Cadre show as a border, and the
    /// white inner panel is handed back through fond to hold the content. The fill panel is added
    /// before the title label so that, with WinForms docking in reverse z-order, the label takes
    /// its 28-pixel top strip first and the fill panel gets the rest.
    /// </summary>
    private static Panel Carte(string titre, int x, int y, int l, int h, Control parent, out Panel fond)
    {
        var carte = new Panel { Location = new Point(x, y), Size = new Size(l, h), BackColor = Look.Cadre, Padding = new Padding(1) };
        fond = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        carte.Controls.Add(fond);
        carte.Controls.Add(new Label { Text = titre, Dock = DockStyle.Top, Height = 28, BackColor = Look.FondTitre, ForeColor = Look.TexteTitre, Font = Theme.PoliceTitre, Padding = new Padding(10, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false });
        parent.Controls.Add(carte);
        return carte;
    }

    //////// Menu de la période prédéfinie

    private static readonly Color Rouge = Color.FromArgb(198, 40, 40);
    /// <summary>
    /// The print class repeats these two colours as hex strings (#C62828 and #1F5FAE), so a change
    /// here must be made there as well.
    /// </summary>
    private static readonly Color Bleu = Color.FromArgb(31, 95, 174);

    /// <summary>
    /// Each item computes its range at click time, relative to the day captured when the menu is
    /// built in the constructor.
    /// </summary>
    private ContextMenuStrip MenuPeriodes()
    {
        var menu = new ContextMenuStrip { Font = Theme.Police };
        var j = DateTime.Today;
        void Ajoute(string lib, Func<(DateTime, DateTime)> periode) =>
            menu.Items.Add(lib, null, (s, e) => Protege(() =>
            {
                var p = periode();
                // Both dates are set with _remplit raised so that their Modification events do not
                // refresh against a half-updated range, for example a new start date checked
                // against the old end date. The finally block re-enables refreshing even if a
                // setter throws, and one Affiche then runs for the complete range.
                _remplit = true;
                try
                {
                    SAI_DATEDEBUT.Valeur = p.Item1;
                    SAI_DATEFIN.Valeur = p.Item2;
                }
                finally { _remplit = false; }
                Affiche();
            }));
        Ajoute("Aujourd'hui", () => (j, j));
        Ajoute("Hier", () => (j.AddDays(-1), j.AddDays(-1)));
        // Weeks run Monday to Sunday: on a Wednesday, Lundi goes back two days and the end is that
        // Monday plus six days.
        Ajoute("Semaine en cours", () => (Lundi(j), Lundi(j).AddDays(6)));
        Ajoute("Semaine précédente", () => (Lundi(j).AddDays(-7), Lundi(j).AddDays(-1)));
        // First of the month, then one month later minus one day gives the last day of the month,
        // whether it has 28, 29, 30 or 31 days.
        Ajoute("Mois en cours", () => (new DateTime(j.Year, j.Month, 1), new DateTime(j.Year, j.Month, 1).AddMonths(1).AddDays(-1)));
        // From the first of the previous month to the day before the first of the current month.
        Ajoute("Mois précédent", () => (new DateTime(j.Year, j.Month, 1).AddMonths(-1), new DateTime(j.Year, j.Month, 1).AddDays(-1)));
        Ajoute("Année en cours", () => (new DateTime(j.Year, 1, 1), new DateTime(j.Year, 12, 31)));
        Ajoute("Année précédente", () => (new DateTime(j.Year - 1, 1, 1), new DateTime(j.Year - 1, 12, 31)));
        return menu;
    }

    /// <summary>
    /// DayOfWeek counts Sunday as 0 and Saturday as 6, so (n + 6) % 7 gives the days since Monday:
    /// Monday 1 gives 0, Wednesday 3 gives 2, Sunday 0 gives 6.
    /// </summary>
    private static DateTime Lundi(DateTime d) => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    //////// Initialisation

    private void Initialise()
    {
        WindowState = FormWindowState.Maximized;
        // Dernier environnement, lu dans le fichier INI du dossier
        string Lit(string cle) => Outils.IniLit("LASTVALUES_LISTE", cle, "", FichierPeriode).Trim();
        // Only an exact yyyyMMdd value parses; any other value gives null, and the current month
        // is used instead.
        DateTime? Date(string cle) => DateTime.TryParseExact(Lit(cle), "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
        var aujourd = DateTime.Today;
        SAI_DATEDEBUT.Valeur = Date("DATEDEBUT") ?? new DateTime(aujourd.Year, aujourd.Month, 1);
        SAI_DATEFIN.Valeur = Date("DATEFIN") ?? new DateTime(aujourd.Year, aujourd.Month, 1).AddMonths(1).AddDays(-1);
        // ListeSimul holds simulation ids separated by semicolons; an entry that does not parse
        // becomes 0. Real entries are stored under AFFICHEREELLES, not in this list.
        var visibles = Lit("ListeSimul").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => long.TryParse(x, out var v) ? v : 0L).ToHashSet();
        // Id 0 stands for real entries and always comes first. It is checked unless the key holds
        // exactly "0", so a missing key shows real entries.
        TABLE_SIMULATION.Items.Add(new Element { Id = 0, Nom = "Écritures réelles" }, Lit("AFFICHEREELLES") != "0");
        // Each simulation is added in name order and checked when its id was saved as visible.
        foreach (DataRow r in Bdd.Requete("SELECT IDSIMULATION, NOMSIMULATION FROM SIMULATION ORDER BY " + Bdd.Alpha("NOMSIMULATION")).Rows)
        {
            var id = Convert.ToInt64(r["IDSIMULATION"]);
            TABLE_SIMULATION.Items.Add(new Element { Id = id, Nom = Convert.ToString(r["NOMSIMULATION"]).Trim() }, visibles.Contains(id));
        }
        // Tabs are built while _remplit is still true; only then is refreshing enabled and the
        // list shown once.
        RemplitComptes();
        _remplit = false;
        Affiche();
    }

    private void Sauve()
    {
        // Nothing is saved when no folder is open.
        if (Globales.RepDossier == "") return;
        void Ecrit(string cle, string v) => Outils.IniEcrit("LASTVALUES_LISTE", cle, v, FichierPeriode);
        Ecrit("DATEDEBUT", SAI_DATEDEBUT.Valeur?.ToString("yyyyMMdd") ?? "");
        Ecrit("DATEFIN", SAI_DATEFIN.Valeur?.ToString("yyyyMMdd") ?? "");
        // Mirrors Initialise: id 0 becomes AFFICHEREELLES as 1 or 0, and the other ids are joined
        // with semicolons into ListeSimul.
        var coches = TABLE_SIMULATION.CheckedItems.Cast<Element>().Select(e => e.Id).ToList();
        Ecrit("ListeSimul", string.Join(";", coches.Where(id => id != 0)));
        Ecrit("AFFICHEREELLES", coches.Contains(0) ? "1" : "0");
    }

    //////// Bandeau des comptes

    private void RemplitComptes()
    {
        // Fetches the visible accounts with the columns the tabs need.
        var tab = Bdd.Requete(ComptesVisibles.Sql("IDCOMPTE, NOMCOMPTE, NUMEROCOMPTE, LOGO"));
        if (!tab.Rows.Cast<DataRow>().Any(r => Convert.ToInt64(r["IDCOMPTE"]) == _idCompte))
            _idCompte = tab.Rows.Count > 0 ? Convert.ToInt64(tab.Rows[0]["IDCOMPTE"]) : 0;
        foreach (DataRow r in tab.Rows)
        {
            var id = Convert.ToInt64(r["IDCOMPTE"]);
            var nom = Convert.ToString(r["NOMCOMPTE"]).Trim();
            if (id == _idCompte) _nomCompte = nom;
            // The tab's Tag holds the account id as a long, which the click handler casts back. A
            // NULL account number shows as empty.
            var onglet = new OngletCompte(nom, r["NUMEROCOMPTE"] is DBNull ? "" : Convert.ToString(r["NUMEROCOMPTE"]).Trim(), Fiche_COMPTE.ImageCompte(r["LOGO"] as byte[])) { Selectionne = id == _idCompte, Margin = new Padding(0, 0, 4, 0), Tag = id };
            onglet.Click += (s, e) => Protege(() =>
            {
                // Clicking the current tab does nothing. Otherwise the account id and name are
                // switched, every tab's highlight is updated and the list is reloaded.
                if (_idCompte == id) return;
                _idCompte = id;
                _nomCompte = nom;
                foreach (var o in ZR_COMPTE.Controls.OfType<OngletCompte>())
                    o.Selectionne = (long)o.Tag == _idCompte;
                Affiche();
            });
            ZR_COMPTE.Controls.Add(onglet);
        }
        // Scrolls the banner to the selected tab, or passes null when there are no accounts.
        _bandeauComptes.MontreOnglet(ZR_COMPTE.Controls.OfType<OngletCompte>().FirstOrDefault(o => o.Selectionne));
    }

    //////// Affichage des écritures

    private void Affiche()
    {
        // Fill-time guard, also covering direct calls such as the one from Supprime.
        if (_remplit) return;
        // Without both dates, the message takes the place of the previous-balance label and the
        // grid is emptied; Imprime relies on this to never see a bound table with a missing date.
        if (!SAI_DATEDEBUT.Valeur.HasValue || !SAI_DATEFIN.Valeur.HasValue)
        {
            Lib_SoldePrecedent.Text = "Vous devez sélectionner des dates de début et de fin pour consulter les opérations.";
            Table_REQ_OPERATION_LISTE.DataSource = null;
            return;
        }
        var debut = SAI_DATEDEBUT.Valeur.Value;
        var fin = SAI_DATEFIN.Valeur.Value;
        if (debut > fin)
        {
            Lib_SoldePrecedent.Text = "La date de fin ne peut être antérieure à la date de début.";
            Table_REQ_OPERATION_LISTE.DataSource = null;
            return;
        }

        Cursor = Cursors.WaitCursor;
        try
        {
            // Checked id 0 turns on real entries; every other checked id is a simulation. The
            // filter also supplies the SQL condition appended to the query below.
            var coches = TABLE_SIMULATION.CheckedItems.Cast<Element>().Select(e => e.Id).ToList();
            var filtre = new Tresorerie.Filtre
            {
                Reelles = coches.Contains(0),
                Simulations = coches.Where(id => id != 0).ToList()
            };
            // Balance before the range = initial balance + receipts − expenses dated before debut
            // under the same filter; for example 100 + 50 − 80 = 70.
            var (depenses, recettes) = Tresorerie.CumulsAvant(_idCompte, debut, filtre);
            _soldePrecedent = Tresorerie.SoldeInitial(_idCompte) + recettes - depenses;
            Lib_SoldePrecedent.Text = "Solde précédent au " + debut.ToString("dd/MM/yyyy") + " : " + Tresorerie.Montant(_soldePrecedent) + " €";
            Lib_SoldePrecedent.ForeColor = _soldePrecedent < 0 ? Rouge : Look.TexteTitre;

            // The selected operation's id is kept so the same row can be reselected after the
            // reload.
            var selection = Table_REQ_OPERATION_LISTE.SelectedItem as DataRowView;
            long idSel = selection != null ? Convert.ToInt64(selection["IDOPERATION"]) : 0;
            // The account and range are parameters, and BETWEEN includes both end dates. NOTE is
            // cut to its first 2000 characters and cast to a UTF8 VARCHAR so it arrives as a
            // string. The ORDER BY fixes the order in which the running balance is computed.
            var tab = Bdd.Requete(
                @"SELECT O.IDOPERATION, O.DATE_, O.MONTANT, O.DC, O.LIBELLE, CAST(SUBSTRING(O.NOTE FROM 1 FOR 2000) AS VARCHAR(2000) CHARACTER SET UTF8) AS NOTE, O.POINTEE, O.OPIMPORT, O.SIMULATION, O.OPDETRANSFERT,
                    M.NOMMODEPAIEMENT, S.SOUSFAMILLE, SI.NOMSIMULATION, A.NOMABONNEMENT, CT.NOMCOMPTE AS NOMTRANSFERT
                  FROM OPERATION O
                    LEFT JOIN MODEPAIEMENT M ON M.IDMODEPAIEMENT = O.IDMODEPAIEMENT
                    LEFT JOIN SOUSFAMILLE S ON S.IDSOUSFAMILLE = O.IDSOUSFAMILLE
                    LEFT JOIN SIMULATION SI ON SI.IDSIMULATION = O.IDSIMULATION
                    LEFT JOIN ABONNEMENT A ON A.IDABONNEMENT = O.IDABONNEMENT
                    LEFT JOIN COMPTE CT ON CT.IDCOMPTE = O.IDCOMPTETRANSFERT
                  WHERE O.IDCOMPTE = @C AND O.DATE_ BETWEEN @D1 AND @D2 AND " + filtre.Sql() +
                " ORDER BY O.DATE_, O.DC, O.IDOPERATION", ("@C", _idCompte), ("@D1", debut), ("@D2", fin));
            // Display columns added to the fetched table and filled in the loop below.
            tab.Columns.Add("POINTE", typeof(bool));
            tab.Columns.Add("IMPORT", typeof(string));
            tab.Columns.Add("DEBIT", typeof(decimal));
            tab.Columns.Add("CREDIT", typeof(decimal));
            tab.Columns.Add("SOLDE", typeof(decimal));
            tab.Columns.Add("TRANSFERT", typeof(string));
            // Solde courant ligne à ligne, à partir du solde précédent
            decimal solde = _soldePrecedent;
            // Running balance: DC equal to 2 is a credit and adds; any other value, including NULL
            // read as 0, is a debit and subtracts. From 70, a debit of 20 gives 50 and a credit of
            // 30 then gives 80. A NULL amount counts as 0.
            foreach (DataRow r in tab.Rows)
            {
                decimal m = r["MONTANT"] is DBNull ? 0 : Convert.ToDecimal(r["MONTANT"]);
                if (Ent(r["DC"]) == 2) { r["CREDIT"] = m; solde += m; }
                else { r["DEBIT"] = m; solde -= m; }
                r["SOLDE"] = solde;
                r["POINTE"] = Ent(r["POINTEE"]) == 1;
                r["IMPORT"] = Ent(r["OPIMPORT"]) == 1 ? "Oui" : "";
                // The transfer column shows the linked account's name when the row is flagged as a
                // transfer or a name was joined; Convert.ToString turns a DBNull into an empty
                // string.
                r["TRANSFERT"] = Ent(r["OPDETRANSFERT"]) == 1 || !(r["NOMTRANSFERT"] is DBNull) ? Convert.ToString(r["NOMTRANSFERT"]).Trim() : "";
                // La note ne tient pas sur la ligne : on retire les retours à la ligne
                if (r["NOTE"] is string note) r["NOTE"] = note.Replace("\r\n", " ").Replace('\n', ' ');
            }
            // After rebinding, the previous row is reselected if its id is still in the range;
            // otherwise the selection becomes null.
            Table_REQ_OPERATION_LISTE.DataSource = tab;
            if (idSel != 0)
                Table_REQ_OPERATION_LISTE.SelectedItem = tab.DefaultView.Cast<DataRowView>().FirstOrDefault(x => Convert.ToInt64(x["IDOPERATION"]) == idSel);
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Reads a nullable integer column, treating null and DBNull as 0.
    /// </summary>
    private static int Ent(object v) => v == null || v is DBNull ? 0 : Convert.ToInt32(v);

    //////// Pointage au clic sur la coche

    private void ClicPointee(CellClickEventArgs e)
    {
        // Acts only on the POINTE column of a real data row.
        if (e.DataColumn?.GridColumn?.MappingName != "POINTE" || e.DataRow?.RowData is not DataRowView v) return;
        long id = Convert.ToInt64(v["IDOPERATION"]);
        bool pointee = v["POINTE"] is bool b && b;
        // Only pointing is refused for simulation entries; a simulation entry already pointed can
        // still be unpointed.
        if (!pointee && Ent(v["SIMULATION"]) == 1)
        {
            Outils.Info("Vous ne pouvez pas pointer une écriture de simulation.");
            return;
        }
        if (!Droits.Autorise("M_POINTE")) return;
        // A non-empty result names the workstation that has the operation open, and the toggle is
        // refused.
        var poste = Verrous.BloquePar("OPERATION", id);
        if (poste != "")
        {
            Outils.Info("L'opération est actuellement en cours d'utilisation sur le poste : " + poste + ".");
            return;
        }
        // The database is updated first. The row is then changed in place, both the display column
        // and the raw POINTEE flag, and AcceptChanges leaves it unchanged, so no reload is needed
        // and the balances and scroll position stay as they are.
        Tresorerie.Pointe(id, !pointee);
        v.Row["POINTE"] = !pointee;
        v.Row["POINTEE"] = !pointee ? 1 : 0;
        v.Row.AcceptChanges();
        Modifie = true;
    }

    //////// Suppression des lignes sélectionnées

    private void Supprime()
    {
        // Extended selection mode allows several rows, picked with Ctrl or Shift.
        var lignes = Table_REQ_OPERATION_LISTE.SelectedItems.OfType<DataRowView>().ToList();
        if (lignes.Count == 0)
        {
            Outils.Info("Sélectionnez d'abord les écritures à supprimer (Ctrl ou Maj + clic pour en prendre plusieurs).");
            return;
        }
        if (!Droits.Autorise("S_OPERATION")) return;
        // The attached documents are counted before asking, so the confirmation can state how many
        // will go with the entries.
        int nbDocuments = lignes.Sum(v => DocumentsTresorerie.Nombre(Convert.ToInt64(v["IDOPERATION"])));
        if (!Outils.OuiNon("Etes vous certain de vouloir supprimer les opérations sélectionnées ?" + Environment.NewLine + Environment.NewLine + "ATTENTION : opération irréversible..." +
                (nbDocuments == 0 ? "" : Environment.NewLine + nbDocuments + " document(s) joint(s) seront supprimés avec ces écritures.")))
            return;
        int nbPointees = 0, nbVerrouillees = 0;
        // Pointed rows and rows open on another workstation are skipped and counted; each other
        // row is deleted on its own. Modifie is then set, the list reloaded and the skip counts
        // reported.
        foreach (var v in lignes)
        {
            long id = Convert.ToInt64(v["IDOPERATION"]);
            if (v["POINTE"] is bool pointee && pointee) { nbPointees++; continue; }
            if (Verrous.BloquePar("OPERATION", id) != "") { nbVerrouillees++; continue; }
            Tresorerie.Supprime(id);
        }
        Modifie = true;
        Affiche();
        string message = "La suppression des opérations sélectionnées s'est bien déroulée.";
        if (nbPointees > 0) message += Environment.NewLine + Environment.NewLine + nbPointees + " écriture(s) pointée(s) n'ont pas été supprimées.";
        if (nbVerrouillees > 0) message += Environment.NewLine + Environment.NewLine + nbVerrouillees + " écriture(s) ouverte(s) sur un autre poste n'ont pas été supprimées.";
        Outils.Info(message);
    }

    //////// Impression (PDF QuestPDF)

    private void Imprime()
    {
        // Prints the table currently bound to the grid. Affiche binds one only when both dates are
        // set, which makes the ! on the dates below hold.
        if (Table_REQ_OPERATION_LISTE.DataSource is not DataTable tab || tab.Rows.Count == 0)
        {
            Outils.Info("Il n'y a pas de données dans votre table.");
            return;
        }
        Impression.Apercu(this, new EtatListeOperations(_nomCompte, SAI_DATEDEBUT.Valeur!.Value, SAI_DATEFIN.Valeur!.Value, _soldePrecedent, tab), "Liste des opérations " + _nomCompte);
    }

    //////// Élément de la liste des simulations

    private sealed class Element
    {
        /// <summary>
        /// Id 0 is the real-entries item; ToString returns Nom because CheckedListBox displays an
        /// item's ToString.
        /// </summary>
        public long Id;
        public string Nom = "";
        public override string ToString() { return Nom; }
    }

    //////// Impression - liste des opérations (QuestPDF, paysage)

    private sealed class EtatListeOperations : QuestPDF.Infrastructure.IDocument
    {
        /// <summary>
        /// Holds what Imprime passes: the account name, range, previous balance and the same
        /// DataTable bound to the grid, rendered as a landscape A4 list.
        /// </summary>
        private readonly string _compte;
        private readonly DateTime _debut, _fin;
        private readonly decimal _soldePrecedent;
        private readonly DataTable _t;

        public EtatListeOperations(string compte, DateTime debut, DateTime fin, decimal soldePrecedent, DataTable t)
        { _compte = compte; _debut = debut; _fin = fin; _soldePrecedent = soldePrecedent; _t = t; }
        public QuestPDF.Infrastructure.DocumentMetadata GetMetadata() => new() { Title = "Liste des opérations " + _compte, Creator = "SELVIVIATRESORERIE" };
        public QuestPDF.Infrastructure.DocumentSettings GetSettings() => QuestPDF.Infrastructure.DocumentSettings.Default;

        /// <summary>
        /// Formats decimals with BlocEtat.Montant; DBNull debit or credit cells print blank.
        /// </summary>
        private static string M(object v) => v is decimal d ? BlocEtat.Montant(d) : "";

        // Largeurs : date, libellé, mode, sous-famille, note, débit, crédit, solde, pointée
        private static void Ent(string s, bool droite, QuestPDF.Fluent.TableCellDescriptor h)
        {
            // Header cell: dark background with white bold text, right-aligned for amount columns.
            var cellule = h.Cell().Background("#335273").Padding(2, QuestPDF.Infrastructure.Unit.Point);
            (droite ? cellule.AlignRight() : cellule).Text(s).FontColor("#FFFFFF").Bold();
        }

        /// <summary>
        /// Each call takes the next cell of the table, with a light bottom rule. QuestPDF places
        /// cells row by row across the defined columns, so every row must make exactly as many
        /// calls as there are columns.
        /// </summary>
        private static QuestPDF.Infrastructure.IContainer Cellule(QuestPDF.Fluent.TableDescriptor t) => t.Cell().BorderBottom(0.3f).BorderColor("#D3DCE6").Padding(2, QuestPDF.Infrastructure.Unit.Point);

        public void Compose(QuestPDF.Infrastructure.IDocumentContainer document)
        {
            document.Page(page =>
            {
                page.Size(QuestPDF.Helpers.PageSizes.A4.Landscape());
                page.Margin(10, QuestPDF.Infrastructure.Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(7.5f));
                // The top line holds the title and the print day; the second gives the range and
                // the previous balance.
                page.Header().PaddingBottom(4, QuestPDF.Infrastructure.Unit.Point).Column(c =>
                {
                    c.Item().Row(r =>
                    {
                        r.RelativeItem().Text("Liste des opérations du compte " + _compte).FontSize(13).Bold();
                        r.ConstantItem(80, QuestPDF.Infrastructure.Unit.Point).AlignRight().Text(DateTime.Today.ToString("dd/MM/yyyy")).FontSize(8);
                    });
                    c.Item().Text("Du " + _debut.ToString("dd/MM/yyyy") + " au " + _fin.ToString("dd/MM/yyyy") + "    Solde précédent : " + BlocEtat.Montant(_soldePrecedent) + " €").FontSize(9);
                });
                page.Content().Table(t =>
                {
                    // Nine columns in header order: fixed widths for date, amounts and the pointed
                    // mark, relative widths for the text columns.
                    t.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(16, QuestPDF.Infrastructure.Unit.Millimetre);
                        c.RelativeColumn(3); c.RelativeColumn(1.4f); c.RelativeColumn(1.8f); c.RelativeColumn(2.4f);
                        c.ConstantColumn(22, QuestPDF.Infrastructure.Unit.Millimetre); c.ConstantColumn(22, QuestPDF.Infrastructure.Unit.Millimetre);
                        c.ConstantColumn(24, QuestPDF.Infrastructure.Unit.Millimetre); c.ConstantColumn(10, QuestPDF.Infrastructure.Unit.Millimetre);
                    });
                    t.Header(h =>
                    {
                        Ent("Date", false, h); Ent("Libellé", false, h); Ent("Mode", false, h); Ent("Sous-famille", false, h);
                        Ent("Note", false, h); Ent("Débit", true, h); Ent("Crédit", true, h); Ent("Solde", true, h); Ent("P.", false, h);
                    });
                    // Emits the nine cells of a row in column order; adding or removing one shifts
                    // every following cell.
                    foreach (DataRow r in _t.Rows)
                    {
                        Cellule(t).Text(r["DATE_"] is DateTime d ? d.ToString("dd/MM/yyyy") : "");
                        Cellule(t).Text(Convert.ToString(r["LIBELLE"]));
                        Cellule(t).Text(Convert.ToString(r["NOMMODEPAIEMENT"]));
                        Cellule(t).Text(Convert.ToString(r["SOUSFAMILLE"]));
                        Cellule(t).Text(Convert.ToString(r["NOTE"]));
                        Cellule(t).AlignRight().Text(M(r["DEBIT"])).FontColor("#C62828");
                        Cellule(t).AlignRight().Text(M(r["CREDIT"])).FontColor("#1F5FAE");
                        // A missing balance prints as 0 and is coloured like any non-negative
                        // balance.
                        decimal s = r["SOLDE"] is decimal z ? z : 0;
                        Cellule(t).AlignRight().Text(BlocEtat.Montant(s)).FontColor(s < 0 ? "#C62828" : "#1F5FAE").Bold();
                        Cellule(t).AlignCenter().Text(r["POINTE"] is bool b && b ? "Oui" : "");
                    }
                });
                // Footer shows the current page number and the total page count.
                page.Footer().AlignCenter().Text(x => { x.Span("Page "); x.CurrentPageNumber(); x.Span(" / "); x.TotalPages(); });
            });
        }
    }
}
