/*
 * Searches operations by account, exact amount and text in label or note, refreshing while the
 * user types. Text changes restart a short timer whose tick runs Cherche once the form has loaded.
 * Account changes and the "next" link run it directly. All go through Protege, so an exception is
 * logged instead of escaping the event handler. Cherche builds a parameterised query, caps it only
 * when neither amount nor text is given, derives display columns and keeps the previous selection.
 * Voir opens the selected operation for modification and searches again; Aller hands its id back
 * through IdAller with DialogResult OK. Criteria are saved to PERIODE.INI on closing and restored
 * by the constructor.
 */
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using System;
using System.Data;
using System.Windows.Forms;

namespace ZalriTix.Fenetres;

/// <summary>
/// Recherche des écritures par libellé, note, montant ou compte (SfDataGrid).
/// Recherche dynamique au fil de la frappe ; Aller à l'écriture renvoie
/// l'opération choisie à la fenêtre appelante.
/// </summary>
public class Fen_Recherche : FenetreTitre
{
    readonly ChampCombo Combo_IDCompte = new(){Libelle = "Compte", LargeurLibelle = 60, Location = new System.Drawing.Point(14, 44), Size = new System.Drawing.Size(300, 26)};
    readonly ChampSaisie Sai_Montant = new(){Libelle = "Montant", LargeurLibelle = 64, Location = new System.Drawing.Point(330, 44), Size = new System.Drawing.Size(200, 26), AlignementDroite = true};
    readonly ChampSaisie Sai_Libelle = new(){Libelle = "Libellé ou note contenant", LargeurLibelle = 160, Location = new System.Drawing.Point(546, 44), Size = new System.Drawing.Size(440, 26), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right};
    /// <summary>
    /// Debounce timer: each keystroke stops and restarts the 300 ms countdown, so one search runs
    /// after typing pauses rather than one per character.
    /// </summary>
    readonly System.Windows.Forms.Timer _frappe = new(){Interval = 300};
    readonly Syncfusion.WinForms.DataGrid.SfDataGrid Table_REQ_RECHERCHE;
    readonly Label Lib_NBOPERATION;
    readonly LinkLabel Lnk_Suivantes;

    const int Page = 500;
    /// <summary>
    /// Row cap for searches without amount or text; it grows by Page on each click on the "next"
    /// link and goes back to Page whenever the criteria change.
    /// </summary>
    int _limite = Page;
    /// <summary>
    /// Stays false until Load, so timer ticks caused by restoring saved values cannot start a
    /// search early.
    /// </summary>
    bool _pret;

    static string FichierPeriode => System.IO.Path.Combine(Globales.RepDossier, "PERIODE.INI");

    /// <summary>Opération choisie (0 si aucune).</summary>
    public long IdAller { get; private set; }

    /// <summary>Vrai si une écriture a été modifiée depuis l'écran Voir.</summary>
    public bool Modifie { get; private set; }

