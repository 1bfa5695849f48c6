/*
 * Reads a spreadsheet, CSV or bank statement file into memory and shows its raw rows in a grid.
 * The user maps file columns to date, label, note and amount, then either creates entries directly
 * or passes the readable lines to a reconciliation window. The constructor builds and wires every
 * control. Charge fills the five column combos from the file's titles and the grid from its rows.
 * Reglages gathers the current choices into one object that Controle checks and that Importer,
 * Rapprocher and SauveModele consume. A saved template (a LISTEIMPORT row) restores the
 * destination settings first, reloads the file, and only then reapplies the column choices. The
 * _fichier field is the shared state, and nothing can be imported or saved as a template until a
 * load has succeeded.
 */
using System.Data;
using ZalriTix.Commun;
using static ZalriTix.Commun.ImportExcel;

namespace ZalriTix.Fenetres;

/// <summary>
/// Importation d'écritures depuis un fichier Excel (ou CSV, ou relevé bancaire). On charge le
/// fichier, on affecte les colonnes à leur signification avant de procéder à l'importation
/// effective ; on peut aussi partir d'un modèle de colonnes déjà défini (LISTEIMPORT).
/// </summary>
public class FEN_ImportOperation : FenetreTitre
{
    // Les contrôles métier
    private readonly ChampCombo Combo_IDModele, Combo_COMPTE;
    private readonly ChampCombo Combo_IdSousFamilleDebit, Combo_IdSousFamilleCredit;
    private readonly ChampCombo Combo_IDSimulation;
    /// <summary>
    /// These five combos hold 1-based positions into the loaded file's columns. Their lists are
    /// rebuilt on every load, which is why ChargeModele reapplies column choices only after Charge
    /// has run.
    /// </summary>
    private readonly ChampCombo Combo_Date, Combo_Libelle, Combo_Note, Combo_MontantDebit, Combo_MontantCredit;
    private readonly ChampSaisie Sais_Fic;
    private readonly CheckBox Inter_Titre, Int_Simulation, Int_Rapprocher;
    private readonly RadioButton RadUneColonne, RadDeuxColonnes;
    private readonly Syncfusion.WinForms.DataGrid.SfDataGrid TableImport;
    private readonly Label LibInfo;
    private readonly ProgressBar Jauge;

    /// <summary>
    /// Null until the first successful read. If a later read throws IOException, the assignment
    /// never happens, so the previous file stays here.
    /// </summary>
    private Fichier? _fichier;
    /// <summary>
    /// Set while RemplitModeles refills the template combo, so that the selection event raised by
    /// the refill does not run ChargeModele.
    /// </summary>
    private bool _remplit;

    /// <summary>Vrai si l'importation a effectivement ajouté des écritures (les tableaux
    /// appelants peuvent alors être rafraîchis).</summary>
    public bool Importe { get; private set; }

