/*
 * A window that finds documents attached to entries, filtered by the date they were added and by
 * account, lists them with their sizes and a total, then deletes them from the database,
 * optionally writing each one to a folder first. The constructor builds the criteria, the grid,
 * the export options and the buttons. Recherche fills _resultat, which Purge requires and walks
 * row by row. After purging, Recherche runs again to refresh the list. Both actions run through
 * Protege, so an exception is shown to the user instead of leaving the click handler.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid.Enums;

namespace ZalriTix.Fenetres {

  /// <summary>
  ///  Purge des documents joints aux écritures.
  /// </summary>
  public class Fen_PurgeDocuments : FenetreTitre {

    private readonly CheckBox _avecDate;
    private readonly CheckBox _exporter;
    private readonly DateTimePicker _date;
    private readonly CheckedListBox _comptes;
    /// <summary>
    /// Kept in step with _comptes.Items: the list box entry at index i is the account whose id sits
    /// at index i here. Sorting or editing the list box alone would break this mapping.
    /// </summary>
    private readonly List<long> _idComptes = new List<long>();
    private readonly Syncfusion.WinForms.DataGrid.SfDataGrid _table;
    private readonly Label _resume;
    private readonly ChampSaisie _dossier;
    /// <summary>
    /// Null until the first search; Purge uses it as the list of documents to delete.
    /// </summary>
    private DataTable _resultat;

    public Fen_PurgeDocuments() : base("Purge des documents joints", 900, 600, false) {
      BoutonsTitre(false, true);

      // --- Critères ---
      _avecDate = new CheckBox { Text = "Documents ajoutés avant le", Location = new System.Drawing.Point(16, 46), AutoSize = true, ForeColor = Theme.Texte, Checked = true };
      Controls.Add(_avecDate);
      _date = new DateTimePicker { Location = new System.Drawing.Point(214, 42), Size = new System.Drawing.Size(130, 26), Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddYears(-2), Font = Theme.Police };
      Controls.Add(_date);
      _avecDate.CheckedChanged += (s, e) => _date.Enabled = _avecDate.Checked;
      Controls.Add(new Label { Text = "Comptes concernés (aucun coché : tous)", Location = new System.Drawing.Point(16, 80), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police });
      _comptes = new CheckedListBox { Location = new System.Drawing.Point(16, 100), Size = new System.Drawing.Size(420, 88), CheckOnClick = true, IntegralHeight = false, Font = Theme.Police };
      Controls.Add(_comptes);
      // Fills the ids and the displayed names in the same loop, which keeps their indices aligned.
      foreach (DataRow r in Bdd.Requete(ComptesVisibles.Sql("IDCOMPTE, NOMCOMPTE", "")).Rows) {
        _idComptes.Add(Convert.ToInt64(r["IDCOMPTE"]));
        _comptes.Items.Add(Convert.ToString(r["NOMCOMPTE"]).Trim());
      }
      BoutonCampinGest rechercher = new BoutonCampinGest { Text = "Rechercher les documents", Location = new System.Drawing.Point(460, 42), Size = new System.Drawing.Size(190, 26), Principal = true };
      Controls.Add(rechercher);
      rechercher.Click += (s, e) => Protege(Recherche);

      // --- Résultat ---
      _table = Table("Table_Purge", 16, 196, 868, 296,
        ("NOMCOMPTE", "Compte", 150, "", HorizontalAlignment.Left),
        ("DATE_", "Écriture du", 90, "date", HorizontalAlignment.Left),
        ("LIBELLE", "Libellé", 160, "", HorizontalAlignment.Left),
        ("NOMFICHIER", "Document", 270, "", HorizontalAlignment.Left),
        ("TAILLETXT", "Taille", 70, "", HorizontalAlignment.Right),
        ("DATEAJOUT", "Ajouté le", 100, "date", HorizontalAlignment.Left));
      _table.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
      _resume = new Label { Location = new System.Drawing.Point(16, 500), Size = new System.Drawing.Size(868, 20), ForeColor = Theme.Texte, Font = Theme.PoliceTitre, UseMnemonic = false, Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right };
      Controls.Add(_resume);

      // --- Export ---
      _exporter = new CheckBox { Text = "Exporter les documents avant de les supprimer, dans le dossier :", Location = new System.Drawing.Point(16, 528), AutoSize = true, ForeColor = Theme.Texte, Checked = true, Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left };
      Controls.Add(_exporter);
      _dossier = new ChampSaisie { Libelle = "", LargeurLibelle = 0, Location = new System.Drawing.Point(16, 554), Size = new System.Drawing.Size(520, 28), Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left };
      _dossier.Valeur = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents purgés SoftyGest Trésorerie");
      Controls.Add(_dossier);
      BoutonCampinGest choisir = new BoutonCampinGest { Text = "...", Location = new System.Drawing.Point(540, 556), Size = new System.Drawing.Size(30, 24), Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left };
      Controls.Add(choisir);
      choisir.Click += (s, e) => {
        using FolderBrowserDialog d = new FolderBrowserDialog { Description = "Dossier où exporter les documents" };
        if (d.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) _dossier.Valeur = d.SelectedPath;
      };
      _exporter.CheckedChanged += (s, e) => {
        _dossier.Enabled = choisir.Enabled = _exporter.Checked;
      };

      // --- Boutons ---
      BoutonCampinGest purger = new BoutonCampinGest { Text = "Purger", Location = new System.Drawing.Point(684, 554), Size = new System.Drawing.Size(100, 28), Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right };
      BoutonCampinGest fermer = new BoutonCampinGest { Text = "Fermer", Location = new System.Drawing.Point(790, 554), Size = new System.Drawing.Size(94, 28), Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right };
      Controls.Add(purger);
      Controls.Add(fermer);
      CancelButton = fermer;
      fermer.Click += (s, e) => Close();
      purger.Click += (s, e) => Protege(Purge);
    }

    /// <summary>
    /// Catches any exception from the action and hands it to JournalErreurs.Affiche. Work already
    /// done before the failure is not undone.
    /// </summary>
    private void Protege(Action action) {
      try { action(); } catch (Exception e) { JournalErreurs.Affiche(e, "Une erreur est survenue avec les documents"); }
    }

    /// <summary>
    ///  Cherche les documents selon les critères.
    /// </summary>
    private void Recherche() {
      // Starting with "1 = 1" lets each optional condition be joined with AND even when none is
      // added. The date goes in as parameter @D, while account ids are joined into the text as
      // long values.
      List<string> condition = new List<string> { "1 = 1" };
      List<(string, object)> param = new List<(string, object)>();
      if (_avecDate.Checked) { condition.Add("D.DATEAJOUT < @D"); param.Add(("@D", _date.Value.Date)); }
      // Checked list box indices become account ids. With nothing checked, no account condition is
      // added.
      List<long> retenus = _comptes.CheckedIndices.Cast<int>().Select(i => _idComptes[i]).ToList();
      if (retenus.Count > 0) condition.Add("O.IDCOMPTE IN (" + string.Join(", ", retenus) + ")");

      _resultat = Bdd.Requete(
        "SELECT D.IDDOCUMENT, D.NOMFICHIER, D.TAILLE, D.DATEAJOUT, O.DATE_, O.LIBELLE, C.NOMCOMPTE"
        + " FROM DOCUMENT D JOIN OPERATION O ON O.IDOPERATION = D.IDOPERATION JOIN COMPTE C ON C.IDCOMPTE = O.IDCOMPTE"
        + " WHERE " + string.Join(" AND ", condition) + ComptesVisibles.Et("O.IDCOMPTE")
        + " ORDER BY C.NOMCOMPTE, O.DATE_, D.DATEAJOUT", param.ToArray());
      // The display column is added after the query: a null TAILLE counts as 0. For example, sizes
      // 1000 and null give a total of 1000. AcceptChanges then marks the rows as unchanged after
      // these edits.
      _resultat.Columns.Add("TAILLETXT", typeof(string));
      long total = 0;
      foreach (DataRow r in _resultat.Rows) {
        long taille = r["TAILLE"] is DBNull ? 0 : Convert.ToInt64(r["TAILLE"]);
        total += taille;
        r["TAILLETXT"] = DocumentsTresorerie.TailleTexte(taille);
      }
      _resultat.AcceptChanges();
      _table.DataSource = _resultat;
      // With 3 rows this gives "3 documents, " followed by the formatted total and " au total."
      _resume.Text = _resultat.Rows.Count == 0
        ? "Aucun document ne correspond."
        : _resultat.Rows.Count + (_resultat.Rows.Count == 1 ? " document, " : " documents, ") + DocumentsTresorerie.TailleTexte(total) + " au total.";
    }

    /// <summary>
    /// Removes every character that is invalid in a file name by splitting on them and joining the
    /// pieces, then trims spaces and trailing dots. For example, "Relevé: mars." becomes "Relevé
    /// mars". An empty result falls back to defaut.
    /// </summary>
    private static string NomPropre(string nom, string defaut) {
      string n = string.Concat((nom ?? "").Trim().Split(Path.GetInvalidFileNameChars())).Trim().TrimEnd('.');
      return n == "" ? defaut : n;
    }

    /// <summary>
    /// If "a.pdf" exists, tries "a (2).pdf", then "a (3).pdf", and so on. It returns the first path
    /// that does not exist at the time of the check.
    /// </summary>
    private static string CheminLibre(string dossier, string nom) {
      string chemin = Path.Combine(dossier, nom);
      int n = 2;
      while (File.Exists(chemin)) { chemin = Path.Combine(dossier, Path.GetFileNameWithoutExtension(nom) + " (" + n + ")" + Path.GetExtension(nom)); n++; }
      return chemin;
    }

    /// <summary>
    ///  Exporte éventuellement les documents trouvés puis les supprime de la base, pour libérer la place qu'ils y prennent.
    /// </summary>
    private void Purge() {
      // Checks run in this order: remote access, then whether a search was done, then the S_DOC
      // right. Each check stops before any confirmation is asked.
      if (AccesDistant.Actif) { Outils.Info("La purge des documents se fait au bureau, pas à distance par Internet."); return; }
      if (_resultat == null || _resultat.Rows.Count == 0) { Outils.Info("Recherchez d'abord les documents à purger."); return; }
      if (!Droits.Autorise("S_DOC")) return;
      bool exporter = _exporter.Checked;
      string dossier = _dossier.Valeur.Trim();
      // A folder is required only when exporting.
      if (exporter && dossier == "") { Outils.Info("Indiquez le dossier où exporter les documents."); return; }
      int total = _resultat.Rows.Count;
      if (!Outils.OuiNon("Supprimer définitivement " + total + (total == 1 ? " document" : " documents") + " de la base ?" + Environment.NewLine + Environment.NewLine
        + (exporter ? "Ils seront d'abord exportés dans :" + Environment.NewLine + dossier : "ATTENTION : ils ne seront pas exportés, ils seront perdus.")))
        return;

      int fait = 0;
      using (Fen_Jauge jauge = Fen_Jauge.OuvreFille(this)) {
        foreach (DataRow r in _resultat.Rows) {
          long id = Convert.ToInt64(r["IDDOCUMENT"]);
          // Updated before each document, so the label shows the position of the current document,
          // fait + 1 out of total.
          jauge.Progression(fait, total, "Purge des documents (" + (fait + 1) + " sur " + total + ")");
          if (exporter) {
            // The search does not select CONTENU, so each document's content is loaded here, one
            // at a time.
            byte[] contenu = Bdd.Valeur("SELECT CONTENU FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id)) as byte[];
            // When exporting, a document with no content is skipped: it is neither deleted nor
            // counted in fait, so fait can end below total.
            if (contenu == null) continue;
            string sousDossier = Path.Combine(dossier, NomPropre(Convert.ToString(r["NOMCOMPTE"]), "Sans compte"));
            Directory.CreateDirectory(sousDossier);
            // Files are grouped into one subfolder per account and named after the entry date,
            // such as "2023-04-05 facture.pdf".
            string nom = Convert.ToDateTime(r["DATE_"]).ToString("yyyy-MM-dd") + " " + NomPropre(Convert.ToString(r["NOMFICHIER"]), "document");
            string chemin = CheminLibre(sousDossier, nom);
            File.WriteAllBytes(chemin, contenu);
            // The size is checked before the DELETE below. On a mismatch, the exception stops the
            // loop with this document still in the database. Documents deleted earlier stay
            // deleted, and the final message and the refresh are skipped.
            if (new FileInfo(chemin).Length != contenu.Length) throw new IOException("Écriture incomplète de " + chemin + " : purge arrêtée.");
          }
          // Each document is deleted by its own call, so a failure midway keeps every deletion
          // done before it.
          Bdd.Execute("DELETE FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id));
          fait++;
        }
      }
      Outils.Info(fait + (fait == 1 ? " document supprimé" : " documents supprimés") + " de la base." + (exporter ? Environment.NewLine + "Exportés dans : " + dossier : "") + Environment.NewLine + Environment.NewLine
        + "La place libérée dans la base sera réutilisée par les prochains documents.");
      // Notifies any subscriber, then searches again so the purged rows leave the grid while
      // skipped rows remain.
      SurveillanceDocuments.Modifies?.Invoke();
      Recherche();
    }
  }
}
