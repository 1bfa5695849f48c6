/*
 * Shows a window with two tabs of bar charts built from the filters in the left column: tab 1
 * covers a free period, and tab 2 covers the twelve months ending on a chosen month for a node
 * picked in a family tree. The constructor only builds the controls. Load runs Initialise, which
 * restores the last values from an INI file in the current folder, fills the lists and the tree
 * from the database, then clears _remplit and selects the saved tab. While _remplit is true,
 * Calcule and the change handlers do nothing, so values filled in by code never start a
 * computation. Every user action goes through Protege and ends in Calcule, which dispatches on
 * _onglet; FormClosing runs Sauve, which writes the filters back unless a period was imposed by
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Analyses graphiques d'une période et/ou d'une (sous-)famille, chacune éventuellement
    /// recoupée avec un poste d'analyse. Deux onglets :
    /// - Période : 4 diagrammes du regroupement choisi (sous-familles, familles, modes de
    ///   paiement, ou comparaison sur 5 ans) pour une période libre ;
    /// - Famille : les 12 mois d'une famille, d'une sous-famille ou d'un type choisi dans l'arbre.
    /// </summary>
    public class Fen_AnalysePeriode : FenetreTitre
    {
        /// <summary>
        /// Series colour for expenses (sens 1) in both tabs; it is internal so other windows
        /// calling Repartition can use the same colour.
        /// </summary>
        internal static readonly Color Depenses = Color.FromArgb(229, 115, 115);
        /// <summary>
        /// Series colour for revenues (sens 2), used the same way as Depenses.
        /// </summary>
        internal static readonly Color Recettes = Color.FromArgb(79, 143, 214);
        /// <summary>
        /// One colour per year series in Comparaison, picked by the series position, so
        /// Analyses.Comparaison5Ans must return at most as many series as this array holds.
        /// </summary>
        static readonly Color[] CouleursAnnees =
        {
            Color.FromArgb(179, 157, 219), Color.FromArgb(100, 181, 246),
            Color.FromArgb(129, 199, 132), Color.FromArgb(255, 202, 79), Color.FromArgb(229, 115, 115)
        };

        /// <summary>
        /// Returns the Monday of d's week, keeping the time of day. DayOfWeek numbers Sunday as 0
        /// and Saturday as 6, and adding 6 modulo 7 gives the days elapsed since Monday: a
        /// Wednesday (3) gives 9 % 7 = 2 days back, and a Sunday (0) gives 6 days back.
        /// </summary>
        internal static DateTime LundiDe(DateTime d)
        {
            return d.AddDays(-(((int)d.DayOfWeek + 6) % 7));
        }

        /// <summary>
        /// Recomputed on each access, so it always points into the current Globales.RepDossier.
        /// </summary>
        string FichierPeriode => Path.Combine(Globales.RepDossier, "PERIODE.INI");

        readonly BoutonCampinGest BT_Onglet1;
        readonly BoutonCampinGest BT_Onglet2;
        readonly BoutonCampinGest BT_Vue1;
        readonly BoutonCampinGest BT_Vue2;
        readonly BoutonCampinGest BT_Vue3;
        readonly InterrupteurBascule Int_Pointe;
        readonly InterrupteurBascule Int_Transferts;
        readonly Panel CartePeriode;
        readonly Panel CarteMois;
        readonly Panel ZoneOnglet1;
        readonly Panel ZoneOnglet2;
        readonly Panel BarreVues;
        readonly ChampDate SAI_DATEDEBUT;
        readonly ChampDate SAI_DATEFIN;
        readonly Label LIB_Mois;
        readonly Label LIB_Annee;
        readonly ChampCombo Combo_IDPoste;
        /// <summary>
        /// The first item (Id 0) stands for the real entries; every other item is a simulation
        /// identified by its IDSIMULATION.
        /// </summary>
        readonly CheckedListBox TABLE_SIMULATION;
        /// <summary>
        /// Accounts returned by ComptesVisibles, each item holding the IDCOMPTE as Id.
        /// </summary>
        readonly CheckedListBox TABLE_COMPTE;
        /// <summary>
        /// Every node carries a Noeud tag that tells CalculeOnglet2 whether it is a type, a family
        /// or a sub-family, and which id it has.
        /// </summary>
        readonly TreeView TableFAMSSFAM;
        /// <summary>
        /// Images shared by the tree nodes, keyed "vide" for the blank image and "c" plus the
        /// colour type for sub-family swatches.
        /// </summary>
        readonly ImageList _pastilles;
        /// <summary>
        /// Bold font for the root nodes, created in RemplitArbre and disposed in FormClosed.
        /// </summary>
        Font _gras;

        /// <summary>
        /// The four charts of tab 1. Chart i sits at column i % 2 and row i / 2 of the grid, so
        /// indexes 0 and 1 form the top row and indexes 2 and 3 the bottom row.
        /// </summary>
        readonly GrapheBarres[] _graphes1 = new GrapheBarres[4];
        readonly GrapheBarres G12Depenses;
        readonly GrapheBarres G12Recettes;

        /// <summary>
        /// Selected tab (1 or 2) and view of tab 1 (1 to 3). Any _vue other than 1 or 2 takes the
        /// payment-mode branch of CalculeOnglet1.
        /// </summary>
        int _onglet = 1;
        int _vue = 1;
        /// <summary>
        /// Last month of the twelve-month window of tab 2. It starts at today and is replaced by
        /// the saved values in Initialise, then changed only through ChangeMois.
        /// </summary>
        int _mois = DateTime.Today.Month;
        int _annee = DateTime.Today.Year;
        /// <summary>
        /// Starts true so that nothing is computed before Initialise has filled every control. It
        /// is also raised briefly around changes made by code (predefined periods, Tous/Aucun).
        /// </summary>
        bool _remplit = true;

        /// <summary>
        /// Period and account imposed by the caller. When _debutForce is set, Initialise overrides
        /// the restored state with them and Sauve writes nothing.
        /// </summary>
        readonly DateTime? _debutForce;
        readonly DateTime? _finForce;
        readonly long _compteForce;

        /// <summary>
        /// Only creates and lays out controls; no database access happens before Load runs
        /// Initialise.
        /// </summary>
        public Fen_AnalysePeriode(DateTime? debut = null, DateTime? fin = null, long idCompte = 0)
            : base("Analyses graphiques selon période et/ou famille / sous-famille", 1240, 760)
        {
            _debutForce = debut;
            _finForce = fin;
            _compteForce = idCompte;
            BoutonsTitre(true, true);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Look.Fond;

            _pastilles = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(14, 14) };

            // Les deux onglets et les interrupteurs communs (sans transferts, écritures pointées)
            BT_Onglet1 = new BoutonCampinGest { Text = "Selon période choisie et 5 dernières années", Location = new Point(14, 44), Size = new Size(300, 32) };
            BT_Onglet2 = new BoutonCampinGest { Text = "Sur les 12 mois, par famille / sous-famille", Location = new Point(318, 44), Size = new Size(300, 32) };
            // Every handler is wrapped in Protege, so an exception is shown to the user instead of
            // leaving the event handler.
            BT_Onglet1.Click += delegate { Protege(() => ChoisitOnglet(1)); };
            BT_Onglet2.Click += delegate { Protege(() => ChoisitOnglet(2)); };

            Int_Pointe = new InterrupteurBascule { Location = new Point(980, 50), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            var libPointe = new Label
            {
                Text = "Que les écritures pointées", AutoSize = true, Location = new Point(1030, 54),
                ForeColor = Theme.Texte, Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // No _remplit test is needed here, because Calcule itself returns while _remplit is
            // true; setting Checked in Initialise therefore does not compute.
            Int_Pointe.CheckedChanged += delegate { Protege(Calcule); };

            Int_Transferts = new InterrupteurBascule { Location = new Point(790, 50), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            var libTransferts = new Label
            {
                Text = "Sans les transferts", AutoSize = true, Location = new Point(840, 54),
                ForeColor = Theme.Texte, Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            new ToolTip().SetToolTip(Int_Transferts, "Retire des graphiques les écritures des familles de type Transferts (de compte à compte)");
            Int_Transferts.CheckedChanged += delegate
            {
                Protege(() =>
                {
                    // The choice is stored in Analyses.SansTransfertsRegle, which Initialise reads
                    // back to set the switch. Criteres also passes the switch state explicitly on
                    // each computation.
                    Analyses.SansTransfertsRegle = Int_Transferts.Checked;
                    Calcule();
                });
            };
            Controls.AddRange(new Control[] { BT_Onglet1, BT_Onglet2, Int_Transferts, libTransferts, Int_Pointe, libPointe });

            // Colonne de gauche : critères d'analyse et ce qu'on y consulte.
            var gauche = new Panel { Location = new Point(14, 86), Size = new Size(240, 660), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Bottom, BackColor = Look.Fond };
            Controls.Add(gauche);

            // Période : onglet période
            CartePeriode = Carte("Période souhaitée", 0, 0, 240, 132, gauche, out var fCarteP);
            SAI_DATEDEBUT = new ChampDate { Libelle = "du", LargeurLibelle = 28, Location = new Point(10, 8), Size = new Size(218, 28) };
            SAI_DATEFIN = new ChampDate { Libelle = "au", LargeurLibelle = 28, Location = new Point(10, 40), Size = new Size(218, 28) };
            // The _remplit test keeps the date assignments made by Initialise and by the period
            // menu from starting a computation.
            SAI_DATEDEBUT.Modification += (s, e) => { if (!_remplit) Protege(Calcule); };
            SAI_DATEFIN.Modification += (s, e) => { if (!_remplit) Protege(Calcule); };
            var predefinie = new BoutonCampinGest { Text = "Période prédéfinie  ▾", Location = new Point(10, 72), Size = new Size(218, 28) };
            var menuPeriode = MenuPeriodes();
            // Opens the predefined-period menu just below the button.
            predefinie.Click += (s, e) => menuPeriode.Show(predefinie, new Point(0, predefinie.Height));
            fCarteP.Controls.AddRange(new Control[] { SAI_DATEDEBUT, SAI_DATEFIN, predefinie });

            // Mois : onglet famille
            CarteMois = Carte("Mois analysé (et les 11 précédents)", 0, 0, 240, 132, gauche, out var fCarteM);
            // Month and year labels, filled by CalculeOnglet2 on every computation of tab 2.
            LIB_Mois = new Label { Location = new Point(48, 10), Size = new Size(142, 30), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Look.TexteTitre };
            LIB_Annee = new Label { Location = new Point(48, 52), Size = new Size(142, 30), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Look.TexteTitre };
            // The inner arrows move by one month and the outer ones by one year (12 months), both
            // through ChangeMois.
            fCarteM.Controls.AddRange(new Control[]
            {
                Fleche("‹", 10, 10, () => ChangeMois(-1)), LIB_Mois, Fleche("›", 194, 10, () => ChangeMois(1)),
                Fleche("‹", 10, 52, () => ChangeMois(-12)), LIB_Annee, Fleche("›", 194, 52, () => ChangeMois(12))
            });

            // Poste d'analyse (recoupement facultatif)
            Carte("Quel poste d'analyse ?", 0, 142, 240, 72, gauche, out var cartePoste);
            Combo_IDPoste = new ChampCombo { Libelle = "", LargeurLibelle = 0, Location = new Point(10, 8), Size = new Size(218, 26) };
            // Recomputes when the user picks an analysis item, but not while Initialise fills and
            // selects the combo.
            Combo_IDPoste.SelectionLigne += (s, e) => { if (!_remplit) Protege(Calcule); };
            cartePoste.Controls.Add(Combo_IDPoste);

            Carte("Consultation de ?", 0, 224, 240, 170, gauche, out var carteConsultation);
            TABLE_SIMULATION = new CheckedListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, CheckOnClick = true, IntegralHeight = false, Font = Theme.Police };
            // ItemCheck fires before the checked state changes, so BeginInvoke delays Calcule
            // until the change is applied and Coches sees the new state.
            TABLE_SIMULATION.ItemCheck += (s, e) =>
            {
                if (!_remplit) BeginInvoke(new Action(() => Protege(Calcule)));
            };
            carteConsultation.Controls.Add(TABLE_SIMULATION);

            // Anchored to the bottom so the account list takes the extra height when the window
            // grows.
            Carte("Pour quels comptes ?", 0, 404, 240, 256, gauche, out var carteComptes).Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            TABLE_COMPTE = new CheckedListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, CheckOnClick = true, IntegralHeight = false, Font = Theme.Police };
            // Same deferral as for TABLE_SIMULATION, so the computation reads the account list
            // after the click has been applied.
            TABLE_COMPTE.ItemCheck += (s, e) =>
            {
                if (!_remplit) BeginInvoke(new Action(() => Protege(Calcule)));
            };
            var boutonsComptes = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.White };
            var bouTous = new BoutonCampinGest { Text = "Tous", Location = new Point(10, 6), Size = new Size(104, 28) };
            var bouAucun = new BoutonCampinGest { Text = "Aucun", Location = new Point(124, 6), Size = new Size(104, 28) };
            // Tous and Aucun call CocheComptes, which recomputes once for the whole list.
            bouTous.Click += delegate { Protege(() => CocheComptes(true)); };
            bouAucun.Click += delegate { Protege(() => CocheComptes(false)); };
            boutonsComptes.Controls.AddRange(new Control[] { bouTous, bouAucun });
            carteComptes.Controls.Add(TABLE_COMPTE);
            carteComptes.Controls.Add(boutonsComptes);
            // Brought to the front so the Fill-docked list is docked last and takes the space left
            // below the top-docked button bar.
            TABLE_COMPTE.BringToFront();

            // Onglet 1 : zone graphique + choix du regroupement (quatre diagrammes en grille 2 x 2)
            ZoneOnglet1 = new Panel { Location = new Point(266, 86), Size = new Size(960, 660), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = Look.Fond };

            BarreVues = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Look.Fond };
            BT_Vue1 = new BoutonCampinGest { Text = "Selon période", Location = new Point(0, 0), Size = new Size(160, 30) };
            BT_Vue2 = new BoutonCampinGest { Text = "Selon période sur les 5 dernières années", Location = new Point(164, 0), Size = new Size(280, 30) };
            BT_Vue3 = new BoutonCampinGest { Text = "Selon période par mode de paiement", Location = new Point(448, 0), Size = new Size(250, 30) };
            BT_Vue1.Click += delegate { Protege(() => ChoisitVue(1)); };
            BT_Vue2.Click += delegate { Protege(() => ChoisitVue(2)); };
            BT_Vue3.Click += delegate { Protege(() => ChoisitVue(3)); };
            BarreVues.Controls.AddRange(new Control[] { BT_Vue1, BT_Vue2, BT_Vue3 });

            // Two-by-two grid with equal halves; the loop places chart i at column i % 2 and row i
            // / 2.
            var grille = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = Look.Fond };
            grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grille.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            grille.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            for (var i = 0; i < 4; i++)
            {
                _graphes1[i] = new GrapheBarres { Dock = DockStyle.Fill };
                grille.Controls.Add(CarteGraphe(_graphes1[i]), i % 2, i / 2);
            }
            ZoneOnglet1.Controls.Add(grille);
            // Added after the Fill-docked grid so the top bar is docked first and the grid fills
            // what remains below it.
            ZoneOnglet1.Controls.Add(BarreVues);
            Controls.Add(ZoneOnglet1);

            // Onglet 2 : les douze mois d'une famille / sous-famille, deux graphiques superposés
            ZoneOnglet2 = new Panel { Location = new Point(266, 86), Size = new Size(960, 660), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = Look.Fond, Visible = false };

            var droite = new Panel { Dock = DockStyle.Right, Width = 250, BackColor = Look.Fond, Padding = new Padding(0, 0, 10, 0) };
            var arbre = new Panel { Dock = DockStyle.Fill, BackColor = Look.Cadre, Padding = new Padding(1) };
            var fArbre = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            TableFAMSSFAM = new TreeView
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, ShowLines = false, HideSelection = false,
                FullRowSelect = true, ItemHeight = 24, Font = Theme.Police, ImageList = _pastilles, Indent = 14,
                ForeColor = Theme.Texte
            };
            // Recomputes on a new selection, but not when RemplitArbre selects the default node
            // during initialisation.
            TableFAMSSFAM.AfterSelect += delegate { if (!_remplit) Protege(Calcule); };
            fArbre.Controls.Add(TableFAMSSFAM);
            arbre.Controls.Add(fArbre);
            // The banner is added after the tree panel so it is docked at the top first, as in
            // Carte.
            arbre.Controls.Add(Bandeau("Famille / sous-famille"));
            droite.Controls.Add(arbre);

            var grille2 = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Look.Fond };
            grille2.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            grille2.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            // Vertical bars, one per month, for the expenses (top) and revenues (bottom) of tab 2.
            G12Depenses = new GrapheBarres { Dock = DockStyle.Fill, Horizontal = false };
            G12Recettes = new GrapheBarres { Dock = DockStyle.Fill, Horizontal = false };
            grille2.Controls.Add(CarteGraphe(G12Depenses), 0, 0);
            grille2.Controls.Add(CarteGraphe(G12Recettes), 0, 1);
            ZoneOnglet2.Controls.Add(grille2);
            // The right-docked tree column is added after the Fill-docked grid so it keeps its
            // width and the grid takes the rest.
            ZoneOnglet2.Controls.Add(droite);
            Controls.Add(ZoneOnglet2);

            // Load restores and computes, FormClosing saves the filters, and the bold font and the
            // period menu, which are not controls of the form, are disposed separately.
            Load += delegate { Protege(Initialise); };
            FormClosing += delegate { Protege(Sauve); };
            FormClosed += delegate { _gras?.Dispose(); };
            Disposed += delegate { menuPeriode.Dispose(); };
        }

        /// <summary>
        /// Runs an action and catches any exception, resetting the cursor in case a computation had
        /// set the wait cursor, then reports it through JournalErreurs.
        /// </summary>
        void Protege(Action a)
        {
            try { a(); }
            catch (Exception ex) { Cursor = Cursors.Default; JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
        }

        /// <summary>
        /// Title strip docked at the top of a card. UseMnemonic is off so an "&amp;" in a title is
        /// shown as is.
        /// </summary>
        static Label Bandeau(string titre)
        {
            return new Label
            {
                Text = titre, Dock = DockStyle.Top, Height = 28, BackColor = Look.FondTitre,
                ForeColor = Look.TexteTitre, Font = Theme.PoliceTitre, Padding = new Padding(10, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false
            };
        }

        /// <summary>Bandeau + corps blanc (rendu par fond) ; renvoie la carte.</summary>
        static Panel Carte(string titre, int x, int y, int l, int h, Control parent, out Panel fond)
        {
            var carte = new Panel { Location = new Point(x, y), Size = new Size(l, h), BackColor = Look.Cadre, Padding = new Padding(1) };
            fond = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            carte.Controls.Add(fond);
            carte.Controls.Add(Bandeau(titre));
            parent.Controls.Add(carte);
            return carte;
        }

        /// <summary>Cadre d'un diagramme, que celui-ci remplit entièrement.</summary>
        internal static Control CarteGraphe(GrapheBarres g)
        {
            return new Panel
            {
                Dock = DockStyle.Fill, BackColor = Look.Cadre, Padding = new Padding(1),
                Margin = new Padding(0, 0, 8, 8),
                Controls = { g }
            };
        }

        /// <summary>
        /// Arrow button whose click runs the given action through Protege.
        /// </summary>
        BoutonCampinGest Fleche(string texte, int x, int y, Action action)
        {
            var b = new BoutonCampinGest { Text = texte, Font = new Font("Segoe UI", 13f), Location = new Point(x, y), Size = new Size(34, 30) };
            b.Click += delegate { Protege(action); };
            return b;
        }

        /// <summary>
        /// Builds the predefined-period menu. Today's date is read once here, so the periods stay
        /// relative to the day the window was built, not the day of the click.
        /// </summary>
        ContextMenuStrip MenuPeriodes()
        {
            var m = new ContextMenuStrip { Font = Theme.Police };
            var j = DateTime.Today;
            void Ajoute(string lib, Func<(DateTime, DateTime)> periode)
            {
                m.Items.Add(lib, null, (s, e) => Protege(() =>
                {
                    var p = periode();
                    // Both dates are set under _remplit so their Modification handlers stay
                    // silent, then Calcule runs once for the new period.
                    _remplit = true;
                    try
                    {
                        SAI_DATEDEBUT.Valeur = p.Item1;
                        SAI_DATEFIN.Valeur = p.Item2;
                    }
                    finally { _remplit = false; }
                    Calcule();
                }));
            }

            Ajoute("Aujourd'hui", () => (j, j));
            Ajoute("Hier", () => (j.AddDays(-1), j.AddDays(-1)));
            // Monday to Sunday of the current week: on a Thursday, LundiDe goes back three days
            // and the end is six days after that Monday.
            Ajoute("Semaine courante", () => (LundiDe(j), LundiDe(j).AddDays(6)));
            // The previous Monday (seven days earlier) to the Sunday just before this week's
            // Monday.
            Ajoute("Semaine précédente", () => (LundiDe(j).AddDays(-7), LundiDe(j).AddDays(-1)));
            // The last day is the first of the next month minus one day, which gives 28, 29, 30 or
            // 31 as needed.
            Ajoute("Mois en cours", () => (new DateTime(j.Year, j.Month, 1), new DateTime(j.Year, j.Month, 1).AddMonths(1).AddDays(-1)));
            // From the first of the previous month (December of the year before when the current
            // month is January) to the day before the first of the current month.
            Ajoute("Mois précédent", () => (new DateTime(j.Year, j.Month, 1).AddMonths(-1), new DateTime(j.Year, j.Month, 1).AddDays(-1)));
            Ajoute("Année en cours", () => (new DateTime(j.Year, 1, 1), new DateTime(j.Year, 12, 31)));
            Ajoute("Année précédente", () => (new DateTime(j.Year - 1, 1, 1), new DateTime(j.Year - 1, 12, 31)));
            return m;
        }

        /// <summary>
        /// Restores the saved state, fills the combo, the lists and the tree, applies any imposed
        /// period, then clears _remplit and shows the tab, which runs the first computation.
        /// </summary>
        void Initialise()
        {
            string Lit(string cle)
            {
                // Reads a key of the LASTVALUES_ANALYSE section, giving "" when the key is absent.
                return Outils.IniLit("LASTVALUES_ANALYSE", cle, "", FichierPeriode).Trim();
            }

            DateTime? Date(string cle)
            {
                // Accepts only dates stored as yyyyMMdd, as Sauve writes them; an empty or
                // malformed value gives null.
                return DateTime.TryParseExact(Lit(cle), "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
            }

            WindowState = FormWindowState.Maximized;
            // Any saved value other than "2" opens tab 1.
            _onglet = Lit("ONGLET") == "2" ? 2 : 1;
            // A missing value or one outside 1 to 3 falls back to view 1.
            _vue = int.TryParse(Lit("VUE"), out var v) && v >= 1 && v <= 3 ? v : 1;
            if (int.TryParse(Lit("MOIS"), out var m) && m >= 1 && m <= 12)
            {
                _mois = m;
            }
            // Only years strictly between 1583 and 3000 are accepted; otherwise the current year
            // stays.
            if (int.TryParse(Lit("ANNEE"), out var annee) && annee > 1583 && annee < 3000)
            {
                _annee = annee;
            }
            // Without saved dates the period runs from January 1 of the current year to today.
            SAI_DATEDEBUT.Valeur = Date("DATEDEBUT") ?? new DateTime(DateTime.Today.Year, 1, 1);
            SAI_DATEFIN.Valeur = Date("DATEFIN") ?? DateTime.Today;
            Int_Pointe.Checked = Lit("QuePointees") == "1";
            Int_Transferts.Checked = Analyses.SansTransfertsRegle;

            // Poste d'analyse : ligne <Aucun> (0) en tête pour permettre qu'aucun ne soit retenu.
            var postes = Bdd.Requete("SELECT IDPOSTE_ANALYSE, NOMPOSTE FROM POSTE_ANALYSE ORDER BY " + Bdd.Alpha("NOMPOSTE"));
            var ligne = postes.NewRow();
            ligne["IDPOSTE_ANALYSE"] = 0L;
            ligne["NOMPOSTE"] = "<Aucun>";
            postes.Rows.InsertAt(ligne, 0);
            Combo_IDPoste.Remplit(postes, "NOMPOSTE", "IDPOSTE_ANALYSE");
            // An unparsable saved id selects 0; if the saved id gives null or DBNull, the
            // selection is also forced back to 0.
            Combo_IDPoste.Valeur = long.TryParse(Lit("IDPoste"), out var idp) ? idp : 0L;
            if (Combo_IDPoste.Valeur == null || Combo_IDPoste.Valeur is DBNull)
            {
                Combo_IDPoste.Valeur = 0L;
            }

            // Saved simulation ids separated by ";". An entry that does not parse becomes 0, and
            // the set removes duplicates.
            var simuls = Lit("ListeSimul").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => long.TryParse(x, out var n) ? n : 0).ToHashSet();
            // Real entries stay checked unless AFFICHEREELLES was saved as "0", so a first opening
            // shows them.
            TABLE_SIMULATION.Items.Add(new Element { Id = 0, Nom = "Écritures réelles" }, Lit("AFFICHEREELLES") != "0");
            foreach (DataRow r in Bdd.Requete("SELECT IDSIMULATION, NOMSIMULATION FROM SIMULATION ORDER BY " + Bdd.Alpha("NOMSIMULATION")).Rows)
            {
                var id = Convert.ToInt64(r["IDSIMULATION"]);
                TABLE_SIMULATION.Items.Add(new Element { Id = id, Nom = Convert.ToString(r["NOMSIMULATION"])!.Trim() }, simuls.Contains(id));
            }

            var comptes = Lit("ListeCompte");
            var listeComptes = comptes.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => long.TryParse(x, out var n) ? n : 0).ToHashSet();
            foreach (DataRow r in Bdd.Requete(ComptesVisibles.Sql("IDCOMPTE, NOMCOMPTE")).Rows)
            {
                var id = Convert.ToInt64(r["IDCOMPTE"]);
                // When ListeCompte was never saved (""), every account is checked. Sauve writes
                // ";" when none was checked, which is not empty but parses to an empty set, so
                // then no account is checked.
                TABLE_COMPTE.Items.Add(new Element { Id = id, Nom = Convert.ToString(r["NOMCOMPTE"])!.Trim() }, comptes == "" || listeComptes.Contains(id));
            }
            RemplitArbre();

            // Période et compte imposés à l'ouverture : ils priment.
            if (_debutForce != null)
            {
                _onglet = 1;
                _vue = 1;
                SAI_DATEDEBUT.Valeur = _debutForce;
                SAI_DATEFIN.Valeur = _finForce;
                for (var i = 0; i < TABLE_COMPTE.Items.Count; i++)
                {
                    TABLE_COMPTE.SetItemChecked(i, ((Element)TABLE_COMPTE.Items[i]).Id == _compteForce);
                }
            }
            // Must be cleared before ChoisitOnglet, which reaches Calcule either directly or
            // through ChoisitVue.
            _remplit = false;
            ChoisitOnglet(_onglet);
        }

        /// <summary>
        /// Writes nothing without a folder, or when the window was opened with an imposed period,
        /// so that period does not replace the saved one.
        /// </summary>
        void Sauve()
        {
            if (Globales.RepDossier == "" || _debutForce != null)
            {
                return;
            }
            void Ecrit(string cle, string v)
            {
                Outils.IniEcrit("LASTVALUES_ANALYSE", cle, v, FichierPeriode);
            }

            Ecrit("ONGLET", _onglet.ToString());
            Ecrit("VUE", _vue.ToString());
            Ecrit("MOIS", _mois.ToString());
            Ecrit("ANNEE", _annee.ToString());
            // A missing date is written as "", which Date reads back as null, so the default date
            // applies on the next opening.
            Ecrit("DATEDEBUT", SAI_DATEDEBUT.Valeur?.ToString("yyyyMMdd") ?? "");
            Ecrit("DATEFIN", SAI_DATEFIN.Valeur?.ToString("yyyyMMdd") ?? "");
            Ecrit("QuePointees", Int_Pointe.Checked ? "1" : "0");
            Ecrit("IDPoste", Combo_IDPoste.ValeurId.ToString());
            var simuls = Coches(TABLE_SIMULATION);
            // The real-entries item (id 0) is kept out of ListeSimul and stored in AFFICHEREELLES
            // instead.
            Ecrit("ListeSimul", string.Join(";", simuls.Where(id => id != 0)));
            Ecrit("AFFICHEREELLES", simuls.Contains(0) ? "1" : "0");
            var comptes = Coches(TABLE_COMPTE);
            // ";" marks an explicit empty choice, unlike the "" of a key never written, which
            // Initialise reads as every account.
            Ecrit("ListeCompte", comptes.Count == 0 ? ";" : string.Join(";", comptes));
        }

        /// <summary>
        /// Ids of the checked items, in list order.
        /// </summary>
        static List<long> Coches(CheckedListBox l)
        {
            return l.CheckedItems.Cast<Element>().Select(e => e.Id).ToList();
        }

        /// <summary>
        /// SetItemChecked raises ItemCheck for each item, and _remplit makes those handlers skip,
        /// so the whole list is recomputed only once at the end.
        /// </summary>
        void CocheComptes(bool coche)
        {
            _remplit = true;
            try
            {
                for (var i = 0; i < TABLE_COMPTE.Items.Count; i++)
                {
                    TABLE_COMPTE.SetItemChecked(i, coche);
                }
            }
            finally { _remplit = false; }
            Calcule();
        }

        /// <summary>
        /// Builds three roots for the family types, puts each family under its type and each
        /// sub-family under its family, then expands everything and selects the Dépenses root.
        /// </summary>
        void RemplitArbre()
        {
            _gras ??= new Font(Theme.Police, FontStyle.Bold);
            // A blank image lets roots and families reserve the same space as the coloured
            // swatches of the sub-families, so the texts line up.
            _pastilles.Images.Add("vide", new Bitmap(14, 14));
            // Une racine par type de famille ; un type inconnu est rangé sous Dépenses.
            string[] noms = { "", "Dépenses", "Revenus", "Transferts" };
            var racines = new TreeNode[4];
            for (var d = 1; d <= 3; d++)
            {
                racines[d] = new TreeNode(noms[d])
                {
                    Tag = new Noeud { Selection = Analyses.Selection.Type, Id = d },
                    NodeFont = _gras, ForeColor = Look.TexteTitre, ImageKey = "vide", SelectedImageKey = "vide"
                };
                TableFAMSSFAM.Nodes.Add(racines[d]);
            }
            var famille = new Dictionary<long, TreeNode>();
            foreach (DataRow r in Bdd.Requete("SELECT IDFAMILLE, FAMILLE, DEPREVTRANS FROM FAMILLE ORDER BY " + Bdd.Alpha("FAMILLE")).Rows)
            {
                // A null DEPREVTRANS and any value outside 1 to 3 (for example 0 or 7) put the
                // family under Dépenses.
                var dep = r["DEPREVTRANS"] is DBNull ? 1 : Convert.ToInt32(r["DEPREVTRANS"]);
                if (dep < 1 || dep > 3)
                {
                    dep = 1;
                }
                var id = Convert.ToInt64(r["IDFAMILLE"]);
                var n = new TreeNode(Convert.ToString(r["FAMILLE"])!.Trim())
                {
                    Tag = new Noeud { Selection = Analyses.Selection.Famille, Id = id },
                    ImageKey = "vide", SelectedImageKey = "vide"
                };
                racines[dep].Nodes.Add(n);
                // Lets sub-families find their parent node by IDFAMILLE; a repeated id keeps the
                // last node.
                famille[id] = n;
            }
            foreach (DataRow r in Bdd.Requete("SELECT IDSOUSFAMILLE, SOUSFAMILLE, IDFAMILLE, COULTYPE FROM SOUSFAMILLE ORDER BY " + Bdd.Alpha("SOUSFAMILLE")).Rows)
            {
                // A sub-family with a null IDFAMILLE (read as 0) or an unknown family is left out
                // of the tree.
                var id = r["IDFAMILLE"] is DBNull ? 0L : Convert.ToInt64(r["IDFAMILLE"]);
                if (!famille.TryGetValue(id, out var parent))
                {
                    continue;
                }
                var coul = r["COULTYPE"] is DBNull ? 0 : Convert.ToInt32(r["COULTYPE"]);
                // One swatch image per colour type, created the first time that type appears and
                // then reused through its key.
                var cle = "c" + coul;
                if (!_pastilles.Images.ContainsKey(cle))
                {
                    _pastilles.Images.Add(cle, Pastille(coul));
                }
                parent.Nodes.Add(new TreeNode(Convert.ToString(r["SOUSFAMILLE"])!.Trim())
                {
                    Tag = new Noeud { Selection = Analyses.Selection.SousFamille, Id = Convert.ToInt64(r["IDSOUSFAMILLE"]) },
                    ImageKey = cle, SelectedImageKey = cle
                });
            }
            TableFAMSSFAM.ExpandAll();
            // Selecting the Dépenses root here does not compute, because _remplit is still true.
            TableFAMSSFAM.SelectedNode = racines[1];
        }

        /// <summary>Carré de la couleur du type, avec son bord.</summary>
        static Bitmap Pastille(int coulType)
        {
            var b = new Bitmap(14, 14);
            using var g = Graphics.FromImage(b);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var fond = new SolidBrush(Tresorerie.Fond(coulType));
            using var bord = new Pen(Tresorerie.Bord(coulType));
            g.FillRectangle(fond, 1, 1, 11, 11);
            g.DrawRectangle(bord, 1, 1, 11, 11);
            return b;
        }

        /// <summary>
        /// Marks the chosen tab button, shows the matching chart zone and left card (period or
        /// month), and ends in Calcule, through ChoisitVue for tab 1.
        /// </summary>
        void ChoisitOnglet(int o)
        {
            _onglet = o;
            BT_Onglet1.Principal = o == 1;
            BT_Onglet2.Principal = o == 2;
            BT_Onglet1.Invalidate();
            BT_Onglet2.Invalidate();
            ZoneOnglet1.Visible = o == 1;
            ZoneOnglet2.Visible = o == 2;
            CartePeriode.Visible = o == 1;
            CarteMois.Visible = o == 2;
            if (o == 1)
            {
                ChoisitVue(_vue);
            }
            else
            {
                Calcule();
            }
        }

        /// <summary>
        /// Marks the chosen view button and recomputes tab 1.
        /// </summary>
        void ChoisitVue(int v)
        {
            _vue = v;
            BT_Vue1.Principal = v == 1;
            BT_Vue2.Principal = v == 2;
            BT_Vue3.Principal = v == 3;
            BT_Vue1.Invalidate();
            BT_Vue2.Invalidate();
            BT_Vue3.Invalidate();
            Calcule();
        }

        /// <summary>
        /// Moves the analysed month by n months and refuses any result in or before 1583. From
        /// January, n = -1 gives December of the previous year, and n = 12 keeps the month and adds
        /// a year.
        /// </summary>
        void ChangeMois(int n)
        {
            var d = new DateTime(_annee, _mois, 1).AddMonths(n);
            if (d.Year <= 1583)
            {
                return;
            }
            _annee = d.Year;
            _mois = d.Month;
            Calcule();
        }

        /// <summary>
        /// Gathers the filters for Analyses: the checked accounts, the analysis item (0 for none),
        /// the transfers switch, and whether real entries (item 0) and which simulations are
        /// included.
        /// </summary>
        Analyses.Criteres Criteres()
        {
            var simuls = Coches(TABLE_SIMULATION);
            return new Analyses.Criteres
            {
                Comptes = Coches(TABLE_COMPTE),
                IdPoste = Combo_IDPoste.ValeurId,
                SansTransferts = Int_Transferts.Checked,
                Filtre = new Tresorerie.Filtre
                {
                    Reelles = simuls.Contains(0),
                    Simulations = simuls.Where(id => id != 0).ToList(),
                    QuePointees = Int_Pointe.Checked
                }
            };
        }

        /// <summary>Mention du poste d'analyse retenu pour les sous-titres ; vide quand il n'y en a pas.</summary>
        string PourLePoste => Combo_IDPoste.ValeurId == 0 ? "" : "pour le poste d'analyse <" + Combo_IDPoste.Combo.Text + ">";

        /// <summary>
        /// Does nothing while controls are being filled, and shows the wait cursor during the
        /// computation, restoring it even after an exception.
        /// </summary>
        void Calcule()
        {
            if (_remplit)
            {
                return;
            }
            Cursor = Cursors.WaitCursor;
            try
            {
                if (_onglet == 1)
                {
                    CalculeOnglet1();
                }
                else
                {
                    CalculeOnglet2();
                }
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>Les quatre diagrammes du regroupement choisi, sur la période (et éventuellement le poste).</summary>
        void CalculeOnglet1()
        {
            // Adds the analysis-item mention to a subtitle only when one is selected.
            string sousTitre(string s) => PourLePoste == "" ? s : s + " - " + PourLePoste;
            // Without a complete period, every chart is emptied and shows the reason instead of
            // data.
            if (SAI_DATEDEBUT.Valeur == null || SAI_DATEFIN.Valeur == null)
            {
                foreach (var g in _graphes1)
                {
                    g.Vide();
                    g.Titre = "";
                    g.MessageVide = "Vous n'avez pas sélectionné de période d'analyse.";
                    g.Affiche();
                }
                return;
            }
            var dDebut = (DateTime)SAI_DATEDEBUT.Valeur;
            var dFin = (DateTime)SAI_DATEFIN.Valeur;
            // An end before the start is refused the same way; equal dates are a one-day period.
            if (dFin < dDebut)
            {
                foreach (var g in _graphes1)
                {
                    g.Vide();
                    g.Titre = "";
                    g.MessageVide = "La date de fin de votre période sélectionnée ne peut être inférieure à la date de début.";
                    g.Affiche();
                }
                return;
            }
            var c = Criteres();
            var sousPeriode = "du " + dDebut.ToString("dd/MM/yyyy") + " au " + dFin.ToString("dd/MM/yyyy");
            // View 1 splits the period by sub-family (top) and family (bottom), view 2 compares
            // the same groupings over five years, and view 3 puts payment modes for the period on
            // top and their five-year comparison below. Sens 1 is expenses and sens 2 revenues.
            switch (_vue)
            {
                case 1:
                    Repartition(_graphes1[0], "Répartition des dépenses par sous-familles", sousTitre(sousPeriode), Analyses.Regroupement.SousFamille, dDebut, dFin, 1, c, Depenses);
                    Repartition(_graphes1[1], "Répartition des recettes par sous-familles", sousTitre(sousPeriode), Analyses.Regroupement.SousFamille, dDebut, dFin, 2, c, Recettes);
                    Repartition(_graphes1[2], "Répartition des dépenses par familles", sousTitre(sousPeriode), Analyses.Regroupement.Famille, dDebut, dFin, 1, c, Depenses);
                    Repartition(_graphes1[3], "Répartition des recettes par familles", sousTitre(sousPeriode), Analyses.Regroupement.Famille, dDebut, dFin, 2, c, Recettes);
                    break;
                case 2:
                    var sous2 = sousTitre("Sur les 5 dernières années, pour la période " + sousPeriode);
                    Comparaison(_graphes1[0], "Dépenses par sous-familles", sous2, Analyses.Regroupement.SousFamille, dDebut, dFin, 1, c);
                    Comparaison(_graphes1[1], "Recettes par sous-familles", sous2, Analyses.Regroupement.SousFamille, dDebut, dFin, 2, c);
                    Comparaison(_graphes1[2], "Dépenses par familles", sous2, Analyses.Regroupement.Famille, dDebut, dFin, 1, c);
                    Comparaison(_graphes1[3], "Recettes par familles", sous2, Analyses.Regroupement.Famille, dDebut, dFin, 2, c);
                    break;
                default:
                    Repartition(_graphes1[0], "Répartition des dépenses par mode de paiement", sousTitre(sousPeriode), Analyses.Regroupement.ModePaiement, dDebut, dFin, 1, c, Depenses);
                    Repartition(_graphes1[1], "Répartition des recettes par mode de paiement", sousTitre(sousPeriode), Analyses.Regroupement.ModePaiement, dDebut, dFin, 2, c, Recettes);
                    var sous3 = sousTitre("Sur les 5 dernières années, pour la période " + sousPeriode);
                    Comparaison(_graphes1[2], "Dépenses par mode de paiement", sous3, Analyses.Regroupement.ModePaiement, dDebut, dFin, 1, c);
                    Comparaison(_graphes1[3], "Recettes par mode de paiement", sous3, Analyses.Regroupement.ModePaiement, dDebut, dFin, 2, c);
                    break;
            }
        }

        /// <summary>
        /// Fills one horizontal chart with a single series whose bars follow the order of the
        /// values returned by Analyses.Repartition. It is internal and static so other windows can
        /// reuse it.
        /// </summary>
        internal static void Repartition(GrapheBarres g, string titre, string sousTitre, Analyses.Regroupement r, DateTime d, DateTime f, int sens, Analyses.Criteres c, Color couleur)
        {
            g.Vide();
            g.Horizontal = true;
            g.Titre = titre;
            g.SousTitre = sousTitre;
            g.MessageVide = "Aucune écriture sur cette période.";
            var valeurs = Analyses.Repartition(r, d, f, sens, c);
            foreach (var v in valeurs)
            {
                g.Categories.Add(v.Nom);
                // Teinte propre à la sous-famille, légèrement assombrie ; les autres regroupements
                // et les sous-familles sans couleur gardent la couleur de la série.
                g.CouleursCategories.Add(r != Analyses.Regroupement.SousFamille || v.Couleur == 0
                    ? (Color?)null : Tresorerie.Melange(Tresorerie.Couleur(v.Couleur, couleur), Color.Black, 0.08f));
            }
            g.Series.Add((sens == 1 ? "Dépenses" : "Recettes", couleur, valeurs.Select(v => v.Montant).ToArray()));
            g.Affiche();
        }

        /// <summary>
        /// Fills one chart with one series per year returned by Analyses.Comparaison5Ans, coloured
        /// by the series position in CouleursAnnees.
        /// </summary>
        static void Comparaison(GrapheBarres g, string titre, string sousTitre, Analyses.Regroupement r, DateTime d, DateTime f, int sens, Analyses.Criteres c)
        {
            g.Vide();
            g.Horizontal = true;
            g.Titre = titre;
            g.SousTitre = sousTitre;
            g.MessageVide = "Aucune écriture sur ces périodes.";
            var (rubriques, series) = Analyses.Comparaison5Ans(r, d, f, sens, c);
            g.Categories.AddRange(rubriques);
            for (var i = 0; i < series.Count; i++)
            {
                g.Series.Add((series[i].Item1, CouleursAnnees[i], series[i].Item2));
            }
            g.Affiche();
        }

        /// <summary>Les douze mois de la famille, sous-famille ou du type choisi, dépenses et recettes.</summary>
        void CalculeOnglet2()
        {
            // NomsMois is read with _mois - 1, so it is indexed from 0; _mois always stays between
            // 1 and 12.
            LIB_Mois.Text = PlanTresorerie.NomsMois[_mois - 1];
            LIB_Annee.Text = _annee.ToString();

            var arbre = TableFAMSSFAM.SelectedNode;
            // With no selected node, or a node without a Noeud tag, the charts keep their previous
            // content while the month labels are still updated.
            if (arbre?.Tag is not Noeud noeud)
            {
                return;
            }
            var c = Criteres();
            // Type roots take the last branch and are described as all the families of that type.
            var avec = noeud.Selection switch
            {
                Analyses.Selection.Famille => "de la famille <" + arbre.Text + ">",
                Analyses.Selection.SousFamille => "de la sous-famille <" + arbre.Text + ">",
                _ => "de toutes les familles de <" + arbre.Text + ">"
            };
            var sousTitre = "Pour les 12 mois finissant en " + PlanTresorerie.NomsMois[_mois - 1].ToLower() + " " + _annee
                + (PourLePoste == "" ? "" : " - " + PourLePoste);
            // Draws twelve vertical bars for one direction, reusing the selected node and the
            // subtitle computed above.
            void Douze(GrapheBarres g, string titre, int sens, Color couleur)
            {
                g.Vide();
                g.Horizontal = false;
                g.Titre = titre;
                g.SousTitre = sousTitre;
                g.MessageVide = "Aucune écriture sur ces 12 mois.";
                var mois = Analyses.DouzeMois(_annee, _mois, noeud.Selection, noeud.Id, sens, c);
                g.Categories.AddRange(mois.Select(x => x.Item1));
                g.Series.Add((sens == 1 ? "Dépenses" : "Recettes", couleur, mois.Select(x => x.Item2).ToArray()));
                g.Affiche();
            }
            Douze(G12Depenses, "Analyse des dépenses " + avec, 1, Depenses);
            Douze(G12Recettes, "Analyse des recettes " + avec, 2, Recettes);
        }

        /// <summary>
        /// Item of both checked lists. ToString returns Nom, which is what the lists display; Id 0
        /// in TABLE_SIMULATION means real entries.
        /// </summary>
        sealed class Element
        {
            public long Id;
            public override string ToString() => Nom;
            public string Nom = "";
        }

        /// <summary>
        /// Tag of a tree node: the kind of selection passed to Analyses.DouzeMois and its id (the
        /// type code 1 to 3 for roots).
        /// </summary>
        sealed class Noeud
        {
            public Analyses.Selection Selection;
            public long Id;
        }
    }
}