    /// <summary>
    /// idCompte preselects the destination account once all destination combos exist. The template
    /// list is filled on Load, not here.
    /// </summary>
    public FEN_ImportOperation(long idCompte)
        : base("Importer des écritures à partir d'un fichier Excel", 1240, 760, false)
    {
        BoutonsTitre(true, true);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Look.Fond;

        // Le volet de gauche (les commandes) défile tout seul si la fenêtre est trop basse.
        Panel commandes = new()
        {
            Location = new Point(14, 44), Size = new Size(380, 702),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Bottom,
            BackColor = Look.Fond, AutoScroll = true
        };
        Controls.Add(commandes);

        // --- Modèles d'importation (LISTEIMPORT)
        Carte("Modèle d'importation", 0, 0, 360, 100, commandes, out Panel fondModele);
        Combo_IDModele = new ChampCombo
        {
            Libelle = "", LargeurLibelle = 0, Location = new Point(10, 8), Size = new Size(338, 26)
        };
        // Picking a template loads it at once, including its file and the confirmation message.
        // Refills done by RemplitModeles after a save or delete are skipped because _remplit is
        // set.
        Combo_IDModele.SelectionLigne += (_, _) => { if (!_remplit) Protege(ChargeModele); };

        BoutonCampinGest Bouton_Enregistrer = new()
        {
            Text = "Enregistrer", Location = new Point(10, 38), Size = new Size(110, 26)
        };
        BoutonCampinGest Bouton_Modifier = new()
        {
            Text = "Modifier", Location = new Point(124, 38), Size = new Size(110, 26)
        };
        BoutonCampinGest Bouton_Supprimer = new()
        {
            Text = "Supprimer", Location = new Point(238, 38), Size = new Size(110, 26)
        };
        Bulle(Bouton_Enregistrer, "Enregistrer ces réglages comme un nouveau modèle d'importation");
        Bulle(Bouton_Modifier, "Enregistrer ces réglages dans le modèle choisi (et le renommer)");
        // Both buttons go through SauveModele. False inserts a new LISTEIMPORT row; true
        // overwrites the selected row and lets the user rename it.
        Bouton_Enregistrer.Click += (_, _) => Protege(() => SauveModele(false));
        Bouton_Modifier.Click += (_, _) => Protege(() => SauveModele(true));
        Bouton_Supprimer.Click += (_, _) => Protege(SupprimeModele);
        fondModele.Controls.AddRange(new Control[]
        {
            Combo_IDModele, Bouton_Enregistrer, Bouton_Modifier, Bouton_Supprimer
        });

        // --- Choix du fichier
        Carte("Fichier Excel", 0, 110, 360, 110, commandes, out Panel fondFichier);
        Sais_Fic = new ChampSaisie { Libelle = "", LargeurLibelle = 0, Location = new Point(10, 8), Size = new Size(300, 26) };
        BoutonCampinGest Bouton_Parcourir = new() { Text = "…", Location = new Point(314, 8), Size = new Size(34, 26) };
        Bulle(Bouton_Parcourir, "Choisir le fichier (.xls, .xlsx, .csv) ou le relevé de la banque (.ofx, .qif)");
        Bouton_Parcourir.Click += (_, _) => Protege(Parcourir);
        Inter_Titre = new CheckBox { Text = "La 1ère ligne contient les titres", Checked = true, Location = new Point(10, 42), Size = new Size(220, 24), ForeColor = Theme.Texte };
        BoutonCampinGest Bouton_Charger = new() { Text = "Charger", Location = new Point(248, 40), Size = new Size(100, 28), Principal = true };
        // Inter_Titre is read only when the file is read, so after changing the title-row option
        // the user must click Charger again for it to apply.
        Bouton_Charger.Click += (_, _) => Protege(() => Charge(true));
        fondFichier.Controls.AddRange(new Control[] { Sais_Fic, Bouton_Parcourir, Inter_Titre, Bouton_Charger });

        // --- Comptes / sous-familles / simulation
        Carte("Destination des écritures", 0, 230, 360, 166, commandes, out Panel fondDest);
        Combo_COMPTE = Combo("Compte", 8, ComptesVisibles.Sql("IDCOMPTE, NOMCOMPTE", ""), "NOMCOMPTE", "IDCOMPTE", fondDest);
        // One query string serves both sub-family combos. Each row displays "sub-family (family)"
        // and is ordered by the expression Bdd.Alpha builds from the sub-family name.
        string SqlSousFamille = "SELECT S.IDSOUSFAMILLE, S.SOUSFAMILLE || ' (' || F.FAMILLE || ')' AS NOM "
            + "FROM SOUSFAMILLE S JOIN FAMILLE F ON F.IDFAMILLE = S.IDFAMILLE ORDER BY " + Bdd.Alpha("S.SOUSFAMILLE");
        Combo_IdSousFamilleDebit = Combo("Sous-famille débit", 40, SqlSousFamille, "NOM", "IDSOUSFAMILLE", fondDest);
        Combo_IdSousFamilleCredit = Combo("Sous-famille crédit", 72, SqlSousFamille, "NOM", "IDSOUSFAMILLE", fondDest);
        Int_Simulation = new CheckBox { Text = "Simulation", Location = new Point(10, 106), Size = new Size(130, 24), ForeColor = Theme.Texte };
        // Built by the same helper as the other combos, then moved beside the checkbox with no
        // label. It stays disabled until Simulation is ticked.
        Combo_IDSimulation = Combo("", 104, "SELECT IDSIMULATION, NOMSIMULATION FROM SIMULATION ORDER BY " + Bdd.Alpha("NOMSIMULATION"), "NOMSIMULATION", "IDSIMULATION", fondDest);
        Combo_IDSimulation.LargeurLibelle = 0;
        Combo_IDSimulation.Location = new Point(144, 104);
        Combo_IDSimulation.Size = new Size(204, 26);
        Combo_IDSimulation.Enabled = false;
        // Unticking also resets the chosen simulation to 0, so a hidden earlier choice is not
        // carried into Reglages.
        Int_Simulation.CheckedChanged += (_, _) => { Combo_IDSimulation.Enabled = Int_Simulation.Checked; if (!Int_Simulation.Checked) Combo_IDSimulation.Valeur = 0L; };
        fondDest.Controls.Add(Int_Simulation);
        Combo_COMPTE.Valeur = idCompte;

        // --- Réglages d'affectation des colonnes
        Carte("Colonnes du fichier", 0, 406, 360, 252, commandes, out Panel fondCols);
        Combo_Date = ComboColonne("Date", 8, fondCols);
        Combo_Libelle = ComboColonne("Libellé", 40, fondCols);
        Combo_Note = ComboColonne("Note", 72, fondCols);
        RadUneColonne = new RadioButton { Text = "Montant sur une colonne (négatif = débit)", Location = new Point(10, 106), Size = new Size(340, 22), Checked = true, ForeColor = Theme.Texte };
        RadDeuxColonnes = new RadioButton { Text = "Débit et crédit sur deux colonnes", Location = new Point(10, 128), Size = new Size(340, 22), ForeColor = Theme.Texte };
        fondCols.Controls.AddRange(new Control[] { RadUneColonne, RadDeuxColonnes });
        Combo_MontantDebit = ComboColonne("Montant", 156, fondCols);
        Combo_MontantCredit = ComboColonne("Montant crédit", 188, fondCols);
        // Only one radio has a handler. The two radios share a parent, so ticking the other one
        // unticks this one and still fires the event. The direct call sets the initial state.
        RadUneColonne.CheckedChanged += (_, _) => AfficheMontants();
        AfficheMontants();

        // --- Zone des données du fichier
        LibInfo = new Label
        {
            Location = new Point(406, 44), Size = new Size(820, 40),
            ForeColor = Look.TexteTitre, Font = Theme.PoliceTitre,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Text = "Choisissez le fichier puis cliquez sur « Charger ». Affectez ensuite les colonnes et cliquez sur IMPORTER."
        };
        Controls.Add(LibInfo);
        // Columns are generated from the DataTable built in Charge. Sorting is turned off below so
        // the rows keep the file's order.
        TableImport = new Syncfusion.WinForms.DataGrid.SfDataGrid
        {
            Name = "TableImport", Location = new Point(406, 88), Size = new Size(820, 610),
            AutoGenerateColumns = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Theme.StyleTable(TableImport, false);
        TableImport.AllowSorting = false;
        Controls.Add(TableImport);

        // --- Jauge + bouton IMPORTER
        Jauge = new ProgressBar
        {
            Location = new Point(406, 712), Size = new Size(520, 22), Visible = false,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        // Rapprochement : si coché, les lignes du relevé qui correspondent à des écritures déjà
        // saisies les pointent au lieu d'être dupliquées. Les autres sont créées, déjà pointées.
        // Décoché : import simple.
        Int_Rapprocher = new CheckBox
        {
            Text = "Rapprocher avec les écritures déjà saisies (pointage automatique)", Checked = true,
            Location = new Point(620, 712), Size = new Size(440, 24),
            ForeColor = Look.TexteTitre, Font = Theme.PoliceTitre,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        Bulle(Int_Rapprocher, "Coché : les lignes du relevé qui correspondent à une écriture déjà saisie (même montant, date proche) la pointent ;" + Environment.NewLine
            + "les autres sont créées, déjà pointées. Vous validez tout avant." + Environment.NewLine
            + "Décoché : toutes les lignes sont créées, non pointées (import simple).");
        // Sans objet lors d'une importation dans une simulation.
        Int_Simulation.CheckedChanged += (_, _) => Int_Rapprocher.Enabled = !Int_Simulation.Checked;
        Controls.Add(Int_Rapprocher);
        BoutonCampinGest Bouton_Importer = new()
        {
            Text = "IMPORTER", Location = new Point(1066, 708), Size = new Size(160, 32), Principal = true,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        Bouton_Importer.Click += (_, _) => Protege(Importer);
        Controls.AddRange(new Control[] { Jauge, Bouton_Importer });

        // The template list is filled once the window loads, with the "none" entry (0) selected.
        Load += (_, _) => Protege(() => RemplitModeles(0L));
    }

    /// <summary>Exécute une action : une erreur éventuelle est attrapée et affichée.</summary>
    private void Protege(Action a)
    {
        try { a(); }
        catch (Exception ex)
        {
            // The cursor is reset and the gauge hidden before the error is shown, so a failure
            // partway through a load or import does not leave the window looking busy.
            Cursor = Cursors.Default;
            Jauge.Visible = false;
            JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre");
        }
    }

    /// <summary>
    /// A new ToolTip component is created for each call, so each control gets its own.
    /// </summary>
    private static void Bulle(Control c, string texte) => new ToolTip().SetToolTip(c, texte);

    /// <summary>
    /// Cadre blanc avec titre : les commandes se placent dans le fond du bloc, renvoyé par "fond".
    /// </summary>
    private static Panel Carte(string titre, int x, int y, int l, int h, Control parent, out Panel fond)
    {
        // The one-pixel padding on the coloured outer panel leaves a thin frame visible around the
        // white fill panel.
        Panel carte = new() { Location = new Point(x, y), Size = new Size(l, h), BackColor = Look.Cadre, Padding = new Padding(1) };
        fond = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        // The fill panel is added before the title label. WinForms docks the last-added control
        // first, so the label takes its top strip and the fill panel gets the rest.
        carte.Controls.Add(fond);
        carte.Controls.Add(new Label
        {
            Text = titre, Dock = DockStyle.Top, Height = 28, BackColor = Look.FondTitre,
            ForeColor = Look.TexteTitre, Font = Theme.PoliceTitre, Padding = new Padding(10, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false
        });
        parent.Controls.Add(carte);
        return carte;
    }

    private static ChampCombo Combo(string lib, int y, string sql, string affiche, string memo, Control parent)
    {
        ChampCombo c = new() { Libelle = lib, LargeurLibelle = 130, Location = new Point(10, y), Size = new Size(338, 26) };
        // The query runs immediately, and the list is fixed for the life of the window. The fourth
        // argument is "" here, whereas the note column combo gets "<Aucune>" and the template
        // combo "<Aucun modèle>".
        c.Remplit(Bdd.Requete(sql), affiche, memo, "");
        parent.Controls.Add(c);
        return c;
    }

    /// <summary>Combo des colonnes du fichier : son contenu est reconstruit après chaque lecture.</summary>
    private static ChampCombo ComboColonne(string lib, int y, Control parent)
    {
        // Left empty here; Charge fills it with the file's column titles.
        ChampCombo c = new() { Libelle = lib, LargeurLibelle = 130, Location = new Point(10, y), Size = new Size(338, 26) };
        parent.Controls.Add(c);
        return c;
    }

    private void AfficheMontants()
    {
        // In one-column mode the debit combo becomes the signed amount column and the credit combo
        // is disabled. Its value is not cleared, so Reglages still passes it as ColCredit.
        Combo_MontantDebit.Libelle = RadUneColonne.Checked ? "Montant" : "Montant débit";
        Combo_MontantCredit.Enabled = !RadUneColonne.Checked;
    }

    /// <summary>Choix du fichier (.xls, .xlsx, .csv, .ofx, .qfx, .qif), puis chargement.</summary>
    private void Parcourir()
    {
        using OpenFileDialog dlg = new()
        {
            Title = "Sélectionnez un fichier Excel ou un relevé bancaire",
            Filter = "Fichiers Excel, CSV ou relevés bancaires (*.xls;*.xlsx;*.csv;*.ofx;*.qfx;*.qif)|*.xls;*.xlsx;*.csv;*.ofx;*.qfx;*.qif|Tous les fichiers (*.*)|*.*",
            InitialDirectory = Sais_Fic.Valeur != "" && Directory.Exists(Path.GetDirectoryName(Sais_Fic.Valeur))
                ? Path.GetDirectoryName(Sais_Fic.Valeur)!
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // The dialog opens in the folder of the current path if that folder exists, otherwise in
        // My Documents. Cancelling changes nothing.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        Sais_Fic.Valeur = dlg.FileName;
        // Choosing a file always loads it straight away, with the confirmation message.
        Charge(true);
    }

    /// <summary>
    /// Charge le fichier courant (lecture intégrale en mémoire) et remplit les combos "Colonnes".
    /// Renvoie faux en cas d'erreur (message affiché déjà).
    /// </summary>
    private bool Charge(bool message)
    {
        string path = Sais_Fic.Valeur.Trim();
        // Both checks show their own message and return false, so callers such as ChargeModele
        // just stop.
        if (path == "") { Outils.Info("Sélectionnez d'abord un fichier Excel !"); return false; }
        if (!File.Exists(path)) { Outils.Info("Impossible de trouver le fichier spécifié :" + Environment.NewLine + path); return false; }

        Cursor = Cursors.WaitCursor;
        try
        {
            // Only IOException is handled here, for example when another program has the file
            // locked. Any other exception goes through the finally below, which resets the cursor,
            // and on to Protege.
            try { _fichier = ImportExcel.Lit(path, Inter_Titre.Checked); }
            catch (IOException) { Outils.Info("Impossible d'ouvrir le fichier." + Environment.NewLine + Environment.NewLine + "Vérifiez qu'il n'est pas déjà ouvert sur une autre application."); return false; }

            // les listes déroulantes "Colonnes" : 1ère colonne du fichier ID=1, 2ème ID=2, etc.
            DataTable listeColonnes = new();
            listeColonnes.Columns.Add("ID", typeof(long));
            listeColonnes.Columns.Add("NOM", typeof(string));
            // The IDs are positions starting at 1. For example, titles Date, Libellé, Montant
            // become IDs 1, 2, 3, and 0 is left to mean no column.
            for (int i = 0; i < _fichier.Titres.Count; i++) listeColonnes.Rows.Add((long)(i + 1), _fichier.Titres[i]);
            ChampCombo[] combosColonne = [Combo_Date, Combo_Libelle, Combo_Note, Combo_MontantDebit, Combo_MontantCredit];
            foreach (ChampCombo c in combosColonne)
                c.Remplit(listeColonnes.Copy(), "NOM", "ID", c == Combo_Note ? "<Aucune>" : "");

            // apercu du fichier dans le tableau : les lignes brutes, telles qu'elles sont lues
            DataTable apercu = new();
            {
                foreach (string titre in _fichier.Titres)
                {
                    // DataTable column names must be unique, so repeated titles get a counter.
                    // Three "Montant" titles become "Montant", "Montant (2)" and "Montant (3)".
                    // The counter restarts at 2 for each title.
                    string nom = titre; int n = 2;
                    while (apercu.Columns.Contains(nom)) nom = titre + " (" + n++ + ")";
                    apercu.Columns.Add(nom, typeof(string));
                }
                foreach (object[] ligne in _fichier.Lignes)
                    apercu.Rows.Add(ligne.Select(ImportExcel.Texte).Cast<object>().ToArray());
            }
            TableImport.DataSource = apercu;

            // This text is replaced just below when the file is an OFX statement.
            LibInfo.Text = _fichier.Lignes.Count + " ligne(s) chargée(s) depuis " + Path.GetFileName(path) + ". Affectez les colonnes à gauche, puis cliquez sur IMPORTER.";

            // Relevé OFX : colonnes fixes - date, libellé, montant (négatif = débit) et note.
            if (_fichier.Ofx)
            {
                // OFX statements use fixed positions: date 1, label 2, amount 3 in one signed
                // column, note 4. This branch returns before the confirmation message, whatever
                // the message argument is.
                Combo_Date.Valeur = 1L; Combo_Libelle.Valeur = 2L; Combo_MontantDebit.Valeur = 3L; Combo_Note.Valeur = 4L;
                RadUneColonne.Checked = true;
                LibInfo.Text = _fichier.Lignes.Count + " opération(s) lue(s) dans le relevé " + Path.GetFileName(path) + ". Choisissez le compte, puis cliquez sur IMPORTER.";
                return true;
            }

            // The message appears only for user-triggered loads. ChargeModele passes false because
            // it shows its own message afterwards.
            if (message) Outils.Info("Tout le fichier Excel des opérations a été importé en mémoire." + Environment.NewLine
                + "Affectez maintenant vos colonnes aux données de SoftyGest Trésorerie puis cliquez sur le bouton IMPORTER.");
            return true;
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>Les paramètres vus par la fabrique d'écritures.</summary>
    private Reglages Reglages() => new()
    {
        IdCompte = Combo_COMPTE.ValeurId,
        IdSfDebit = Combo_IdSousFamilleDebit.ValeurId,
        IdSfCredit = Combo_IdSousFamilleCredit.ValeurId,
        Simulation = Int_Simulation.Checked,
        IdSimulation = Combo_IDSimulation.ValeurId,
        DeuxColonnes = RadDeuxColonnes.Checked,
        ColDate = (int)Combo_Date.ValeurId,
        ColLibelle = (int)Combo_Libelle.ValeurId,
        ColNote = (int)Combo_Note.ValeurId,
        ColDebit = (int)Combo_MontantDebit.ValeurId,
        ColCredit = (int)Combo_MontantCredit.ValeurId
    };

    /// <summary>Contrôle du compte et des colonnes affectées avant action.</summary>
    private bool Controle(Reglages r)
    {
        // The checks run in a fixed order: account, sub-families, simulation, loaded file, then
        // the column mapping. Each failure shows a message, focuses the offending control where
        // there is one, and stops at the first problem.
        if (r.IdCompte == 0L)
        {
            Outils.Info("Vous devez au préalable sélectionner un compte.");
            Combo_COMPTE.Focus();
            return false;
        }
        // en rapprochement, les sous-familles ne sont pas exigées
        bool parDefaut = Int_Rapprocher.Checked && !r.Simulation;
        if (!parDefaut && r.IdSfDebit == 0L)
        {
            Outils.Info("Vous devez au préalable sélectionner une sous-famille pour vos opérations de Débit.");
            Combo_IdSousFamilleDebit.Focus();
            return false;
        }
        if (!parDefaut && r.IdSfCredit == 0L)
        {
            Outils.Info("Vous devez au préalable sélectionner une sous-famille pour vos opérations de Crédit.");
            Combo_IdSousFamilleCredit.Focus();
            return false;
        }
        if (r.Simulation && r.IdSimulation == 0L)
        {
            Outils.Info("Vous avez précisé < Ecriture de simulation> sans préciser quelle simulation.");
            Combo_IDSimulation.Focus();
            return false;
        }
        if (_fichier is null) { Outils.Info("Il n'y a pas de données Excel chargées en mémoire."); return false; }
        // ImportExcel.Verifie returns "" when the mapping fits the file, otherwise a description
        // that is shown to the user. Because SauveModele also calls Controle, a template can only
        // be saved with a file loaded and a valid mapping.
        string erreur = ImportExcel.Verifie(_fichier, r);
        if (erreur != "")
        {
            Outils.Info("L'affectation des colonnes que vous avez indiquées fait apparaître le problème suivant : " + erreur + Environment.NewLine + Environment.NewLine
                + "Vérifiez votre sélection et/ou la structure de votre fichier Excel.");
            return false;
        }
        return true;
    }

    /// <summary>Importe les lignes du fichier (ou passe au rapprochement), avec une jauge de progression.</summary>
    private void Importer()
    {
        Reglages r = Reglages();
        if (!Controle(r)) return;

        // This is the same condition that waives the sub-family check in Controle, so only this
        // path may run without sub-families.
        if (Int_Rapprocher.Checked && !r.Simulation)
        {
            Rapprocher(r);
            return;
        }

        // _fichier cannot be null here because Controle has just rejected that case. Declining the
        // confirmation leaves everything as it was.
        if (!Outils.OuiNon("Importer les " + _fichier!.Lignes.Count + " ligne(s) du fichier dans le compte « "
            + Combo_COMPTE.Combo.Text + " » ?")) return;

        Cursor = Cursors.WaitCursor;
        Jauge.Minimum = 0;
        // Math.Max keeps a non-zero range when the file has no rows.
        Jauge.Maximum = Math.Max(1, _fichier.Lignes.Count);
        Jauge.Value = 0;
        Jauge.Visible = true;
        Resultat resultat;
        try
        {
            resultat = ImportExcel.Importe(_fichier, r,
                i => { if (i % 20 == 0 || i == Jauge.Maximum) { Jauge.Value = Math.Min(i, Jauge.Maximum); Jauge.Refresh(); } });
        }
        finally
        {
            // The gauge is hidden whether Importe returns or throws. An exception then goes on to
            // Protege.
            Jauge.Visible = false;
            Cursor = Cursors.Default;
        }
        // Callers read Importe after the window closes to decide whether to refresh their tables.
        Importe = resultat.Importees > 0;

        string Message = resultat.Importees == 0 ? "Aucune écriture n'a été importée." : resultat.Importees + " écriture(s) importée(s).";
        // Skipped lines are reported by cause. For example, 2 lines without a date and 1 with a
        // zero amount give two extra lines in the message.
        if (resultat.SansDate > 0) Message += Environment.NewLine + resultat.SansDate + " ligne(s) ignorée(s) : date absente ou illisible.";
        if (resultat.SansMontant > 0) Message += Environment.NewLine + resultat.SansMontant + " ligne(s) ignorée(s) : montant vide ou nul.";
        if (resultat.LimiteDemo) Message += Environment.NewLine + Environment.NewLine + "En version DEMO, vous ne pouvez pas enregistrer plus de 100 opérations.";
        Outils.Info(Message);
        // The window closes only when something was imported. Otherwise it stays open with the
        // file loaded, so the mapping can be corrected.
        if (resultat.Importees > 0) Close();
    }

    /// <summary>
    /// Rapprochement : les lignes lisibles du fichier sont confiées à la fenêtre de rapprochement ;
    /// la fenêtre se ferme si celle-ci est validée.
    /// </summary>
    private void Rapprocher(Reglages r)
    {
        // When the right is not granted, nothing further happens in this method.
        if (!Droits.Autorise("M_POINTE")) return;
        // Returns only the lines with a readable date and amount, and counts the skipped ones by
        // cause.
        List<Mouvement> mouvements = ImportExcel.Mouvements(_fichier!, r, out int sansDate, out int sansMontant);
        if (mouvements.Count == 0) { Outils.Info("Aucune ligne du fichier n'a une date et un montant lisibles."); return; }
        // Each part appears only for a non-zero count. For example, sansDate 3 and sansMontant 0
        // produce only the date line.
        if (sansDate + sansMontant > 0)
            Outils.Info((sansDate > 0 ? sansDate + " ligne(s) ignorée(s) : date absente ou illisible." + Environment.NewLine : "")
                + (sansMontant > 0 ? sansMontant + " ligne(s) ignorée(s) : montant vide ou nul." : ""));
        using Fen_Rapprochement fen = new(mouvements, r, Combo_COMPTE.Combo.Text);
        // Only OK from the reconciliation window marks the import done and closes this window.
        // Cancelling leaves this window open with the file still loaded.
        if (fen.ShowDialog(this) != DialogResult.OK) return;
        Importe = true;
        Close();
    }

    // ----- Les modèles d'importation (table LISTEIMPORT)

    private void RemplitModeles(long idChoisi)
    {
        // The flag is cleared in finally, so a failing query cannot leave template selection
        // permanently ignored.
        _remplit = true;
        try
        {
            Combo_IDModele.Remplit(Bdd.Requete("SELECT IDLISTEIMPORT, NOMLISTE FROM LISTEIMPORT ORDER BY " + Bdd.Alpha("NOMLISTE")),
                "NOMLISTE", "IDLISTEIMPORT", "<Aucun modèle>");
            // Selecting idChoisi here, with _remplit still set, marks the saved or cleared
            // template without reloading it. 0 selects the "none" entry.
            Combo_IDModele.Valeur = idChoisi;
        }
        finally { _remplit = false; }
    }

    /// <summary>Charge un modèle : ses réglages s'appliquent, puis le fichier qu'il cite est chargé, s'il existe.</summary>
    private void ChargeModele()
    {
        // Choosing the "none" entry leaves every current setting untouched.
        if (Combo_IDModele.ValeurId == 0L) return;
        System.Data.DataRow? m = Bdd.LitRecherchePremier("LISTEIMPORT", "IDLISTEIMPORT", Combo_IDModele.ValeurId);
        // The local helpers read m only when called, and they are called only after the null check
        // below. DBNull becomes 0.
        long Id(string c) => m![c] is DBNull ? 0L : Convert.ToInt64(m[c]);
        int Ent(string c) => m![c] is DBNull ? 0 : Convert.ToInt32(m[c]);
        // Math.Max turns the -1 that SauveModele stores for an absent note or credit column into
        // 0.
        void Col(ChampCombo c, string champ) => c.Valeur = (long)Math.Max(0, Ent(champ));   // 0 = <Aucune>

        if (m is null) return;
        Sais_Fic.Valeur = m["CHEMIN"] is DBNull ? "" : Convert.ToString(m["CHEMIN"])!.Trim();
        // This is applied before Charge, so the file is read with the template's title-row choice.
        Inter_Titre.Checked = Ent("TITRECOLONNE") == 1;
        // Setting this fires the simulation handlers, which enable the simulation combo or reset
        // it to 0. The simulation ID must therefore be assigned after it, as it is here.
        Int_Simulation.Checked = Ent("BSIMUL") == 1;
        Combo_IDSimulation.Valeur = Id("IDSIMULATION");
        Combo_IdSousFamilleDebit.Valeur = Id("IDSFDEBIT");
        Combo_IdSousFamilleCredit.Valeur = Id("IDSFCREDIT");
        Combo_COMPTE.Valeur = Id("IDCOMPTE");
        RadDeuxColonnes.Checked = Ent("INTDEBCRED") == 2;
        // Both radios are set explicitly. The change fires AfficheMontants, which relabels and
        // enables the amount combos.
        RadUneColonne.Checked = !RadDeuxColonnes.Checked;

        // If the file is missing or unreadable, the destination settings stay applied but the
        // column choices are not restored. Charge has already said why.
        if (!Charge(false)) return;   // les combos ont alors été reconstruits à partir du fichier
        Col(Combo_Date, "LISTEDATE");
        Col(Combo_Libelle, "LISTELIBELLE");
        Col(Combo_Note, "LISTENOTE");
        Col(Combo_MontantDebit, "LISTEDEBIT");
        Col(Combo_MontantCredit, "LISTECREDIT");
        Outils.Info("Votre modèle d'import a bien été chargé." + Environment.NewLine + Environment.NewLine
            + "Il ne vous reste plus qu'à cliquer sur <IMPORTER>.");
    }

    private void SauveModele(bool modifier)
    {
        // Modifying needs a selected template; saving as new does not.
        if (modifier && Combo_IDModele.ValeurId == 0L)
        {
            Outils.Info("Choisissez d'abord le modèle à modifier.");
            return;
        }
        if (Sais_Fic.Valeur.Trim() == "")
        {
            Outils.Info("Vous n'avez pas spécifié le chemin du fichier Excel.");
            return;
        }
        Reglages r = Reglages();
        // Controle is also what requires a loaded file and a valid column mapping before a
        // template can be written.
        if (!Controle(r)) return;

        // When modifying, the dialog is prefilled with the current template name. An empty result
        // means the user cancelled.
        string nom = DemandeNom(modifier ? Combo_IDModele.Combo.Text : "");
        if (nom == "") return;

        // Absent credit or note columns are stored as -1, and no simulation as DBNull.
        // ChargeModele reads these back as 0, the "none" value.
        Dictionary<string, object> l = new()
        {
            ["NOMLISTE"] = Bdd.CoupePourColonne("LISTEIMPORT", "NOMLISTE", nom),
            ["CHEMIN"] = Sais_Fic.Valeur.Trim(),
            ["TITRECOLONNE"] = Inter_Titre.Checked ? 1 : 0,
            ["BSIMUL"] = r.Simulation ? 1 : 0,
            ["IDSIMULATION"] = r.Simulation ? r.IdSimulation : DBNull.Value,
            ["IDSFDEBIT"] = r.IdSfDebit,
            ["IDSFCREDIT"] = r.IdSfCredit,
            ["IDCOMPTE"] = r.IdCompte,
            ["INTDEBCRED"] = r.DeuxColonnes ? 2 : 1,
            ["LISTEDATE"] = r.ColDate,
            ["LISTEDEBIT"] = r.ColDebit,
            ["LISTECREDIT"] = r.ColCredit == 0 ? -1 : r.ColCredit,
            ["LISTELIBELLE"] = r.ColLibelle,
            ["LISTENOTE"] = r.ColNote == 0 ? -1 : r.ColNote
        };
        long id;
        // Modifying updates the selected row in place. Adding returns the new row's ID from
        // Bdd.AjouteId.
        if (modifier) { id = Combo_IDModele.ValeurId; Bdd.Modifie("LISTEIMPORT", l, "IDLISTEIMPORT", id); }
        else id = Bdd.AjouteId("LISTEIMPORT", l, "IDLISTEIMPORT");
        // Reselects the saved template without triggering ChargeModele, so the file is not
        // reloaded.
        RemplitModeles(id);
        Outils.Info(modifier ? "Votre modèle d'importation a bien été modifié." : "Votre modèle d'importation a bien été enregistré.");
    }

    private void SupprimeModele()
    {
        if (Combo_IDModele.ValeurId == 0L) { Outils.Info("Choisissez d'abord le modèle à supprimer."); return; }
        if (!Outils.OuiNon("Etes vous certain de vouloir supprimer ce modèle d'importation ?")) return;
        // The ID is passed as a parameter rather than concatenated into the SQL.
        Bdd.Execute("DELETE FROM LISTEIMPORT WHERE IDLISTEIMPORT = @L", ("@L", Combo_IDModele.ValeurId));
        // Only the template row is removed. The loaded file and current settings stay as they are.
        RemplitModeles(0L);
    }

    /// <summary>Demande le nom d'un modèle d'importation : "" si on a annulé.</summary>
    private string DemandeNom(string nomActuel)
    {
        using FenetreTitre f = new("Nom du modèle d'importation", 420, 150, false) { StartPosition = FormStartPosition.CenterParent };
        ChampSaisie nom = new() { Libelle = "Nom", LargeurLibelle = 50, Location = new Point(14, 50), Size = new Size(392, 26), Valeur = nomActuel };
        BoutonCampinGest Bouton_Ok = new() { Text = "OK", Location = new Point(222, 106), Size = new Size(88, 28), Principal = true };
        BoutonCampinGest Bouton_Annuler = new() { Text = "Annuler", Location = new Point(318, 106), Size = new Size(88, 28) };
        // A blank name is refused and the dialog stays open, so OK never returns an empty name.
        Bouton_Ok.Click += (_, _) => { if (nom.Valeur.Trim() == "") { Outils.Info("Donnez un nom à votre modèle d'importation."); return; } f.DialogResult = DialogResult.OK; f.Close(); };
        Bouton_Annuler.Click += (_, _) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
        f.Controls.AddRange(new Control[] { nom, Bouton_Ok, Bouton_Annuler });
        // Enter triggers OK and Escape triggers Annuler.
        f.AcceptButton = Bouton_Ok;
        f.CancelButton = Bouton_Annuler;
        // Returns the trimmed name, or "" on cancel, which callers treat as abandoning the save.
        return f.ShowDialog(this) == DialogResult.OK ? nom.Valeur.Trim() : "";
    }
}
