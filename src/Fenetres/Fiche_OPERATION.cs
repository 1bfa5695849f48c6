/*
 * Edits one row of the OPERATION table, a debit or credit entry, in a form whose fields are built
 * in the constructor. The Creation override fills the fields from a prefill object, Lit fills them
 * from the database row, and Valide checks them and inserts or updates the row. When the form is
 * not opened for consultation, Lit locks the row under the "OPERATION" key, and the lock is
 * released when the form closes. Transfer entries get a disabled account combo, and Valide refuses
 * any account change on them. Analysis posts are child rows edited in a sub-dialog and reloaded by
 * MajPostes, which also keeps the running totals.
 */
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace ZalriTix.Fenetres
{
    /// <summary>Gestion des écritures : opérations au débit ou au crédit, rattachées à un compte, une sous-famille, un mode de paiement.</summary>
    public class Fiche_OPERATION : FicheSimple
    {
        /// <summary>
        /// Preset values for a new entry; ids left at zero mean no preset link, and Creation copies
        /// every field into the controls as is.
        /// </summary>
        public sealed class Nouvelle
        {
            public long IdCompte, IdSousFamille, IdModePaiement, IdSimulation, IdCompteTransfert;
            public DateTime Date;
            public string Libelle = "";
            /// <summary>
            /// 1 means debit and 2 means credit; Creation shows any value other than 2 as a debit.
            /// </summary>
            public int DC = 1;
            public bool Simulation, Transfert;
        }
        /// <summary>
        /// Never null: the constructor substitutes an empty Nouvelle when no preset is given.
        /// </summary>
        private readonly Nouvelle _prerempli;

        private readonly ChampDate Sai_Date;
        private readonly ChampSaisie Sai_Montant, Libelle, Note;
        private readonly RadioButton RadDebit, RadCredit;
        private readonly ChampCombo Combo_IDCompte, Combo_IDSOUSFAMILLE, Combo_IDModePaiement, Combo_IDSimulation, Combo_IDCompteTransfert, Combo_IDAbonnement;
        private readonly CheckBox Int_Simulation, INT_OPDETRANSFERT, Int_Pointee, OpImport;
        private readonly Syncfusion.WinForms.DataGrid.SfDataGrid Table_Postes;
        private readonly Label LIB_Somme;
        private readonly ZoneDocuments Documents;

        /// <summary>
        /// True only once Lit has obtained the lock, so FormClosed releases the lock only when this
        /// form actually holds it.
        /// </summary>
        private bool _bloque;
        /// <summary>Id de l'opération d'origine quand cette écriture est le côté recette d'un transfert : on ne change pas son compte (le lien du transfert).</summary>
        private long _idOrigineTransfert;
        /// <summary>Compte lu à l'ouverture : s'il n'a pas changé à l'enregistrement, la combo désactivée ne bloque rien.</summary>
        private long _idCompteLu;
        /// <summary>
        /// Recomputed by each MajPostes call; AjoutePoste subtracts them from the entry amount and
        /// from 100 to offer what is left to allocate.
        /// </summary>
        private decimal _totalPostes, _totalPourcent;

        /// <summary>Id de l'opération une fois validée (nouvelle comprise).</summary>
        public long IdOperation => Id;

        /// <summary>
        /// The mode string is compared with "Consultation" and "Création" throughout, and the post
        /// sub-dialog is opened with "Modif".
        /// </summary>
        public Fiche_OPERATION(string mode, long id, Nouvelle creation = null) : base("Gestion des écritures", 1046, 652, mode, id, 952, 44)
        {
            _prerempli = creation ?? new Nouvelle();

            Sai_Date = Ajoute(new ChampDate { Libelle = "Date", LargeurLibelle = 120, Location = new System.Drawing.Point(14, 44), Size = new System.Drawing.Size(250, 28) });
            Sai_Montant = Montant("Montant", 14, 76, 250, 120);
            Libelle = Saisie("Libellé", 14, 108, 444, 28, 120, 50);

            // Débit / Crédit.
            Ajoute(new Label { Text = "Débit / Crédit", Location = new System.Drawing.Point(14, 140), Size = new System.Drawing.Size(120, 26), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = Theme.Gris });
            RadDebit = Ajoute(new RadioButton { Text = "Débit", Location = new System.Drawing.Point(134, 141), Size = new System.Drawing.Size(100, 24), ForeColor = Theme.Gris, Checked = true });
            RadCredit = Ajoute(new RadioButton { Text = "Crédit", Location = new System.Drawing.Point(244, 141), Size = new System.Drawing.Size(100, 24), ForeColor = Theme.Gris });

            Combo_IDCompte = Combo("Compte", 14, 172, 444, ComptesVisibles.Sql("IDCOMPTE, NOMCOMPTE", ""), "NOMCOMPTE", "IDCOMPTE");
            Combo_IDSOUSFAMILLE = Combo("Sous-famille", 14, 202, 444,
                "SELECT S.IDSOUSFAMILLE, S.SOUSFAMILLE || ' (' || F.FAMILLE || ')' AS NOM FROM SOUSFAMILLE S JOIN FAMILLE F ON F.IDFAMILLE = S.IDFAMILLE ORDER BY " + Bdd.Alpha("S.SOUSFAMILLE"), "NOM", "IDSOUSFAMILLE");
            Combo_IDModePaiement = Combo("Mode de paiement", 14, 232, 444, "SELECT IDMODEPAIEMENT, NOMMODEPAIEMENT FROM MODEPAIEMENT ORDER BY " + Bdd.Alpha("NOMMODEPAIEMENT"), "NOMMODEPAIEMENT", "IDMODEPAIEMENT");

            // Simulation / transfert / pointée.
            Int_Simulation = Ajoute(new CheckBox { Text = "Écriture de simulation", Location = new System.Drawing.Point(14, 268), Size = new System.Drawing.Size(180, 24), ForeColor = Theme.Gris });
            Combo_IDSimulation = Combo("Simulation", 200, 266, 258, "SELECT IDSIMULATION, NOMSIMULATION FROM SIMULATION ORDER BY " + Bdd.Alpha("NOMSIMULATION"), "NOMSIMULATION", "IDSIMULATION", 80);
            // The checkbox stays disabled, so the user cannot toggle it; only the preset or the
            // stored row sets its state.
            INT_OPDETRANSFERT = Ajoute(new CheckBox { Text = "Opération de transfert", Location = new System.Drawing.Point(14, 300), Size = new System.Drawing.Size(180, 24), ForeColor = Theme.Gris, Enabled = false });
            Combo_IDCompteTransfert = Combo("Vers le compte", 200, 298, 258, ComptesVisibles.Sql("IDCOMPTE, NOMCOMPTE", ""), "NOMCOMPTE", "IDCOMPTE", 80);
            // Disabled from the start: the target account can be displayed and saved but not
            // picked here.
            Combo_IDCompteTransfert.Enabled = false;
            Int_Pointee = Ajoute(new CheckBox { Text = "Opération pointée", Location = new System.Drawing.Point(14, 332), Size = new System.Drawing.Size(180, 24), ForeColor = Theme.Gris });
            Combo_IDAbonnement = Combo("Abonnement", 200, 330, 258, "SELECT IDABONNEMENT, NOMABONNEMENT FROM ABONNEMENT ORDER BY " + Bdd.Alpha("NOMABONNEMENT"), "NOMABONNEMENT", "IDABONNEMENT", 80);
            // Display only: Valide never writes an IDABONNEMENT key when updating, and writes
            // DBNull when creating.
            Combo_IDAbonnement.Enabled = false;
            OpImport = Ajoute(new CheckBox { Text = "Opération issue d'une importation Excel", Location = new System.Drawing.Point(14, 364), Size = new System.Drawing.Size(300, 24), ForeColor = Theme.Gris });

            Note = Ajoute(new ChampSaisie { Libelle = "Note", LibelleEnHaut = true, Multiligne = true, Location = new System.Drawing.Point(14, 394), Size = new System.Drawing.Size(444, 92) });

            // Postes d'analyse.
            Ajoute(new Label { Text = "Postes d'analyse", Location = new System.Drawing.Point(14, 494), Size = new System.Drawing.Size(200, 20), ForeColor = Theme.Gris, Font = Theme.PoliceTitre });
            // The zero-width IDPOSTE_ANALYSE_OPERATION column keeps the child row id in the bound
            // data, so ModifiePoste and RetirePoste can read it from the selected row.
            Table_Postes = Table("Table_REQ_OPERATION_POSTE", 14, 516, 444, 100,
                ("NOMPOSTE", "Nom du poste d'analyse", 210, "", HorizontalAlignment.Left),
                ("POURCENT", "Pourcentage", 100, "", HorizontalAlignment.Right),
                ("MONTANTTXT", "Montant", 110, "", HorizontalAlignment.Right),
                ("IDPOSTE_ANALYSE_OPERATION", "", 0, "", HorizontalAlignment.Left));
            // Left empty until MajPostes writes the summed percentage and amount.
            LIB_Somme = Ajoute(new Label { Location = new System.Drawing.Point(14, 620), Size = new System.Drawing.Size(444, 22), ForeColor = Theme.Gris, TextAlign = System.Drawing.ContentAlignment.MiddleRight });

            Plus(466, 516, "Affecter une partie de l'écriture à un poste d'analyse", AjoutePoste).Size = new System.Drawing.Size(32, 26);
            var retirer = Ajoute(new BoutonCampinGest { Text = "−", Location = new System.Drawing.Point(466, 546), Size = new System.Drawing.Size(32, 26) });
            Bulle.SetToolTip(retirer, "Retirer le poste d'analyse sélectionné");
            retirer.Click += (s, e) => Protege(RetirePoste);
            // Only data rows react, so a double-click on a header or other non-data row does not
            // open the edit dialog.
            Table_Postes.CellDoubleClick += (s, e) => { if (e.DataRow.RowType == RowType.DefaultRow) Protege(ModifiePoste); };

            // Documents joints : 2 cartes côte à côte, tout à droite du formulaire.
            Documents = Ajoute(new ZoneDocuments(424, 598) { Location = new System.Drawing.Point(514, 44) });
            // A delegate rather than a copied value, so the documents zone reads the current
            // checkbox state each time it asks.
            Documents.EstSimulation = () => Int_Simulation.Checked;
            Int_Simulation.CheckedChanged += (s, e) =>
            {
                Combo_IDSimulation.Enabled = Int_Simulation.Checked;
                // Resetting to 0 keeps the combo from showing a stale simulation; Valide writes
                // DBNull for IDSIMULATION whenever the box is unchecked anyway.
                if (!Int_Simulation.Checked) Combo_IDSimulation.Valeur = 0L;
            };
            // Releases the row lock taken in Lit, using the Id of the row that was read.
            FormClosed += (s, e) => { if (_bloque) Verrous.Debloque("OPERATION", Id); };
            ChampInitial = Sai_Montant;
            // Looks up the button labelled "OK" among the form's controls so Enter validates;
            // First throws if no such button exists.
            AcceptButton = Controls.OfType<BoutonCampinGest>().First(b => b.Text == "OK");
            Shown += (s, e) => Sai_Montant.Saisie.SelectAll();
        }

        /// <summary>
        /// Runs the query once, at construction, so the list shows the rows that exist when the
        /// form opens; the last argument is the label width.
        /// </summary>
        private ChampCombo Combo(string lib, int x, int y, int l, string sql, string affiche, string memo, int largeurLib = 120)
        {
            var c = Ajoute(new ChampCombo { Libelle = lib, LargeurLibelle = largeurLib, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(l, 26) });
            c.Remplit(Bdd.Requete(sql), affiche, memo, "");
            return c;
        }

        /// <summary>Récupère un identifiant de lien (null possible → 0).</summary>
        private static long IdDe(object v) => v == null || v is DBNull ? 0L : Convert.ToInt64(v);

        // ====================================================================
        // LECTURE / CRÉATION / VALIDATION.
        // ====================================================================
        protected override void Creation()
        {
            // A default (unset) date in the preset falls back to today.
            Sai_Date.Valeur = _prerempli.Date == default ? DateTime.Today : _prerempli.Date;
            AfficheMontant(Sai_Montant, 0);
            // Both radios are set explicitly, so a DC of 2 selects Crédit and anything else
            // selects Débit.
            RadDebit.Checked = _prerempli.DC != 2; RadCredit.Checked = _prerempli.DC == 2;
            Combo_IDCompte.Valeur = _prerempli.IdCompte;
            Combo_IDSOUSFAMILLE.Valeur = _prerempli.IdSousFamille;
            Combo_IDModePaiement.Valeur = _prerempli.IdModePaiement;
            Libelle.Valeur = _prerempli.Libelle;
            INT_OPDETRANSFERT.Checked = _prerempli.Transfert;
            Combo_IDCompteTransfert.Valeur = _prerempli.IdCompteTransfert;
            // A preset marked as a transfer, or one with a target account, locks the account combo
            // from the start.
            BloqueCompteTransfert(_prerempli.Transfert || _prerempli.IdCompteTransfert != 0);
            Int_Simulation.Checked = _prerempli.Simulation; Combo_IDSimulation.Enabled = _prerempli.Simulation;
            if (_prerempli.Simulation) Combo_IDSimulation.Valeur = _prerempli.IdSimulation;
            // Reloads the posts grid and resets both totals for the current Id.
            MajPostes(); Documents.Creation();
        }

        protected override bool Lit()
        {
            // A missing row makes Lit return false.
            DataRow r = Tresorerie.Lit(Id);
            if (r == null)
            {
                return false;
            }
            // The lock is only attempted outside consultation; on failure, sur holds the name of
            // the workstation currently using the row, which is shown to the user.
            if (ModeOuverture != "Consultation" && !Verrous.Bloque("OPERATION", Id, out string sur))
            {
                Outils.Info("L'opération du " + Convert.ToDateTime(r["DATE_"]).ToString("dd/MM/yyyy") + " d'un montant de " + Tresorerie.Montant(Dec(r["MONTANT"])) +
                    " est actuellement en cours d'utilisation sur le poste : " + sur + "." + Environment.NewLine + Environment.NewLine + "Vous ne pouvez pas y accéder pour le moment.");
                // BeginInvoke defers the close until Lit has returned, and returning true keeps
                // the caller from treating the row as missing.
                BeginInvoke(Close);
                return true;
            }
            // Set only after the lock has succeeded, or when no lock was needed because the mode
            // is consultation (then false).
            _bloque = ModeOuverture != "Consultation";
            Sai_Date.Valeur = Convert.ToDateTime(r["DATE_"]);
            AfficheMontant(Sai_Montant, Dec(r["MONTANT"]));
            Libelle.Valeur = Txt(r["LIBELLE"]).Trim();
            // A null DC counts as 1, so only a stored 2 selects Crédit.
            RadCredit.Checked = Convert.ToInt32(r["DC"] is DBNull ? 1 : r["DC"]) == 2;
            RadDebit.Checked = !RadCredit.Checked;
            Combo_IDCompte.Valeur = IdDe(r["IDCOMPTE"]);
            Combo_IDSOUSFAMILLE.Valeur = IdDe(r["IDSOUSFAMILLE"]);
            Combo_IDModePaiement.Valeur = IdDe(r["IDMODEPAIEMENT"]);
            Int_Simulation.Checked = Vrai(r["SIMULATION"]);
            Combo_IDSimulation.Enabled = Int_Simulation.Checked;
            Combo_IDSimulation.Valeur = IdDe(r["IDSIMULATION"]);
            INT_OPDETRANSFERT.Checked = Vrai(r["OPDETRANSFERT"]);
            Combo_IDCompteTransfert.Valeur = IdDe(r["IDCOMPTETRANSFERT"]);
            // Id of the origin operation; non-zero marks this row as the receiving side of a
            // transfer.
            _idOrigineTransfert = IdDe(r["IDOPORIGINETRASNFERT"]);
            // Kept so Valide can tell whether the value of the disabled account combo has moved
            // since reading.
            _idCompteLu = IdDe(r["IDCOMPTE"]);
            // Any one of the three transfer signs is enough to lock the account: the transfer
            // flag, a target account, or an origin operation.
            BloqueCompteTransfert(INT_OPDETRANSFERT.Checked || Combo_IDCompteTransfert.ValeurId != 0 || _idOrigineTransfert != 0);
            Int_Pointee.Checked = Vrai(r["POINTEE"]);
            Combo_IDAbonnement.Valeur = IdDe(r["IDABONNEMENT"]);
            OpImport.Checked = Vrai(r["OPIMPORT"]);
            Note.Valeur = Txt(r["NOTE"]);
            MajPostes();
            Documents.Affiche(Id);
            if (ModeOuverture == "Consultation")
            {
                Consultation(Vrai(r["POINTEE"]));
            }
            return true;
        }

        /// <summary>
        /// Null and DBNull count as false, and any non-zero number counts as true.
        /// </summary>
        private static bool Vrai(object v) => v != null && !(v is DBNull) && Convert.ToInt32(v) != 0;

        /// <summary>Le compte ne se change pas sur un transfert (la recette a pour origine l'opération du compte d'origine). Vérifié à l'enregistrement aussi.</summary>
        private void BloqueCompteTransfert(bool transfert)
        {
            // The combo is only ever disabled here and is never re-enabled, so once locked it
            // stays locked for the life of the form.
            if (!transfert)
            {
                return;
            }
            Combo_IDCompte.Enabled = false;
            Bulle.SetToolTip(Combo_IDCompte, "Écriture de transfert : le compte ne se change pas. Supprimez le transfert et recréez-le sur le bon compte.");
        }

        /// <summary>
        /// Labels and the documents zone stay usable, the OK button is hidden, Annuler becomes
        /// Fermer, and every other control is disabled.
        /// </summary>
        private void Consultation(bool pointee)
        {
            RADTITRE.Text = "  Gestion des écritures : " + (pointee ? "écriture pointée, " : "") + "consultation seulement";
            // Cleared so that Enter no longer triggers the hidden OK button.
            AcceptButton = null;
            foreach (Control c in Controls)
            {
                if (c is ZoneDocuments || c is Label)
                {
                    continue;
                }
                if (c is BoutonCampinGest b && b.Text == "OK")
                {
                    b.Visible = false;
                }
                else if (c is BoutonCampinGest x && x.Text == "Annuler")
                {
                    x.Text = "Fermer";
                }
                else
                {
                    c.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Checks run in order and the first failure returns through Refuse, so no row is written
        /// until every check has passed.
        /// </summary>
        protected override bool Valide()
        {
            // A zero id is written as DBNull, so an unselected combo stores NULL rather than 0.
            object Lien(ChampCombo c) => c.ValeurId != 0 ? (object)c.ValeurId : DBNull.Value;
            if (!Sai_Date.Valeur.HasValue)
            {
                return Refuse(Sai_Date, "Indiquez la date de l'écriture.");
            }
            if (Combo_IDCompte.ValeurId == 0)
            {
                return Refuse(Combo_IDCompte, "Choisissez le compte de l'écriture.");
            }
            // Garde de modification : le compte de l'écriture de recette d'un transfert est celui du lien.
            if (ModeOuverture != "Création" && !Combo_IDCompte.Enabled && Combo_IDCompte.ValeurId != _idCompteLu)
            {
                return Refuse(Combo_IDCompte, "Écriture de transfert : le compte ne se change pas. Supprimez le transfert et recréez-le sur le bon compte.");
            }
            // A simulation entry cannot also be pointed, so that combination is refused.
            if (Int_Pointee.Checked && Int_Simulation.Checked)
            {
                return Refuse(Int_Pointee, "Vous ne pouvez pas avoir une écriture de simulation pointée.");
            }
            if (Int_Simulation.Checked && Combo_IDSimulation.ValeurId == 0)
            {
                return Refuse(Combo_IDSimulation, "Vous avez coché l'interrupteur < Ecriture de simulation> sans sélectionner un nom de simulation.");
            }
            // The simulation flag cannot be saved while documents are attached; they must be
            // removed first.
            if (Int_Simulation.Checked && Documents.Nombre > 0)
            {
                return Refuse(Int_Simulation, "Les écritures de simulation ne reçoivent pas de documents : ce ne sont pas de vraies dépenses." + Environment.NewLine + Environment.NewLine +
                    "Retirez d'abord les documents joints, ou décochez « Écriture de simulation ».");
            }
            // Keys are OPERATION column names; IDCOMPTE goes in without Lien because the checks
            // above guarantee it is non-zero.
            var r = new Dictionary<string, object>
            {
                ["MONTANT"] = ValMontant(Sai_Montant),
                ["LIBELLE"] = Bdd.CoupePourColonne("OPERATION", "LIBELLE", Libelle.Valeur.Trim()),
                ["DC"] = RadCredit.Checked ? 2 : 1,
                ["NOTE"] = Note.Valeur,
                ["IDSOUSFAMILLE"] = Lien(Combo_IDSOUSFAMILLE),
                ["IDCOMPTE"] = Combo_IDCompte.ValeurId,
                ["SIMULATION"] = Int_Simulation.Checked ? 1 : 0,
                ["IDSIMULATION"] = Int_Simulation.Checked ? Lien(Combo_IDSimulation) : DBNull.Value,
                ["POINTEE"] = Int_Pointee.Checked ? 1 : 0,
                ["IDMODEPAIEMENT"] = Lien(Combo_IDModePaiement),
                ["OPDETRANSFERT"] = INT_OPDETRANSFERT.Checked ? 1 : 0,
                ["IDCOMPTETRANSFERT"] = Lien(Combo_IDCompteTransfert),
                ["OPIMPORT"] = OpImport.Checked ? 1 : 0,
            };
            // The date is handed to Tresorerie.DateDans together with the dictionary instead of
            // being set as a key here.
            Tresorerie.DateDans(r, Sai_Date.Valeur.Value);
            if (ModeOuverture == "Création")
            {
                r["IDABONNEMENT"] = DBNull.Value;
                r["IDOPORIGINETRASNFERT"] = DBNull.Value;
                // AjouteId returns the new key, which replaces Id before the pending documents are
                // saved against it.
                Id = Bdd.AjouteId("OPERATION", r, "IDOPERATION");
                Documents.EnregistreEnAttente(Id);
            }
            else
            {
                // The update dictionary has no IDABONNEMENT or IDOPORIGINETRASNFERT key.
                Bdd.Modifie("OPERATION", r, "IDOPERATION", Id);
            }
            return true;
        }

        // ====================================================================
        // POSTES D'ANALYSE — l'écriture est répartie en % / montants.
        // ====================================================================
        private void MajPostes()
        {
            // A LEFT JOIN keeps allocation rows whose analysis post has no match, showing them
            // with an empty name.
            DataTable d = Bdd.Requete(
                "SELECT P.IDPOSTE_ANALYSE_OPERATION, A.NOMPOSTE, P.POURCENTAGE, P.MONTANT FROM POSTE_ANALYSE_OPERATION P " +
                "LEFT JOIN POSTE_ANALYSE A ON A.IDPOSTE_ANALYSE = P.IDPOSTE_ANALYSE WHERE P.IDOPERATION = @O ORDER BY A.NOMPOSTE", ("@O", Id));
            // Text columns are added because the grid binds to formatted strings, not to the raw
            // decimals.
            d.Columns.Add("POURCENT", typeof(string));
            d.Columns.Add("MONTANTTXT", typeof(string));
            // Both totals restart at zero, so a reload with no rows leaves them at 0.
            _totalPostes = 0;
            _totalPourcent = 0;
            foreach (DataRow r in d.Rows)
            {
                decimal p = Dec(r["POURCENTAGE"]), m = Dec(r["MONTANT"]);
                // Formatted in fr-FR with two decimals, for example 33.333 becomes "33,33 %".
                r["POURCENT"] = p.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " %";
                r["MONTANTTXT"] = Tresorerie.Montant(m);
                _totalPostes += m;
                _totalPourcent += p;
            }
            Table_Postes.DataSource = d;
            // Stays empty when there are no allocation rows.
            LIB_Somme.Text = d.Rows.Count == 0 ? "" : "Somme : " + _totalPourcent.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " %   " + Tresorerie.Montant(_totalPostes);
        }

        private void AjoutePoste()
        {
            // Allocation rows need the stored operation id, so the entry must be saved and
            // reopened first.
            if (ModeOuverture == "Création" || Id == 0)
            {
                Outils.Info("Validez d'abord l'écriture, puis rouvrez-la pour l'affecter à des postes d'analyse.");
                return;
            }
            // Offers the remainder: with an amount of 100 and existing posts totalling 60 and 60
            // %, the dialog gets 40 and 40.
            using (var f = new Fiche_POSTE_ANALYSE_OPERATION("Création", 0, Id, ValMontant(Sai_Montant) - _totalPostes, 100 - _totalPourcent))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // The grid and totals are reloaded only when the dialog returns OK.
                    MajPostes();
                }
            }
        }

        private void ModifiePoste()
        {
            // Does nothing when no row is selected.
            if (Table_Postes.SelectedItem is not DataRowView d)
            {
                return;
            }
            // In edit mode the remainders are passed as 0 and 0; the row is located by its id.
            using (var f = new Fiche_POSTE_ANALYSE_OPERATION("Modif", Convert.ToInt64(d["IDPOSTE_ANALYSE_OPERATION"]), Id, 0, 0))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    MajPostes();
                }
            }
        }

        private void RetirePoste()
        {
            if (Table_Postes.SelectedItem is not DataRowView d)
            {
                return;
            }
            if (!Outils.OuiNon("Etes vous certain de vouloir supprimer ce poste d'analyse ?"))
            {
                return;
            }
            // Deletes immediately once confirmed, without waiting for the entry's OK, then reloads
            // the grid and totals.
            Bdd.Execute("DELETE FROM POSTE_ANALYSE_OPERATION WHERE IDPOSTE_ANALYSE_OPERATION = @I", ("@I", Convert.ToInt64(d["IDPOSTE_ANALYSE_OPERATION"])));
            MajPostes();
        }
    }
}
