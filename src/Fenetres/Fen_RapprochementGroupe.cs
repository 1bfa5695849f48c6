/*
 * A dialog that matches one bank line against several bookkeeping entries at once. The caller
 * supplies a loader that returns candidate entries according to the "already pointed" checkbox,
 * plus a set of ids to pre-check. Remplit copies the candidates into a DataTable bound to the
 * grid. Each single click toggles a row's COCHE flag, and Total then recomputes the checked sum
 * against the bank amount. OK is enabled only when that sum equals the bank amount exactly with at
 * least one row checked; it then copies the matching candidate objects into Choisies, while
 * Annuler closes without touching Choisies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Events;

namespace ZalriTix.Fenetres
{
    public class Fen_RapprochementGroupe : FenetreTitre
    {
        private readonly ZalriTix.Commun.ImportExcel.Mouvement _mouvement;
        /// <summary>
        /// Receives the current state of Int_Pointees and is called again on every refill, so the
        /// candidate list can change while the dialog is open.
        /// </summary>
        private readonly Func<bool, List<ZalriTix.Commun.Rapprochement.Ecriture>> _lit;
        /// <summary>
        /// Replaced on each Remplit; the OK handler maps checked ids back to these objects, so the
        /// table rows and this list must come from the same load.
        /// </summary>
        private List<ZalriTix.Commun.Rapprochement.Ecriture> _candidats = new();
        private readonly DataTable _table = new();
        /// <summary>
        /// Stays an empty list unless OK is pressed.
        /// </summary>
        public List<ZalriTix.Commun.Rapprochement.Ecriture> Choisies { get; private set; } = new();
        private readonly CheckBox Int_Pointees;
        private readonly SfDataGrid Table_Ecritures;
        private readonly Label LibTotal;
        private readonly BoutonCampinGest BT_OK;
        /// <summary>
        /// Fixed French culture, so amounts always use comma decimals whatever the machine's
        /// culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

        public Fen_RapprochementGroupe(ZalriTix.Commun.ImportExcel.Mouvement m,
            Func<bool, List<ZalriTix.Commun.Rapprochement.Ecriture>> lit, HashSet<long> cochees, bool avecPointees)
            : base("Rapprocher avec plusieurs écritures", 820, 600, false)
        {
            _mouvement = m;
            _lit = lit;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Look.Fond;

            Controls.Add(new Label
            {
                Text = "Ligne de la banque : " + m.Date.ToString("dd/MM/yyyy") + "   " + m.Libelle + "   "
                       + (m.DC == 1 ? "Débit " : "Crédit ") + m.Montant.ToString("N2", Fr) + Environment.NewLine
                       + "Cochez les écritures dont le total fait ce montant.",
                Location = new Point(16, 44),
                Size = new Size(790, 40),
                ForeColor = Look.TexteTitre,
                Font = Theme.PoliceTitre,
                UseMnemonic = false,
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
            });
            Int_Pointees = new CheckBox { Text = "Afficher aussi les écritures déjà pointées", Checked = avecPointees, Location = new Point(16, 86), Size = new Size(400, 24), ForeColor = Theme.Texte, Font = Theme.Police };
            Controls.Add(Int_Pointees);

            _table.Columns.Add("ID", typeof(long));
            _table.Columns.Add("COCHE", typeof(bool));
            _table.Columns.Add("DATE", typeof(DateTime));
            _table.Columns.Add("LIBELLE", typeof(string));
            _table.Columns.Add("MODE", typeof(string));
            _table.Columns.Add("MONTANT", typeof(decimal));
            _table.Columns.Add("POINTEE", typeof(bool));

            Table_Ecritures = new SfDataGrid
            {
                Location = new Point(16, 114),
                Size = new Size(790, 386),
                AutoGenerateColumns = false,
                AllowEditing = false,
                DataSource = _table.DefaultView,
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
            };
            Theme.StyleTable(Table_Ecritures, false);
            // Not editable, so only the CellClick handler below flips this flag.
            Table_Ecritures.Columns.Add(new GridCheckBoxColumn { MappingName = "COCHE", HeaderText = "", Width = 40, AllowEditing = false });
            Table_Ecritures.Columns.Add(new GridDateTimeColumn { MappingName = "DATE", HeaderText = "Date", Width = 92, Format = "dd/MM/yyyy" });
            Table_Ecritures.Columns.Add(new GridTextColumn { MappingName = "LIBELLE", HeaderText = "Libellé", Width = 300 });
            Table_Ecritures.Columns.Add(new GridCheckBoxColumn { MappingName = "POINTEE", HeaderText = "Pointée", Width = 60, AllowEditing = false });
            Table_Ecritures.Columns.Add(new GridTextColumn { MappingName = "MODE", HeaderText = "Mode de paiement", Width = 150 });
            Table_Ecritures.Columns.Add(new GridNumericColumn { MappingName = "MONTANT", HeaderText = "Montant", Width = 110, Format = "N2", CellStyle = { HorizontalAlignment = HorizontalAlignment.Right } });
            // Clic (et pas le double-clic) : c'est ce qui coche.
            Table_Ecritures.CellClick += delegate(object? s, CellClickEventArgs e)
            {
                // Clicks on the header or other non-data rows carry no DataRowView and are
                // ignored.
                if (e.DataRow?.RowData is not DataRowView drv)
                    return;
                var r = drv.Row;
                // A DBNull or false value becomes true, and true becomes false.
                r["COCHE"] = !(r["COCHE"] is bool b && b);
                // Forces the grid to repaint the toggled checkbox, because the change was made on
                // the DataTable row rather than through the grid.
                Table_Ecritures.Invalidate();
                Total();
            };
            Controls.Add(Table_Ecritures);

            LibTotal = new Label { Location = new Point(16, 512), Size = new Size(560, 44), Font = Theme.PoliceTitre, Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left, UseMnemonic = false };
            Controls.Add(LibTotal);

            BT_OK = new BoutonCampinGest { Text = "OK", Location = new Point(590, 552), Size = new Size(110, 32), Principal = true, Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right };
            var bAnnuler = new BoutonCampinGest { Text = "Annuler", Location = new Point(706, 552), Size = new Size(100, 32), Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right };
            BT_OK.Click += delegate(object? s, EventArgs e)
            {
                // Reads the checks from the DataTable rather than from the grid, so grid sorting
                // does not affect which rows are taken.
                var ids = new HashSet<long>(_table.Rows.Cast<DataRow>().Where(r => r["COCHE"] is bool b && b).Select(r => Convert.ToInt64(r["ID"])));
                Choisies = _candidats.Where(c => ids.Contains(c.Id)).ToList();
                DialogResult = DialogResult.OK;
                Close();
            };
            bAnnuler.Click += delegate(object? s, EventArgs e) { Close(); };
            Controls.AddRange(new Control[] { BT_OK, bAnnuler });
            CancelButton = bAnnuler;

            // Passes the currently checked ids into the reload. An entry that is still returned
            // keeps its check, but one dropped by the new filter loses it and stays unchecked if
            // it reappears later.
            Int_Pointees.CheckedChanged += delegate(object? s, EventArgs e) { Remplit(new(_table.Rows.Cast<DataRow>().Where(r => r["COCHE"] is bool b && b).Select(r => Convert.ToInt64(r["ID"])))); };
            Remplit(cochees);
        }

        private void Remplit(HashSet<long> cochees)
        {
            // Runs before the table is cleared; any check whose id is not in cochees is lost.
            _candidats = _lit(Int_Pointees.Checked);
            _table.Rows.Clear();
            foreach (var c in _candidats)
                _table.Rows.Add(c.Id, cochees.Contains(c.Id), c.Date, c.Libelle, c.Mode, c.Montant, c.Pointee);
            Total();
        }

        private void Total()
        {
            // Recomputed from scratch on every click and refill, so no running total is kept
            // between calls.
            var cochees = _table.Rows.Cast<DataRow>().Where(r => r["COCHE"] is bool b && b).ToList();
            var somme = cochees.Sum(r => Convert.ToDecimal(r["MONTANT"]));
            // Example: bank 150,00 with 100,00 and 50,00 checked gives ecart 0; with only 100,00
            // checked it gives ecart 50,00. Decimal subtraction makes the zero test exact.
            var ecart = _mouvement.Montant - somme;
            LibTotal.Text = cochees.Count + " écriture(s) cochée(s) : " + somme.ToString("N2", Fr)
                            + "    Banque : " + _mouvement.Montant.ToString("N2", Fr) + Environment.NewLine
                            + (ecart == 0 ? "Le total correspond." : "Écart : " + ecart.ToString("N2", Fr));
            // Green when the amounts match, red otherwise.
            LibTotal.ForeColor = ecart == 0 ? Color.FromArgb(46, 139, 87) : Color.FromArgb(198, 40, 40);
            // With nothing checked the sum is 0, so a bank amount of 0 would also give ecart 0;
            // the count test keeps OK disabled in that case.
            BT_OK.Enabled = ecart == 0 && cochees.Count > 0;
        }
    }
}
