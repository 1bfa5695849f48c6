/*
 * Edits the twelve monthly amounts of every budget line attached to a chosen budget name, in a
 * Syncfusion grid bound to an in-memory DataTable. Choosing a name runs ChangeBudget, which may
 * ask before discarding edits, then Charge reads BUDGET and copies the rows into a typed table
 * whose ColumnChanged handler sets _modifie and recomputes TOTALANNEE. Edits, month fills and
 * added lines only change that table until Enregistre validates it and inserts or updates each
 * row, while SupprimeLigne deletes saved rows from the database at once. The _charge flag mutes
 * change tracking during programmatic writes, and every handler runs through Protege so exceptions
 * are reported rather than propagated.
 */
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Events;
using Syncfusion.WinForms.GridCommon.ScrollAxis;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalriTix.Fenetres
{
    // Gestion des montants des budgets :
    // un budget = une grille de 12 mois (BUDGET) rattachées à un nom de budget (NOMBUDGET)
    public class Fen_GestionBudget : FenetreTitre
    {
        /// <summary>
        /// Database and DataTable column names of the months; the index 0 to 11 is the month number
        /// used by the context menu, RecopieMoisSuivants and RemplitMois.
        /// </summary>
        static readonly string[] Mois =
        {
            "JANVIER", "FEVRIER", "MARS", "AVRIL", "MAI", "JUIN",
            "JUILLET", "AOUT", "SEPTEMBRE", "OCTOBRE", "NOVEMBRE", "DECEMBRE"
        };
        /// <summary>
        /// Column headers, in the same order as Mois.
        /// </summary>
        static readonly string[] TitresMois =
        {
            "Janvier", "Février", "Mars", "Avril", "Mai", "Juin",
            "Juillet", "Août", "Septembre", "Octobre", "Novembre", "Décembre"
        };

        readonly ChampCombo Combo_NOMBUDGET;
        readonly SfDataGrid Table_BUDGET;

        /// <summary>
        /// After Charge, the typed table bound to the grid, holding unsaved edits; inside Charge it
        /// briefly holds the raw query result.
        /// </summary>
        DataTable _lignes;
        /// <summary>
        /// Set by any edit, addition or deletion; cleared by Charge and by a successful Enregistre;
        /// checked before switching budget or closing.
        /// </summary>
        bool _modifie;
        /// <summary>
        /// True while Charge fills rows and while Enregistre writes a new id, so the change
        /// handlers ignore those writes.
        /// </summary>
        bool _charge;
        /// <summary>
        /// Id of the budget shown; 0 after the initial load, and AjouteLigne and Enregistre refuse
        /// to work until a name is chosen.
        /// </summary>
        long _budgetAffiche;
        (DataRowView Ligne, int Mois)? _caseMenu;

        /// <summary>
        /// Builds the combo, the grid columns, the context menu and the buttons; data is only
        /// loaded on Load.
        /// </summary>
        public Fen_GestionBudget() : base("Gestion des montants des budgets", 1180, 620, false)
        {
            BoutonsTitre(true, true);
            StartPosition = FormStartPosition.CenterParent;

            Combo_NOMBUDGET = new ChampCombo
            {
                Libelle = "Sélectionnez un budget",
                LargeurLibelle = 160,
                Location = new Point(14, 44),
                Size = new Size(460, 26),
            };
            // Names are sorted through Bdd.Alpha; choosing one fires SelectionLigne, which runs
            // ChangeBudget.
            Combo_NOMBUDGET.Remplit(
                Bdd.Requete("SELECT IDNOMBUDGET, NOMBUDGET FROM NOMBUDGET ORDER BY " + Bdd.Alpha("NOMBUDGET")),
                "NOMBUDGET", "IDNOMBUDGET");
            Combo_NOMBUDGET.SelectionLigne += (s, e) => Protege(ChangeBudget);
            Controls.Add(Combo_NOMBUDGET);

            Table_BUDGET = new SfDataGrid
            {
                Name = "Table_BUDGET",
                Location = new Point(14, 80),
                Size = new Size(1110, 486),
                AutoGenerateColumns = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };
            Table_BUDGET.BeginInit();
            // Each sub-family is displayed with its family in parentheses, and the grid stores
            // IDSOUSFAMILLE as the value.
            var familles = Bdd.Requete(
                "SELECT S.IDSOUSFAMILLE, S.SOUSFAMILLE || ' (' || F.FAMILLE || ')' AS NOM "
                + "FROM SOUSFAMILLE S JOIN FAMILLE F ON F.IDFAMILLE = S.IDFAMILLE "
                + "ORDER BY " + Bdd.Alpha("S.SOUSFAMILLE"));
            Table_BUDGET.Columns.Add(new GridComboBoxColumn
            {
                MappingName = "IDSOUSFAMILLE", HeaderText = "Sous-famille", Width = 210,
                DataSource = familles, DisplayMember = "NOM", ValueMember = "IDSOUSFAMILLE"
            });
            // Movement type is coded 1 for expense and 2 for revenue; AjouteLigne defaults to 1
            // and Enregistre rejects null or 0.
            var deprev = new DataTable();
            deprev.Columns.Add("ID", typeof(int)); deprev.Columns.Add("NOM", typeof(string));
            deprev.Rows.Add(1, "Dépense"); deprev.Rows.Add(2, "Revenu");
            Table_BUDGET.Columns.Add(new GridComboBoxColumn
            {
                MappingName = "DEPREVTRANS", HeaderText = "Dépense ou revenu", Width = 120,
                DataSource = deprev, DisplayMember = "NOM", ValueMember = "ID"
            });
            // One numeric column per month, mapped by the names in Mois so it binds to the
            // DataTable columns of the same name.
            for (int i = 0; i < 12; i++)
            {
                Table_BUDGET.Columns.Add(new GridNumericColumn
                {
                    MappingName = Mois[i], HeaderText = TitresMois[i], Width = 74,
                    Format = "N2", CellStyle = { HorizontalAlignment = HorizontalAlignment.Right }
                });
            }
            // Read-only because Total computes it from the twelve months.
            Table_BUDGET.Columns.Add(new GridNumericColumn
            {
                MappingName = "TOTALANNEE", HeaderText = "Total année", Width = 96,
                Format = "N2", AllowEditing = false,
                CellStyle = { HorizontalAlignment = HorizontalAlignment.Right, Font = { Bold = true } }
            });
            Table_BUDGET.EndInit();
            Theme.StyleTable(Table_BUDGET, true);
            // AjouteLigne selects a row by its position in _lignes, which matches the grid
            // position only while the view is neither sorted nor filtered.
            Table_BUDGET.AllowSorting = false;
            Table_BUDGET.AllowFiltering = false;
            Controls.Add(Table_BUDGET);

            // Only month columns matter here; edits during Charge are ignored.
            Table_BUDGET.CurrentCellValidated += (s, e) => Protege(() =>
            {
                if (_charge || e.RowData is not DataRowView ligne) return;
                var colonne = e.Column?.MappingName ?? "";
                if (Array.IndexOf(Mois, colonne) < 0) return;
                _modifie = true;
                // Total is called here and also by ColumnChanged, so the displayed total matches
                // the cell just validated.
                Total(ligne.Row);
                // Un montant saisi en janvier sur une ligne vide par ailleurs : proposition de le recopier sur les 12 mois
                if (colonne == "JANVIER" && ligne.Row["JANVIER"] is decimal premier && premier != 0
                    && Mois.Skip(1).All(m => ligne.Row[m] is DBNull || (decimal)ligne.Row[m] == 0))
                    BeginInvoke(new Action(() => Protege(() => ProposeDouzeMois(ligne.Row))));
            });

            var menu = new ContextMenuStrip { Font = Theme.Police };
            var recopie = menu.Items.Add("Recopier ce montant sur tous les mois suivants", null,
                (s, e) => Protege(RecopieMoisSuivants));
            // Records the cell under the mouse at the moment the menu opens, because
            // RecopieMoisSuivants runs after the cursor has moved to the menu item.
            menu.Opening += (s, e) =>
            {
                _caseMenu = CaseSousSouris();
                // Enabled only on a month before December (index below 11), since December has no
                // following month.
                recopie.Enabled = _caseMenu != null && _caseMenu.Value.Mois < 11;
            };
            Table_BUDGET.RecordContextMenu = menu;

            var tip = new ToolTip();
            var plus_ = new BoutonCampinGest
            {
                Location = new Point(1132, 80), Size = new Size(30, 30),
                Image = ImagesCampinGest.Charge("IA_Nouveau_Bleu_16.png", 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // Falls back to a text symbol when the image cannot be loaded.
            if (plus_.Image == null) plus_.Text = "+";
            tip.SetToolTip(plus_, "Ajouter une ligne de budget");
            plus_.Click += (s, e) => Protege(AjouteLigne);
            var moins_ = new BoutonCampinGest
            {
                Location = new Point(1132, 114), Size = new Size(30, 30),
                Image = ImagesCampinGest.Charge("IA_Supprimer_Rouge_16.png", 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            if (moins_.Image == null) moins_.Text = "−";
            tip.SetToolTip(moins_, "Supprimer la ligne sélectionnée");
            moins_.Click += (s, e) => Protege(SupprimeLigne);
            var enreg = new BoutonCampinGest
            {
                Text = "Enregistrer", Location = new Point(984, 576), Size = new Size(140, 30), Principal = true,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            enreg.Click += (s, e) => Protege(Enregistre);
            var fermer = new BoutonCampinGest
            {
                Text = "Fermer", Location = new Point(884, 576), Size = new Size(92, 30),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            fermer.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { plus_, moins_, enreg, fermer });

            // Closing is cancelled when there are unsaved changes and the user answers no.
            FormClosing += (s, e) =>
            {
                if (_modifie && !Outils.OuiNon(
                    "ATTENTION : vous avez modifié des éléments dans votre table." + Environment.NewLine + Environment.NewLine
                    + "Etes-vous certain de vouloir fermer sans sauvegarder au préalable ?"))
                    e.Cancel = true;
            };
            // Charge(0) binds the grid to an empty structure (no budget has id 0 is assumed by
            // nothing else: it simply queries IDNOMBUDGET = 0) and leaves _budgetAffiche at 0.
            Load += (s, e) => Protege(() => { WindowState = FormWindowState.Maximized; Charge(0); });
        }
        /// <summary>
        /// Runs an action and reports any exception through JournalErreurs instead of letting it
        /// escape an event handler.
        /// </summary>
        void Protege(Action a)
        {
            try { a(); }
            catch (Exception erreur) { JournalErreurs.Affiche(erreur, "Une erreur est survenue dans la fenêtre"); }
        }

        // Tabulation : d'une case à l'autre, de gauche à droite puis ligne suivante
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Tab and Shift+Tab are taken over only while the grid has focus, a current cell and
            // at least one row.
            if ((keyData == Keys.Tab || keyData == (Keys.Shift | Keys.Tab))
                && Table_BUDGET.ContainsFocus && Table_BUDGET.CurrentCell?.Column != null
                && _lignes != null && _lignes.Rows.Count > 0)
            {
                bool fait = false;
                Protege(() => fait = Tabule(keyData == Keys.Tab ? 1 : -1));
                // When Tabule returns false (first or last editable cell), normal key handling
                // runs, so focus can leave the grid.
                if (fait) return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Moves across the sub-family, movement and month columns only; TOTALANNEE comes after
        /// DECEMBRE and is never reached. Example: Tab on December of record 2 gives colonne =
        /// derniere + 1, so it wraps to column 0 of record 3; if record 3 does not exist, false is
        /// returned. Shift+Tab on column 0 of record 0 gives record -1 and also returns false.
        /// </summary>
        bool Tabule(int sens)
        {
            var cell = Table_BUDGET.CurrentCell;
            int derniere = Table_BUDGET.Columns.IndexOf(Table_BUDGET.Columns["DECEMBRE"]);
            int colonne = Table_BUDGET.Columns.IndexOf(cell.Column) + sens;
            int ligne = Syncfusion.WinForms.DataGrid.DataGridIndexResolver.ResolveToRecordIndex(Table_BUDGET.TableControl, cell.RowIndex);
            if (colonne > derniere) { colonne = 0; ligne++; }
            if (colonne < 0) { colonne = derniere; ligne--; }
            if (ligne < 0 || ligne >= Table_BUDGET.View.Records.Count) return false;

            // Commits the current editor before moving, then opens an editor on the target so
            // typing continues.
            cell.EndEdit(true);
            Table_BUDGET.MoveToCurrentCell(new RowColumnIndex(
                Syncfusion.WinForms.DataGrid.DataGridIndexResolver.ResolveToRowIndex(Table_BUDGET.TableControl, ligne),
                Syncfusion.WinForms.DataGrid.DataGridIndexResolver.ResolveToScrollColumnIndex(Table_BUDGET.TableControl, colonne)));
            Table_BUDGET.CurrentCell.BeginEdit();
            return true;
        }

        /// <summary>
        /// Returns early when the selection has not changed.
        /// </summary>
        void ChangeBudget()
        {
            long nouveau = Combo_NOMBUDGET.ValeurId;
            if (nouveau == _budgetAffiche) return;
            if (_modifie && !Outils.OuiNon(
                "ATTENTION : vous avez modifié des éléments dans votre table." + Environment.NewLine + Environment.NewLine
                + "Etes-vous certain de vouloir sélectionner un autre budget sans sauvegarder au préalable ?"))
            {
                // Puts the combo back on the displayed budget; the equality check above then
                // treats it as no change.
                Combo_NOMBUDGET.Valeur = _budgetAffiche;
                return;
            }
            Charge(nouveau);
        }

        /// <summary>
        /// Loads the lines of one budget and replaces the grid data.
        /// </summary>
        void Charge(long idNomBudget)
        {
            _charge = true;
            try
            {
                _budgetAffiche = idNomBudget;
                // Raw database values, copied below into typed columns so the casts to long, int
                // and decimal in Enregistre and Total hold.
                _lignes = Bdd.Requete(
                    "SELECT IDBUDGET, IDSOUSFAMILLE, DEPREVTRANS, " + string.Join(", ", Mois) + ", TOTALANNEE "
                    + "FROM BUDGET WHERE IDNOMBUDGET = @N ORDER BY IDBUDGET", ("@N", idNomBudget));
                // Une vue indépendante de la requête : les saisies y restent visibles avant enregistrement
                var vue = new DataTable();
                vue.Columns.Add("IDBUDGET", typeof(long));
                vue.Columns.Add("IDSOUSFAMILLE", typeof(long));
                vue.Columns.Add("DEPREVTRANS", typeof(int));
                foreach (var m in Mois) vue.Columns.Add(m, typeof(decimal));
                vue.Columns.Add("TOTALANNEE", typeof(decimal));
                foreach (DataRow r in _lignes.Rows)
                {
                    var nouvelle = vue.NewRow();
                    nouvelle["IDBUDGET"] = r["IDBUDGET"];
                    nouvelle["IDSOUSFAMILLE"] = r["IDSOUSFAMILLE"] is DBNull ? DBNull.Value : Convert.ToInt64(r["IDSOUSFAMILLE"]);
                    nouvelle["DEPREVTRANS"] = r["DEPREVTRANS"] is DBNull ? DBNull.Value : Convert.ToInt32(r["DEPREVTRANS"]);
                    // Null months become 0, so Total and the fill checks see numbers.
                    foreach (var m in Mois) nouvelle[m] = r[m] is DBNull ? 0m : Convert.ToDecimal(r[m]);
                    vue.Rows.Add(nouvelle);
                    Total(nouvelle);
                }
                // Marks the copied rows as unchanged before the change handler is attached.
                vue.AcceptChanges();
                // Toute modification par la grille marque la table comme modifiée et recalcule le total annuel
                vue.ColumnChanged += (s, e) =>
                {
                    // Skipping TOTALANNEE stops Total's own write from re-entering this handler.
                    if (_charge || e.Column.ColumnName == "TOTALANNEE") return;
                    _modifie = true;
                    if (Array.IndexOf(Mois, e.Column.ColumnName) >= 0)
                        Total(e.Row);
                };
                _lignes = vue;
                Table_BUDGET.DataSource = _lignes;
                // Cleared last, since filling the table must not count as a user edit.
                _modifie = false;
            }
            finally
            {
                _charge = false;
            }
        }

        /// <summary>
        /// Called later through BeginInvoke, so it repeats the checks on the row's state, January
        /// and the other months. Example: 150 in January with all other months at 0, after a yes,
        /// puts 150 in February through December, and ColumnChanged brings the total to 1800.
        /// </summary>
        void ProposeDouzeMois(DataRow r)
        {
            if (r.RowState == DataRowState.Detached || r.RowState == DataRowState.Deleted
                || r["JANVIER"] is not decimal montant || montant == 0) return;
            if (!Mois.Skip(1).All(m => r[m] is DBNull || (decimal)r[m] == 0)) return;
            if (!Outils.OuiNon("Mettre ce montant (" + montant.ToString("N2") + ") sur les 12 mois ?")) return;
            RemplitMois(r, 1, montant);
        }

        // Cases du contexte : ligne des données visible sous le curseur + mois associé ;
        // null hors des colonnes des mois (les informations de ligne ne sont pas ciblées)
        (DataRowView Ligne, int Mois)? CaseSousSouris()
        {
            // Converts the cursor's screen position to a grid cell, then to a visible column and a
            // record index, checking both ranges before indexing.
            var tc = Table_BUDGET.TableControl;
            var cellule = tc.PointToCellRowColumnIndex(tc.PointToClient(Cursor.Position), false);
            if (cellule.RowIndex < 0 || cellule.ColumnIndex < 0) return null;
            int colonne = Syncfusion.WinForms.DataGrid.DataGridIndexResolver.ResolveToGridVisibleColumnIndex(tc, cellule.ColumnIndex);
            int recordIndex = Syncfusion.WinForms.DataGrid.DataGridIndexResolver.ResolveToRecordIndex(tc, cellule.RowIndex);
            if (colonne < 0 || colonne >= Table_BUDGET.Columns.Count
                || recordIndex < 0 || recordIndex >= Table_BUDGET.View.Records.Count) return null;
            int mois = Array.IndexOf(Mois, Table_BUDGET.Columns[colonne].MappingName);
            if (mois < 0 || Table_BUDGET.View.Records[recordIndex].Data is not DataRowView ligne) return null;
            return (ligne, mois);
        }

        /// <summary>
        /// Example: opening the menu on April (index 3) copies April's amount into months 4 to 11,
        /// May through December. Ends the current edit first so an amount just typed is copied; a
        /// null month copies as 0.
        /// </summary>
        void RecopieMoisSuivants()
        {
            if (_caseMenu is not var (ligne_, mois_) || mois_ >= 11) return;
            Table_BUDGET.CurrentCell?.EndEdit(true);
            decimal montant = ligne_.Row[Mois[mois_]] is decimal d ? d : 0;
            RemplitMois(ligne_.Row, mois_ + 1, montant);
        }

        void RemplitMois(DataRow r, int depuis, decimal montant)
        {
            // Cancels any open editor so it cannot write its old value back over the filled
            // months; each assignment fires ColumnChanged, which sets _modifie and recomputes the
            // total.
            Table_BUDGET.CurrentCell?.CancelEdit();
            for (int i = depuis; i < 12; i++) r[Mois[i]] = montant;
            Table_BUDGET.Refresh();
        }

        /// <summary>
        /// Nulls count as 0. Example: January 100, February null and ten months at 50 give 100 + 0
        /// + 500 = 600.
        /// </summary>
        static void Total(DataRow r)
        {
            decimal s = 0;
            foreach (var m in Mois) s += r[m] is DBNull ? 0m : (decimal)r[m];
            r["TOTALANNEE"] = s;
        }

        /// <summary>
        /// A new row has no IDBUDGET, so Enregistre inserts it, and no sub-family, so Enregistre
        /// blocks saving until one is picked.
        /// </summary>
        void AjouteLigne()
        {
            if (_budgetAffiche == 0)
            {
                Outils.Info("Vous devez d'abord sélectionner un nom de budget.");
                Combo_NOMBUDGET.Focus();
                return;
            }
            var r = _lignes.NewRow();
            r["DEPREVTRANS"] = 1;
            foreach (var m in Mois) r[m] = 0m;
            r["TOTALANNEE"] = 0m;
            _lignes.Rows.Add(r);
            _modifie = true;
            // Selects and scrolls to the new last row.
            Table_BUDGET.SelectedIndex = _lignes.Rows.Count - 1;
            Table_BUDGET.TableControl.ScrollRows.ScrollInView(
                Syncfusion.WinForms.DataGrid.DataGridIndexResolver.ResolveToRowIndex(Table_BUDGET.TableControl, _lignes.Rows.Count - 1));
        }

        /// <summary>
        /// A saved row is deleted from the database immediately, regardless of Enregistre; an
        /// unsaved row is only removed from the table.
        /// </summary>
        void SupprimeLigne()
        {
            if (Table_BUDGET.SelectedItem is not DataRowView ligne) return;
            if (!Outils.OuiNon("Etes vous certain de vouloir supprimer la ligne sélectionnée ?")) return;
            if (ligne.Row["IDBUDGET"] is not DBNull)
                Bdd.Execute("DELETE FROM BUDGET WHERE IDBUDGET = @B", ("@B", ligne.Row["IDBUDGET"]));
            _lignes.Rows.Remove(ligne.Row);
            _modifie = true;
        }

        void Enregistre()
        {
            // Commits the value being typed so it is validated and saved.
            Table_BUDGET.CurrentCell?.EndEdit(true);
            if (_lignes == null || _lignes.Rows.Count == 0)
            {
                Outils.Info("Il n'y a pas de ligne de budget saisie dans votre table.");
                return;
            }
            if (_budgetAffiche == 0)
            {
                Outils.Info("Sélectionnez un nom de budget.");
                return;
            }
            // Validation runs in order (rows exist, budget chosen, sub-family set, movement set,
            // no duplicates), and nothing is written unless all checks pass.
            var lignes = _lignes.Rows.Cast<DataRow>().ToList();
            if (lignes.Any(r => r["IDSOUSFAMILLE"] is DBNull))
            {
                Outils.Info("Certaines lignes n'ont pas de sous famille sélectionnée." + Environment.NewLine + Environment.NewLine
                    + "Modifiez votre sélection pour pouvoir enregistrer votre budget.");
                return;
            }
            if (lignes.Any(r => r["DEPREVTRANS"] is DBNull || (int)r["DEPREVTRANS"] == 0))
            {
                Outils.Info("Certaines lignes n'ont pas de choix de mouvement sélectionné." + Environment.NewLine + Environment.NewLine
                    + "Modifiez votre sélection pour pouvoir enregistrer votre budget.");
                return;
            }
            // The key is sub-family plus movement: two expense rows for the same sub-family are
            // refused, one expense and one revenue are allowed.
            if (lignes.GroupBy(r => ((long)r["IDSOUSFAMILLE"], (int)r["DEPREVTRANS"])).Any(g => g.Count() > 1))
            {
                Outils.Info("Vous avez sélectionné plusieurs lignes avec la même sous-famille et le même choix de mouvement."
                    + Environment.NewLine + Environment.NewLine
                    + "Modifiez votre sélection pour pouvoir enregistrer votre budget.");
                return;
            }
            foreach (var r in lignes)
            {
                var v = new Dictionary<string, object>
                {
                    ["IDNOMBUDGET"] = _budgetAffiche,
                    ["IDSOUSFAMILLE"] = r["IDSOUSFAMILLE"],
                    ["DEPREVTRANS"] = r["DEPREVTRANS"],
                    ["TOTALANNEE"] = r["TOTALANNEE"],
                };
                foreach (var m in Mois) v[m] = r[m];
                // Rows without an id are inserted and get their new id back, so a later save
                // updates them instead of inserting again; _charge keeps that write from marking
                // the table modified.
                if (r["IDBUDGET"] is DBNull)
                {
                    _charge = true;
                    try { r["IDBUDGET"] = Bdd.AjouteId("BUDGET", v, "IDBUDGET"); }
                    finally { _charge = false; }
                }
                else
                    Bdd.Modifie("BUDGET", v, "IDBUDGET", r["IDBUDGET"]);
            }
            _modifie = false;
            Outils.Info("Votre budget a bien été sauvegardé.");
        }
    }
}