    public Fen_Recherche() : base("Rechercher une ou des écritures", 1000, 600, false)
    {
        BoutonsTitre(minimiser: false, plein: true);
        StartPosition = FormStartPosition.CenterScreen;

        // Compte : comptes visibles, précédés d'une ligne « tous les comptes ».
        var comptes = Bdd.Requete(ComptesVisibles.Sql("IDCOMPTE, NOMCOMPTE", ""));
        // Row with id 0 stands for no account filter: Cherche adds the account condition only when
        // ValeurId is not 0.
        var tous = comptes.NewRow();
        tous["IDCOMPTE"] = 0L;
        tous["NOMCOMPTE"] = "<Tous les comptes>";
        comptes.Rows.InsertAt(tous, 0);
        Combo_IDCompte.Remplit(comptes, "NOMCOMPTE", "IDCOMPTE");
        Combo_IDCompte.Valeur = 0L;
        // New account means a new search, so the cap starts again at one page.
        Combo_IDCompte.SelectionLigne += (_, _) => { _limite = Page; Protege(Cherche); };

        // Aucun bouton Valider : recherche dynamique au fil de la frappe.
        CroixEffacer.Ajoute(Sai_Montant);
        CroixEffacer.Ajoute(Sai_Libelle);
        Sai_Montant.Saisie.TextChanged += (_, _) => { _frappe.Stop(); _frappe.Start(); };
        Sai_Libelle.Saisie.TextChanged += (_, _) => { _frappe.Stop(); _frappe.Start(); };
        // Stopping first makes each tick fire once per pause in typing.
        _frappe.Tick += (_, _) => { _frappe.Stop(); if (_pret) { _limite = Page; Protege(Cherche); } };
        Controls.AddRange(new Control[] {Combo_IDCompte, Sai_Montant, Sai_Libelle});

        Table_REQ_RECHERCHE = new Syncfusion.WinForms.DataGrid.SfDataGrid
        {
            Name = "Table_REQ_RECHERCHE",
            Location = new System.Drawing.Point(14, 80), Size = new System.Drawing.Size(972, 440),
            AutoGenerateColumns = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
        };
        ((System.ComponentModel.ISupportInitialize)Table_REQ_RECHERCHE).BeginInit();
        Table_REQ_RECHERCHE.Columns.Add(new Syncfusion.WinForms.DataGrid.GridTextColumn
            { MappingName = "NOMCOMPTE", HeaderText = "Compte", Width = 130 });
        Table_REQ_RECHERCHE.Columns.Add(new Syncfusion.WinForms.DataGrid.GridDateTimeColumn
            { MappingName = "DATE_", HeaderText = "Date", Width = 90, Format = "dd/MM/yyyy" });
        Table_REQ_RECHERCHE.Columns.Add(new Syncfusion.WinForms.DataGrid.GridNumericColumn
            { MappingName = "MONTANT", HeaderText = "Montant", Width = 100, Format = "N2",
              CellStyle = { HorizontalAlignment = HorizontalAlignment.Right } });
        Table_REQ_RECHERCHE.Columns.Add(new Syncfusion.WinForms.DataGrid.GridTextColumn
            { MappingName = "SENS", HeaderText = "D/C", Width = 60 });
        Table_REQ_RECHERCHE.Columns.Add(new Syncfusion.WinForms.DataGrid.GridTextColumn
            { MappingName = "LIBELLE", HeaderText = "Libellé", Width = 220 });
        Table_REQ_RECHERCHE.Columns.Add(new Syncfusion.WinForms.DataGrid.GridTextColumn
            { MappingName = "SOUSFAMILLE", HeaderText = "Sous-famille", Width = 140 });
        // Colonne large : occupe tout l'espace restant.
        Table_REQ_RECHERCHE.Columns.Add(new Syncfusion.WinForms.DataGrid.GridTextColumn
            { MappingName = "NOTE", HeaderText = "Note", AutoSizeColumnsMode = AutoSizeColumnsMode.Fill });
        Table_REQ_RECHERCHE.Columns.Add(new Syncfusion.WinForms.DataGrid.GridTextColumn
            { MappingName = "POINTE", HeaderText = "Pointée", Width = 64 });
        ((System.ComponentModel.ISupportInitialize)Table_REQ_RECHERCHE).EndInit();
        Theme.StyleTable(Table_REQ_RECHERCHE);
        Table_REQ_RECHERCHE.CellDoubleClick += (_, e) =>
        {
            if (e.DataRow.RowType == RowType.DefaultRow) Protege(Voir);
        };
        ExportExcel.AjouteMenu(Table_REQ_RECHERCHE, "Recherche d'écritures");
        Controls.Add(Table_REQ_RECHERCHE);

        Lib_NBOPERATION = new Label
        {
            Location = new System.Drawing.Point(14, 530), Size = new System.Drawing.Size(760, 24),
            ForeColor = Look.TexteTitre, Font = Theme.PoliceTitre,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
        };

        var btnVoir = new BoutonCampinGest { Text = "Voir l'écriture", Location = new System.Drawing.Point(676, 556), Size = new System.Drawing.Size(150, 30), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        var btnAller = new BoutonCampinGest { Text = "Aller à l'écriture", Location = new System.Drawing.Point(836, 556), Size = new System.Drawing.Size(150, 30), Principal = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        btnVoir.Click += (_, _) => Protege(Voir);
        btnAller.Click += (_, _) => Protege(Aller);

        Lnk_Suivantes = new LinkLabel
        {
            Text = "Afficher les " + Page + " suivantes", AutoSize = true,
            Location = new System.Drawing.Point(14, 560), Visible = false,
            Font = Theme.Police, LinkColor = Look.TexteTitre,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
        };
        Lnk_Suivantes.LinkClicked += (_, _) => { _limite += Page; Protege(Cherche); };

        Controls.AddRange(new Control[] {Lib_NBOPERATION, Lnk_Suivantes, btnVoir, btnAller});

        // Rétablit le compte et les recherches mémorisés (montant, libellé).
        if (Globales.RepDossier != "")
        {
            // A saved account is reapplied only if it is still in the visible list; otherwise the
            // combo stays on all accounts.
            if (long.TryParse(Lit("IDCompte"), out var idc)
                && System.Linq.Enumerable.Any(System.Linq.Enumerable.Cast<DataRow>(comptes.Rows),
                    x => Convert.ToInt64(x["IDCOMPTE"]) == idc))
                Combo_IDCompte.Valeur = idc;
            Sai_Montant.Valeur = Lit("Montant");
            Sai_Libelle.Valeur = Lit("Libelle");
        }

        // Setting the saved amount and text above fired TextChanged and started the timer; Load
        // performs the single initial search itself.
        _frappe.Stop(); // ne déclenche pas la recherche avant Load

        FormClosing += (_, _) =>
        {
            if (Globales.RepDossier == "") return;
            // With all accounts selected, 0 is stored, which restores that choice next time.
            Memorise("IDCompte", Combo_IDCompte.ValeurId.ToString());
            Memorise("Montant", Sai_Montant.Valeur.Trim());
            Memorise("Libelle", Sai_Libelle.Valeur.Trim());
        };
        Load += (_, _) => { _pret = true; Protege(Cherche); };
        Shown += (_, _) => Sai_Libelle.Saisie.Focus();
        FormClosed += (_, _) => _frappe.Dispose();

        // Saved values are trimmed on reading as well as on writing.
        string Lit(string cle) => Outils.IniLit("LASTVALUES_RECHERCHE", cle, "", FichierPeriode).Trim();
    }

    internal static void Memorise(string cle, string v) =>
        Outils.IniEcrit("LASTVALUES_RECHERCHE", cle, v, FichierPeriode);

    /// <summary>Capture une exception dans une action (recherche au fil de la frappe).</summary>
    void Protege(Action a)
    {
        try
        {
            // Every event-driven action runs inside this try, so a database error in the middle of
            // typing shows in the error log window instead of crashing the form.
            a();
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre");
        }
    }

    // ------------------------------------------------------------
    // Recherche : compte choisi, montant exact et/ou libellé ou note contenant
    // le texte saisi. Comptes non visibles exclus. La note est tronquée à
    // 2000 caractères pour la grille.
    // ------------------------------------------------------------
    void Cherche()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            // Selection is captured before DataSource is replaced, since the new table holds new
            // row objects.
            var selPrec = Table_REQ_RECHERCHE.SelectedItem as DataRowView;
            long idSel = selPrec != null ? Convert.ToInt64(selPrec["IDOPERATION"]) : 0L;
            var conds = new System.Collections.Generic.List<string>();
            var ps = new System.Collections.Generic.List<(string, object)>();
            if (Combo_IDCompte.ValeurId != 0)
            {
                conds.Add("O.IDCOMPTE = @C");
                ps.Add(("@C", Combo_IDCompte.ValeurId));
            }
            // Comptes masqués exclus.
            string et = ComptesVisibles.Et("O.IDCOMPTE");
            // The returned fragment is stripped of its leading " AND " so it can be joined with
            // the other conditions by the same separator.
            if (et != "") conds.Add(et.Substring(" AND ".Length));
            // Removes the euro sign, ordinary, no-break and narrow no-break spaces before
            // conversion, e.g. "1 234,50 €" becomes "1234,50". An amount that Outils.Val turns
            // into 0 adds no amount filter.
            decimal m = Outils.Val(Sai_Montant.Valeur.Replace("€", "").Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", ""));
            if (m != 0)
            {
                conds.Add("O.MONTANT = @M");
                ps.Add(("@M", m));
            }
            string lib = Sai_Libelle.Valeur.Trim();
            if (lib != "")
            {
                // CONTAINING is Firebird's substring test; the one @L parameter serves both
                // columns.
                conds.Add("(O.LIBELLE CONTAINING @L OR O.NOTE CONTAINING @L)");
                ps.Add(("@L", lib));
            }
            // Aucun critère spécifique : borne d'affichage (500 par page)
            // sinon toutes les écritures de la base sont chargées. Avec un critère,
            // la restriction s'affiche intégralement.
            bool sansCritere = m == 0 && lib == "";
            // When capped, one row beyond the limit is requested: with _limite 500 the query asks
            // for FIRST 501, and getting 501 rows proves more exist.
            var dt = Bdd.Requete(
                "SELECT " + (sansCritere ? "FIRST " + (_limite + 1) + " " : "")
                + "O.IDOPERATION, O.IDCOMPTE, C.NOMCOMPTE, O.DATE_, O.MONTANT, O.DC, O.LIBELLE, "
                + "CAST(SUBSTRING(O.NOTE FROM 1 FOR 2000) AS VARCHAR(2000) CHARACTER SET UTF8) AS NOTE, "
                + "S.SOUSFAMILLE, O.POINTEE "
                + "FROM OPERATION O LEFT JOIN COMPTE C ON C.IDCOMPTE = O.IDCOMPTE "
                + "LEFT JOIN SOUSFAMILLE S ON S.IDSOUSFAMILLE = O.IDSOUSFAMILLE "
                + (conds.Count > 0 ? "WHERE " + string.Join(" AND ", conds) + " " : "")
                + "ORDER BY O.DATE_ DESC",
                ps.ToArray());
            // plein is set only when the cap applied and the extra row came back; the loop then
            // trims the table back to exactly _limite rows.
            var plein = sansCritere && dt.Rows.Count > _limite;
            while (dt.Rows.Count > _limite & sansCritere)
                dt.Rows.RemoveAt(dt.Rows.Count - 1);
            dt.Columns.Add("SENS", typeof(string));
            dt.Columns.Add("POINTE", typeof(string));
            foreach (DataRow r in dt.Rows)
            {
                // DC 2 shows Crédit; any other value, or null, shows Débit. POINTEE 1 shows Oui,
                // anything else an empty cell.
                r["SENS"] = Convert.ToInt32(r["DC"] is DBNull ? 1 : r["DC"]) == 2 ? "Crédit" : "Débit";
                r["POINTE"] = Convert.ToInt32(r["POINTEE"] is DBNull ? 0 : r["POINTEE"]) == 1 ? "Oui" : "";
                // Une note sur plusieurs lignes devient un espace dans la grille.
                if (r["NOTE"] is string note) r["NOTE"] = note.Replace("\r\n", " ").Replace('\n', ' ');
            }
            Table_REQ_RECHERCHE.DataSource = dt;
            // La re-requête remplace la liste : garde l'opération sélectionnée.
            if (idSel != 0)
                Table_REQ_RECHERCHE.SelectedItem = System.Linq.Enumerable.FirstOrDefault(
                    System.Linq.Enumerable.Cast<DataRowView>(dt.DefaultView),
                    x => Convert.ToInt64(x["IDOPERATION"]) == idSel);
            // Capped results explain how to narrow the search; otherwise the text gives the row
            // count with singular and plural forms.
            Lib_NBOPERATION.Text = plein ? "Les " + _limite + " plus récentes sont affichées : saisissez un libellé ou un montant pour chercher une opération précise."
                : dt.Rows.Count switch
                {
                    0 => "Aucune opération selon vos critères",
                    1 => "1 opération trouvée selon vos critères",
                    _ => dt.Rows.Count + " opérations trouvées selon vos critères",
                };
            // The link appears only when capped, because with an amount or text criterion every
            // matching row is already loaded.
            Lnk_Suivantes.Visible = plein;
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    DataRowView? Ligne
    {
        get
        {
            // Shows a message as a side effect when nothing is selected; callers simply return on
            // null.
            if (Table_REQ_RECHERCHE.SelectedItem is DataRowView dr) return dr;
            Outils.Info("Sélectionnez d'abord une écriture dans la liste.");
            return null;
        }
    }

    // ------------------------------------------------------------
    // Voir : ouvre la fiche de l'opération sélectionnée en modification.
    // Une opération pointée ne s'ouvre pas : un message est affiché.
    // ------------------------------------------------------------
    void Voir()
    {
        var dr = Ligne;
        if (dr == null) return;
        // Relies on the Oui text produced by Cherche for the POINTE column, not on the raw POINTEE
        // value.
        if (Convert.ToString(dr["POINTE"]) == "Oui")
        {
            Outils.Info("Vous ne pouvez pas ouvrir une opération pointée."
                + Environment.NewLine + Environment.NewLine
                + "Positionnez-vous à l'aide du bouton <Aller à l'écriture> sur l'opération sélectionnée et annulez le pointage.");
            return;
        }
        long id = Convert.ToInt64(dr["IDOPERATION"]);
        // The operation may have been deleted since the last search; searching again removes it
        // from the list.
        if (Tresorerie.Lit(id) == null)
        {
            Outils.Info("Impossible de se positionner sur l'opération sélectionnée.");
            Cherche();
            return;
        }
        // Without the M_OPERATION right the method stops here and nothing is opened.
        if (!Droits.Autorise("M_OPERATION")) return;
        using var f = new Fiche_OPERATION("Modif", id);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // Lets the caller know it should refresh its own view of operations.
        Modifie = true;
        Cherche(); // re-requête pour refléter modification/suppression
    }

    void Aller()
    {
        var dr = Ligne;
        if (dr == null) return;
        // IdAller is set before DialogResult, so the caller can read it as soon as ShowDialog
        // returns OK.
        IdAller = Convert.ToInt64(dr["IDOPERATION"]);
        DialogResult = DialogResult.OK;
        Close();
    }
}
