/*
 * Shows a database query in a grid with New, Edit and Delete operations. Each operation appears as
 * both a context-menu item and a side button, and runs through Protege so its exceptions are
 * logged rather than escaping. TableauSP owns the grid and reloads it on Load, on Rafraîchir,
 * after a validated form and after a deletion, restoring the selected row by its key column;
 * subclasses supply the three operations. Fen_PersonneTableau applies this to PERSONNE, adding a
 * creation limit, deletion guards and a password action. That action opens FEN_ModifPasse, which
 * checks the old password against the stored LOGIN digest before storing the new one.
 */
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using System.Data;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Tableaux gérés : liste + boutons Nouveau / Modifier / Supprimer,
    /// double-clic = modifier, menu contextuel = toutes les opérations.
    /// </summary>
    public abstract class TableauSP : FenetreTitre
    {
        /// <summary>
        /// Only the columns passed to the constructor are shown because AutoGenerateColumns is off,
        /// so other query columns, such as the key, stay in each row but hidden.
        /// </summary>
        protected readonly SfDataGrid TABLE;
        protected readonly ContextMenuStrip Menu = new ContextMenuStrip { Font = Theme.Police };
        /// <summary>
        /// Rerun by Affiche on every reload.
        /// </summary>
        private readonly string _sql;
        /// <summary>
        /// Key column read by IdSelectionne, used to restore the selection and in the DELETE of
        /// SupprimeLigne.
        /// </summary>
        private readonly string _colId;
        private readonly ToolTip _bulle = new ToolTip();
        /// <summary>
        /// Vertical offset for the next side button, grown by 34 on each Action call.
        /// </summary>
        private int _yBouton;

        protected abstract void Nouveau();
        protected abstract void Modifier();
        protected abstract void Supprimer();

        /// <summary>Le tableau a été modifié : à relire / à prendre en compte (ex. le groupe de la personne connectée).</summary>
        public bool Modifie { get; protected set; }

        /// <summary>
        /// The window is the grid size plus margins for the button column and title bar; for
        /// example, 614 x 422 gives 694 x 486.
        /// </summary>
        protected TableauSP(string titre, int largeurTable, int hauteurTable, string sql, string colId,
                            params (string nom, string entete, int largeur)[] colonnes)
            : base(titre, largeurTable + 80, hauteurTable + 64, false)
        {
            _sql = sql;
            _colId = colId;
            BoutonsTitre(true, true);
            StartPosition = FormStartPosition.CenterParent;

            TABLE = new SfDataGrid
            {
                Name = "TABLE_SP",
                Location = new Point(14, 44),
                Size = new Size(largeurTable, hauteurTable),
                AutoGenerateColumns = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            TABLE.BeginInit();
            // A width of 0 or less makes the column fill the remaining space; in
            // Fen_PersonneTableau NOMPRENOM (0) fills and PROFIL stays at 220.
            foreach ((string nom, string entete, int largeur) in colonnes)
            {
                var c = new GridTextColumn { MappingName = nom, HeaderText = entete };
                if (largeur > 0) c.Width = largeur; else c.AutoSizeColumnsMode = AutoSizeColumnsMode.Fill;
                TABLE.Columns.Add(c);
            }
            TABLE.EndInit();
            Theme.StyleTable(TABLE);
            CadrageCampinGest.Applique(TABLE);
            TABLE.ContextMenuStrip = Menu;
            TABLE.CellDoubleClick += (s, e) =>
            {
                // Header and other non-data rows are ignored, so only a double-click on a record
                // opens Modifier.
                if (e.DataRow.RowType == RowType.DefaultRow) Protege(Modifier);
            };
            Controls.Add(TABLE);

            // These calls fix the menu order (items 0 to 2) and the button order top to bottom;
            // Fen_PersonneTableau relies on these positions when it rearranges the menu.
            Action("Nouveau", "IA_Nouveau_Bleu_16.png", "+", "Nouveau", Nouveau);
            Action("Modifier", "IA_Modifier_Bleu_16.png", "M", "Modifier la ligne sélectionnée", Modifier);
            Action("Supprimer", "IA_Supprimer_Rouge_16.png", "-", "Supprimer la ligne sélectionnée", Supprimer);
            // The separator lands at index 3 and Rafraîchir at index 4.
            Menu.Items.Add(new ToolStripSeparator());
            Menu.Items.Add("Rafraîchir", null, (s, e) => Protege(() =>
            {
                Cursor = Cursors.WaitCursor;
                // The cursor is restored even when the reload throws, before Protege logs the
                // error.
                try { Affiche(); } finally { Cursor = Cursors.Default; }
            }));

            // The first fill happens when the form loads, after any subclass constructor has
            // finished its own setup.
            Load += (s, e) => Protege(Affiche);
        }

        /// <summary>Ajoute une opération (menu contextuel + bouton à droite de la liste).</summary>
        protected void Action(string libelle, string image, string texte, string aide, Action a)
        {
            // The menu item and the button run the same action, and both are wrapped in Protege.
            Menu.Items.Add(libelle, ImagesCampinGest.Charge(image), (s, e) => Protege(a));
            var b = new BoutonCampinGest
            {
                Location = new Point(TABLE.Right + 8, TABLE.Top + _yBouton),
                Size = new Size(30, 30),
                Image = ImagesCampinGest.Charge(image),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // When Charge gives no image, the short text (for example "+") labels the button
            // instead.
            if (b.Image == null) b.Text = texte;
            _bulle.SetToolTip(b, aide);
            b.Click += (s, e) => Protege(a);
            Controls.Add(b);
            // 30 pixels of button plus a 4-pixel gap; the fourth button sits at TABLE.Top + 102.
            _yBouton += 34;
        }

        protected void Affiche()
        {
            // The key is read before the source is replaced, so the same record can be found again
            // in the new data.
            long id = IdSelectionne;
            TABLE.DataSource = Bdd.Requete(_sql);
            // With no previous selection, the list is reloaded and nothing is reselected.
            if (id == 0) return;
            // Linear scan for the first row with the same key; the grid's items are DataRowViews,
            // so the matching view is looked up in DefaultView and selected.
            foreach (DataRow r in ((DataTable)TABLE.DataSource).Rows)
            {
                if (Convert.ToInt64(r[_colId]) == id)
                {
                    TABLE.SelectedItem = ((DataTable)TABLE.DataSource).DefaultView.Cast<DataRowView>().FirstOrDefault(v => v.Row == r);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns 0 when nothing is selected, so every operation treats a key of 0 as no
        /// selection.
        /// </summary>
        protected long IdSelectionne => LigneSelectionnee is DataRowView v ? Convert.ToInt64(v[_colId]) : 0L;

        protected DataRowView LigneSelectionnee => TABLE.SelectedItem as DataRowView;

        /// <summary>Ouvre une fiche ; si elle est validée, rafraîchit la liste et retourne true.</summary>
        protected bool OuvreFiche(Form f)
        {
            // The form is disposed whether or not it was validated, so callers must not reuse it.
            using (f)
            {
                if (f.ShowDialog(this) != DialogResult.OK) return false;
            }
            // Modifie is set and the list reloaded only on OK; a cancelled form changes nothing
            // here.
            Modifie = true;
            Affiche();
            return true;
        }

        /// <summary>Suppression de la ligne sélectionnée ; en cas d'échec, affiche le message donné (sinon celui de l'erreur).</summary>
        protected void SupprimeLigne(string table, string messageUtilise = null)
        {
            long id = IdSelectionne;
            // Without a selection, nothing is asked and nothing is deleted.
            if (id == 0) return;
            if (!Outils.OuiNon("Voulez-vous supprimer l'enregistrement?")) return;
            try
            {
                // Deletes by the key column given to the constructor, with the id passed as
                // parameter @I.
                Bdd.Execute("DELETE FROM " + table + " WHERE " + _colId + " = @I", ("@I", id));
            }
            catch (Exception ex)
            {
                // On failure Modifie and the list stay unchanged, and the caller's message, if
                // given, replaces the exception text.
                Outils.Erreur(messageUtilise ?? ex.Message);
                return;
            }
            Modifie = true;
            Affiche();
        }

        protected void Protege(Action a)
        {
            // The exception is shown through JournalErreurs and not rethrown, so one failed action
            // leaves the window open.
            try { a(); }
            catch (Exception ex) { JournalErreurs.Affiche(ex); }
        }

        /// <summary>Convertit une couleur WinDev ($BBGGRR) stockée dans un entier.</summary>
        internal static Color Couleur(int c) => Color.FromArgb(c & 0xFF, (c >> 8) & 0xFF, (c >> 16) & 0xFF);
    }

    // ---------------------------------------------------------------- Collaborateurs
    // - Nouveau / Modifier : fiche Fiche_Personne.
    // - Supprimer : refusé pour son propre compte et pour le dernier "Superviseur" (sans groupware).
    // La saisie du mot de passe est dans une fenêtre FEN_ModifPasse (l'ancien mot de passe n'est demandé que s'il y en a un).

    public class Fen_PersonneTableau : TableauSP
    {
        /// <summary>
        /// The LEFT JOIN keeps people with no matching group, and COALESCE labels them
        /// 'Superviseur'. LOGIN is loaded but not shown; MotDePasse reads it to see whether a
        /// password exists.
        /// </summary>
        public Fen_PersonneTableau()
            : base("Gestion des collaborateurs", 614, 422,
                   "SELECT P.PECLEUNIK, P.NOMPRENOM, P.LOGIN, COALESCE(G.NOMGROUPWARE, 'Superviseur') AS PROFIL "
                   + "FROM PERSONNE P LEFT JOIN GROUPWARE G ON G.IDGROUPWARE = P.IDGROUPWARE ORDER BY " + Bdd.Alpha("P.NOMPRENOM"),
                   "PECLEUNIK",
                   ("NOMPRENOM", "Collaborateur", 0), ("PROFIL", "Droits (groupware)", 220))
        {
            // Added after the base items, so it starts at the end of the menu and becomes the
            // fourth side button.
            Action("Saisir/modifier le mot de passe", "IA_ChangerMotDePasse_Bleu_16.png", "*",
                   "Saisir ou modifier le mot de passe du collaborateur sélectionné", MotDePasse);
            // le mot de passe se place juste après Supprimer, entre deux séparateurs
            var motDePasse = Menu.Items[Menu.Items.Count - 1];
            // From [New, Edit, Delete, sep, Refresh, Password], removal leaves [New, Edit, Delete,
            // sep, Refresh].
            Menu.Items.Remove(motDePasse);
            Menu.Items.Insert(3, new ToolStripSeparator());
            // The result is [New, Edit, Delete, sep, Password, sep, Refresh].
            Menu.Items.Insert(4, motDePasse);
        }

        protected override void Nouveau()
        {
            // When the flag is false and the table already has 5 people (5 > 4), creation is
            // refused, so at most 5 can exist.
            if (!Globales.gbActivé && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE")) > 4)
            {
                Outils.Info("En version DEMO, vous ne pouvez pas créer plus de 5 collaborateurs.");
                return;
            }
            // Key 0 with "Création" opens an empty record.
            OuvreFiche(new Fiche_Personne("Création", 0));
        }

        protected override void Modifier()
        {
            long id = IdSelectionne;
            if (id == 0) return;
            // Stops here when the form was cancelled.
            if (!OuvreFiche(new Fiche_Personne("Modif", id))) return;

            // si le collaborateur connecté a été modifié, on actualise son nom
            if (id == Globales.gnUtilisateur)
            {
                // A null result becomes an empty name rather than throwing.
                Globales.gsGPWPersonne = Convert.ToString(Bdd.Valeur("SELECT NOMPRENOM FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", id)) ?? "").Trim();
            }
        }

        protected override void Supprimer()
        {
            long id = IdSelectionne;
            if (id == 0) return;
            // The connected account can never be deleted from this list.
            if (id == Globales.gnUtilisateur)
            {
                Outils.Info("Vous ne pouvez pas supprimer le collaborateur avec lequel vous êtes connecté.");
                return;
            }
            if (Fiche_Personne.EstDernierSuperviseur(id))
            {
                Outils.Info("Ce collaborateur est le dernier \"Superviseur\" (sans groupware) : vous ne pouvez pas le supprimer.");
                return;
            }
            if (!Outils.OuiNon("Voulez-vous supprimer l'enregistrement?")) return;
            // This method runs through Protege, so a failed DELETE is logged and Modifie stays
            // unchanged.
            Bdd.Execute("DELETE FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", id));
            Modifie = true;
            Affiche();
        }

        /// <summary>Saisie ou modification du mot de passe du collaborateur sélectionné (fenêtre FEN_ModifPasse).</summary>
        private void MotDePasse()
        {
            var ligne = LigneSelectionnee;
            if (ligne == null) return;
            // Without the P_PASSWORD right, the action stops silently.
            if (!Droits.Autorise("P_PASSWORD")) return;

            // avertissement si le collaborateur n'a jamais saisi de mot de passe
            if (Convert.ToString(ligne["LOGIN"]).Trim() == "")
            {
                // Shown when LOGIN is blank, which FEN_ModifPasse.Valide also treats as no
                // password yet.
                Outils.Info("ATTENTION :" + Environment.NewLine + Environment.NewLine +
                            "Le collaborateur sélectionné n'a pas encore saisi son mot de passe." + Environment.NewLine + Environment.NewLine +
                            "Dans la fenêtre qui va s'ouvrir, ne renseignez donc pas l'ancien mot de passe et saisissez 2 fois le mot de passe que vous souhaitez créer.");
            }
            // The key comes from the hidden PECLEUNIK column; the dialog result is not used and
            // the list is not reloaded.
            using (var f = new FEN_ModifPasse(Convert.ToInt64(ligne["PECLEUNIK"])))
            {
                f.ShowDialog(this);
            }
        }
    }

    /// <summary>
    /// Modification ou saisie du mot de passe d'un collaborateur : ancien / nouveau / confirmation, champs masqués.
    /// </summary>
    public class FEN_ModifPasse : FenetreTitre
    {
        private readonly long _id;
        /// <summary>
        /// The three input fields: old password, new password and confirmation, all masked.
        /// </summary>
        private readonly ChampSaisie AncienCodedePasse, CodedePasse, ConfirmeCodedePasse;

        public FEN_ModifPasse(long idPersonne) : base("Modification ou saisie d'un mot de passe", 426, 270)
        {
            _id = idPersonne;
            StartPosition = FormStartPosition.CenterParent;
            // The person's name is read once, for the heading; a missing record gives an empty
            // name.
            string nom = Convert.ToString(Bdd.Valeur("SELECT NOMPRENOM FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", _id)) ?? "").Trim();
            Controls.Add(new Label
            {
                Text = "Modifier ou saisir le mot de passe du collaborateur :" + Environment.NewLine + nom,
                UseMnemonic = false, Location = new Point(16, 38), Size = new Size(393, 50), TextAlign = ContentAlignment.TopCenter,
                ForeColor = Theme.Texte, Font = Theme.PoliceTitre
            });
            // Fields are placed at y 104, 141 and 178, 37 pixels apart.
            AncienCodedePasse = Mdp("Ancien Mot de passe :", 104);
            CodedePasse = Mdp("Nouveau Mot de passe :", 141);
            ConfirmeCodedePasse = Mdp("Confirmation Nouveau :", 178);

            var ok = new BoutonCampinGest { Text = "OK", Location = new Point(119, 231), Size = new Size(90, 24), Principal = true };
            var annuler = new BoutonCampinGest { Text = "Annuler", Location = new Point(215, 231), Size = new Size(90, 24) };
            // Only a successful Valide sets DialogResult.OK; Annuler closes without it.
            ok.Click += (s, e) => Protege(Valide);
            annuler.Click += (s, e) => Close();
            Controls.Add(ok);
            Controls.Add(annuler);
            // Enter triggers OK and Escape triggers Annuler.
            AcceptButton = ok;
            CancelButton = annuler;

            // Local helper that builds a labelled, masked field, adds it to the form and returns
            // it.
            ChampSaisie Mdp(string lib, int y)
            {
                var c = new ChampSaisie { Libelle = lib, LargeurLibelle = 150, Location = new Point(39, y), Size = new Size(358, 30) };
                c.Saisie.UseSystemPasswordChar = true;
                Controls.Add(c);
                return c;
            }
        }

        private void Valide()
        {
            // The record is reread at validation; if it no longer exists, the dialog closes
            // without OK.
            var p = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", _id);
            if (p == null) { Close(); return; }

            // DBNull and blank values both count as no password.
            string codeEmpreinte = p["LOGIN"] is DBNull ? "" : Convert.ToString(p["LOGIN"]).Trim();
            // un mot de passe déjà saisi doit être confirmé par son ancienne valeur ;
            // si le collaborateur n'a pas encore de mot de passe (champ Login vide), aucune ancienne valeur n'est demandée.
            bool ancienOk = codeEmpreinte == "" ? AncienCodedePasse.Valeur == ""
                                               : Demarrage.EmpreinteMotDePasse(AncienCodedePasse.Valeur) == codeEmpreinte;
            // With no stored digest the old field must be empty; otherwise its digest must equal
            // LOGIN.
            if (!ancienOk)
            {
                Outils.Info("L'ancien Mot de passe saisi n'est pas correct." + Environment.NewLine + Environment.NewLine +
                            "Veuillez renouveler l'opération.");
                // Only the old field is cleared, so the new entries are kept for the retry.
                AncienCodedePasse.Valeur = "";
                AncienCodedePasse.Saisie.Focus();
                return;
            }
            // A new password of only spaces is refused, but the untrimmed value is what gets
            // compared and stored.
            if (CodedePasse.Valeur.Trim() == "")
            {
                Outils.Info("Le mot de passe est obligatoire.");
                CodedePasse.Saisie.Focus();
                return;
            }
            if (CodedePasse.Valeur != ConfirmeCodedePasse.Valeur)
            {
                Outils.Info("Les codes saisis ne sont pas les mêmes. Veuillez renouveler l'opération.");
                // Both new fields are cleared so they are retyped together.
                CodedePasse.Valeur = "";
                ConfirmeCodedePasse.Valeur = "";
                CodedePasse.Saisie.Focus();
                return;
            }

            // Stores the digest from EmpreinteMotDePasse, the same function used for the
            // old-password check, so the two must stay in step.
            Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L WHERE PECLEUNIK = @P",
                ("@L", Demarrage.EmpreinteMotDePasse(CodedePasse.Valeur)), ("@P", _id));
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Protege(Action a)
        {
            // Same logging behaviour as TableauSP.Protege, duplicated because this form does not
            // derive from it.
            try { a(); }
            catch (Exception ex) { JournalErreurs.Affiche(ex); }
        }
    }

    internal static class NomSansPointVirgule
    {
        /// <summary>Un nom ne doit pas contenir ";" : retourne true si le nom saisi est refusé (message + retour sur le champ).</summary>
        public static bool Refuse(ChampSaisie c, string quoi)
        {
            // Any ";" anywhere in the value refuses it; callers must stop saving when this returns
            // true.
            if (!c.Valeur.Contains(";")) return false;
            Outils.Info("Vous ne pouvez pas utiliser le caractère ; dans le nom d'" + quoi + ".");
            c.Saisie.Focus();
            return true;
        }
    }
}
