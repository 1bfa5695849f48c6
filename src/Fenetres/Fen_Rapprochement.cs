/*
 * Shows a bank statement reconciliation window. The constructor builds filter buttons, a
 * date-tolerance spinner and a grid whose DataTable mirrors the list of Ligne objects, and each
 * row stores its list position in INDEX so grid events can find the matching Ligne. Calcule gets
 * fresh lines from Rapprochement.Calcule when the form loads and whenever the tolerance changes,
 * restores sub-families the user chose and manual multi-entry groups, then RemplitTable rebuilds
 * the rows and reapplies the current filter. Clicks, combo edits and the context menu update the
 * Ligne first, then its DataTable row, and Resume recounts the totals. Valide checks that every
 * ticked line to create has a sub-family, asks for confirmation, hands all lines to
 * Rapprochement.Applique and closes with OK.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;
using static ZalriTix.Commun.ImportExcel;
using static ZalriTix.Commun.Rapprochement;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using Syncfusion.WinForms.DataGrid.Styles;
using Syncfusion.WinForms.GridCommon.ScrollAxis;

namespace ZalriTix.Fenetres;

/// <summary>
/// Rapprochement comptable d'un relevé bancaire : chaque ligne du relevé est comparée aux écritures de la comptabilité,
/// et on valide le tout d'un seul coup (cases à cocher).
/// </summary>
public class Fen_Rapprochement : FenetreTitre
{
	// Couleurs de la colonne "État"
	private static readonly Color Vert = Color.FromArgb(46, 139, 87);
	private static readonly Color Bleu = Color.FromArgb(31, 111, 197);
	private static readonly Color Gris = Color.FromArgb(138, 150, 163);
	private static readonly Color Rouge = Color.FromArgb(198, 40, 40);
	// Bleu du crédit (encaissement)
	private static readonly Color BleuCredit = Color.FromArgb(31, 95, 174);
	/// <summary>
	/// Orange marks the "À vérifier" state in the État column.
	/// </summary>
	private static readonly Color Orange = Color.FromArgb(217, 122, 0);

	private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

	/// <summary>
	/// The statement movements are kept for the window's lifetime, so each Calcule rerun starts
	/// again from the same input.
	/// </summary>
	private readonly List<Mouvement> _mouvements;
	private readonly Reglages _reglages;
	private readonly SfDataGrid Table_Rapprochement;
	private readonly NumericUpDown Sai_Tolerance;
	private readonly Label LibResume;

	/// <summary>
	/// Each Calcule replaces this list entirely. Grid rows reach it only through INDEX, so the
	/// table must be rebuilt with RemplitTable whenever the list is replaced.
	/// </summary>
	private List<Ligne> _lignes = new List<Ligne>();
	private readonly DataTable _table = new DataTable();
	/// <summary>
	/// Filter buttons are keyed by the exact ETAT text, with the empty key meaning all rows. Filtre
	/// and Resume look them up by these keys, so the keys must match the strings returned by
	/// NomEtat.
	/// </summary>
	private readonly Dictionary<string, BoutonCampinGest> _filtres = new();
	/// <summary>
	/// Holds the active filter so that RemplitTable can reapply it after rebuilding the rows.
	/// </summary>
	private string _filtre = "";

	public Fen_Rapprochement(List<Mouvement> mouvements, Reglages reglages, string nomCompte)
		: base("Rapprochement du relevé bancaire - " + nomCompte, 1180, 720, false)
	{
		_mouvements = mouvements;
		_reglages = reglages;

		BoutonsTitre(true, true);
		StartPosition = FormStartPosition.CenterScreen;
		BackColor = Look.Fond;

		LibResume = new Label { Location = new Point(16, 44), Size = new Size(1150, 42), ForeColor = Look.TexteTitre, Font = Theme.PoliceTitre, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top, UseMnemonic = false };
		Controls.Add(LibResume);

		// --- Filtres d'affichage ---
		int xf = 16;
		// Each tuple pairs the ETAT value to filter on with the button caption. Resume later
		// rewrites the captions to include counts.
		foreach (var (etat, libelle) in new[] { ("", "Toutes"), ("Rapprochée", "Rapprochées"), ("À vérifier", "À vérifier"), ("Nouvelle", "Nouvelles"), ("Déjà pointée", "Déjà pointées") })
		{
			var bt = new BoutonCampinGest { Text = libelle, Location = new Point(xf, 90), Size = new Size(126, 28) };
			string etatF = etat;
			bt.Click += (s, e) => Protege(() => Filtre(etatF));
			Controls.Add(bt);
			_filtres[etat] = bt;
			xf += 130;
		}

		var libTol = new Label { Text = "Écart de dates toléré (jours) :", Location = new Point(xf + 20, 95), AutoSize = true, ForeColor = Theme.Texte };
		Controls.Add(libTol);
		// The tolerance ranges from 0 to 31 days and starts at 5. Its value goes to
		// Rapprochement.Calcule as an int, and each change reruns the whole matching.
		Sai_Tolerance = new NumericUpDown { Location = new Point(xf + 200, 91), Width = 56, Minimum = 0, Maximum = 31, Value = 5, Font = Theme.Police };
		new ToolTip().SetToolTip(Sai_Tolerance, "Un prélèvement prévu le 5 passe souvent le 6 ou le 8 à la banque");
		Sai_Tolerance.ValueChanged += (s, e) => Protege(Calcule);
		Controls.Add(Sai_Tolerance);

		// --- Tableau ---
		Table_Rapprochement = new SfDataGrid
		{
			Location = new Point(16, 126),
			Size = new Size(1150, 532),
			AutoGenerateColumns = false,
			Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom
		};
		Theme.StyleTable(Table_Rapprochement, false);

		// INDEX holds the Ligne's position in _lignes. It is the only link from a grid row,
		// filtered or sorted, back to its Ligne.
		_table.Columns.Add("INDEX", typeof(int));
		_table.Columns.Add("RETENUE", typeof(bool));
		_table.Columns.Add("ETAT", typeof(string));
		_table.Columns.Add("DATE", typeof(DateTime));
		_table.Columns.Add("LIBELLE", typeof(string));
		_table.Columns.Add("DEBIT", typeof(decimal));
		_table.Columns.Add("CREDIT", typeof(decimal));
		_table.Columns.Add("ECRITURE", typeof(string));
		_table.Columns.Add("ECART", typeof(string));
		// IDSF holds the sub-family id for lines to be created. Other lines get null, which leaves
		// their combo empty.
		_table.Columns.Add("IDSF", typeof(long));

		var cols = Table_Rapprochement.Columns;
		cols.Add(new GridCheckBoxColumn { MappingName = "RETENUE", HeaderText = "À traiter", Width = 70, AllowEditing = false });
		cols.Add(new GridTextColumn { MappingName = "ETAT", HeaderText = "État", Width = 110 });
		cols.Add(new GridDateTimeColumn { MappingName = "DATE", HeaderText = "Date banque", Width = 92, Format = "dd/MM/yyyy" });
		cols.Add(new GridTextColumn { MappingName = "LIBELLE", HeaderText = "Libellé de la banque", Width = 330 });
		cols.Add(new GridNumericColumn { MappingName = "DEBIT", HeaderText = "Débit", Width = 100, Format = "N2", CellStyle = { HorizontalAlignment = HorizontalAlignment.Right, TextColor = Rouge } });
		cols.Add(new GridNumericColumn { MappingName = "CREDIT", HeaderText = "Crédit", Width = 100, Format = "N2", CellStyle = { HorizontalAlignment = HorizontalAlignment.Right, TextColor = BleuCredit } });
		cols.Add(new GridTextColumn { MappingName = "ECRITURE", HeaderText = "Écriture de SoftyGest Trésorerie", Width = 270 });
		cols.Add(new GridTextColumn { MappingName = "ECART", HeaderText = "Écart", Width = 60, CellStyle = { HorizontalAlignment = HorizontalAlignment.Center } });

		// Sous-familles proposées pour les opérations à créer
		DataTable dtSF = Bdd.Requete("SELECT S.IDSOUSFAMILLE, S.SOUSFAMILLE || ' (' || F.FAMILLE || ')' AS NOM FROM SOUSFAMILLE S JOIN FAMILLE F ON F.IDFAMILLE = S.IDFAMILLE ORDER BY " + Bdd.Alpha("S.SOUSFAMILLE"));
		foreach (DataRow r in dtSF.Rows) r["NOM"] = Convert.ToString(r["NOM"])!.Trim();
		// An extra row with id 0 and an empty name is placed first so the user can clear the
		// choice. Valide treats 0 as a missing sub-family.
		DataRow vide = dtSF.NewRow();
		vide["IDSOUSFAMILLE"] = 0L;
		vide["NOM"] = "";
		dtSF.Rows.InsertAt(vide, 0);

		cols.Add(new GridComboBoxColumn { MappingName = "IDSF", HeaderText = "Sous-famille (écriture à créer)", Width = 230, DataSource = dtSF, DisplayMember = "NOM", ValueMember = "IDSOUSFAMILLE", AllowEditing = true, DropDownStyle = Syncfusion.WinForms.ListView.Enums.DropDownStyle.DropDownList });

		// Only the sub-family combo stays editable. The check box is toggled by the CellClick
		// handler instead.
		foreach (var c in cols)
			if (c.MappingName != "IDSF") c.AllowEditing = false;

		Table_Rapprochement.AllowEditing = true;
		Table_Rapprochement.EditMode = EditMode.SingleClick;
		// Editing is cancelled on every row whose Ligne is not to be created. Since IDSF is the
		// only editable column, this in effect locks the combo on those rows.
		Table_Rapprochement.CurrentCellBeginEdit += (s, e) =>
		{
			// Seules les écritures à créer reçoivent une sous-famille.
			if (e.DataRow?.RowData is DataRowView rv && !_lignes[Convert.ToInt32(rv["INDEX"])].ACreer)
				e.Cancel = true;
		};
		Table_Rapprochement.CurrentCellValidated += (s, e) => Protege(() =>
		{
			// Only edits made in the IDSF column are handled here.
			if (e.Column?.MappingName != "IDSF" || e.RowData is not DataRowView rv) return;
			Ligne ligne = _lignes[Convert.ToInt32(rv["INDEX"])];
			// Le choix de l'utilisateur (y compris "vide") remplace la proposition.
			ligne.IdSousFamille = rv["IDSF"] is DBNull ? 0 : Convert.ToInt64(rv["IDSF"]);
			// Clearing SousFamilleApprise removes the italic green style. It also makes Calcule
			// keep this choice when matching is rerun.
			ligne.SousFamilleApprise = false;
			// Choisir une sous-famille pour une nouvelle écriture la coche.
			if (ligne.IdSousFamille != 0 && !ligne.Retenue && ligne.Etat == Rapprochement.Etat.Nouvelle)
			{
				// Both the Ligne and the table cell are set: the grid displays the cell, while
				// Resume and Valide read the Ligne.
				ligne.Retenue = true;
				rv.Row["RETENUE"] = true;
			}
			// Invalidate makes QueryCellStyle run again, so the orange or grey styling follows the
			// new state.
			Table_Rapprochement.Invalidate();
			Resume();
		});

		new ToolTip().SetToolTip(Table_Rapprochement, "Sous-famille en italique : proposée d'après un relevé précédent (même libellé de banque)." + Environment.NewLine + "Clic droit sur une ligne : la rapprocher avec plusieurs écritures (carte à débit différé...).");
		Table_Rapprochement.QueryCellStyle += (s, e) =>
		{
			if (e.DataRow?.RowData is not DataRowView rv) return;
			// The "is true" pattern treats a null cell as unticked.
			bool coche = rv["RETENUE"] is true;
			if (e.Column.MappingName == "IDSF")
			{
				Ligne l = _lignes[Convert.ToInt32(rv["INDEX"])];
				// Rows not to be created show a greyed combo. Among rows to create, a ticked one
				// still at 0 turns orange, which is the same condition Valide rejects. A
				// sub-family proposed from an earlier statement appears in italic green.
				if (!l.ACreer)
				{
					e.Style.TextColor = Gris;
					e.Style.BackColor = Color.FromArgb(247, 248, 250);
				}
				else if (coche && l.IdSousFamille == 0)
					e.Style.BackColor = Color.FromArgb(255, 241, 214);   // saisie obligatoire avant validation
				else if (l.SousFamilleApprise)
				{
					e.Style.Font.Italic = true;
					e.Style.TextColor = Vert;
				}
			}
			else if (e.Column.MappingName == "ETAT")
			{
				// The colour is picked from the displayed text, so it depends on NomEtat's
				// strings. "Déjà pointée" and any other text fall through to grey.
				e.Style.TextColor = Convert.ToString(rv["ETAT"]) switch
				{
					"Rapprochée" => Vert,
					"À vérifier" => Orange,
					"Nouvelle" => Bleu,
					_ => Gris
				};
				e.Style.Font.Bold = true;
			}
			else if (!coche && e.Column.MappingName is "LIBELLE" or "DATE" or "ECRITURE" or "ECART")
				e.Style.TextColor = Gris;
		};

		Table_Rapprochement.CellClick += (s, e) => Protege(() => Coche(e));

		// --- Menu contextuel : rapprocher une opération du relevé avec plusieurs écritures ---
		var menuTableau = new ContextMenuStrip { Font = Theme.Police };
		// Both menu item handlers capture ligneMenu. Opening sets it from the mouse position, so
		// the items act on the row that was right-clicked. The menu is cancelled when the pointer
		// is not over a record.
		Ligne? ligneMenu = null;
		var miGroupe = menuTableau.Items.Add("Rapprocher avec plusieurs écritures...", null,
			(s, e) => Protege(() => RapprocheGroupe(ligneMenu!)));
		var miNouvelle = menuTableau.Items.Add("Remettre en nouvelle (écriture à créer)", null,
			(s, e) => Protege(() => RemetNouvelle(ligneMenu!)));
		menuTableau.Opening += (s, e) =>
		{
			ligneMenu = LigneSousSouris();
			if (ligneMenu == null) { e.Cancel = true; return; }
			miGroupe.Enabled = true;
			// "Remettre en nouvelle" is enabled only for a line that is not already to be created,
			// has a group, or is already pointed.
			miNouvelle.Enabled = !ligneMenu.ACreer || ligneMenu.Groupe.Count > 0 || ligneMenu.Etat == Rapprochement.Etat.DejaPointee;
		};
		Table_Rapprochement.RecordContextMenu = menuTableau;

		Controls.Add(Table_Rapprochement);

		// --- Boutons ---
		var btToutCocher = new BoutonCampinGest { Text = "Tout cocher", Location = new Point(16, 672), Size = new Size(110, 32), Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
		var btToutDecocher = new BoutonCampinGest { Text = "Tout décocher", Location = new Point(132, 672), Size = new Size(110, 32), Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
		new ToolTip().SetToolTip(btToutCocher, "Coche les lignes affichées (selon le filtre)");
		new ToolTip().SetToolTip(btToutDecocher, "Décoche les lignes affichées (selon le filtre)");
		btToutCocher.Click += (s, e) => Protege(() => CocheAffichees(true));
		btToutDecocher.Click += (s, e) => Protege(() => CocheAffichees(false));

		var btValider = new BoutonCampinGest { Text = "Valider", Location = new Point(926, 672), Size = new Size(130, 32), Principal = true, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
		var btAnnuler = new BoutonCampinGest { Text = "Annuler", Location = new Point(1062, 672), Size = new Size(104, 32), Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
		btValider.Click += (s, e) => Protege(Valide);
		btAnnuler.Click += (s, e) => Close();

		Controls.AddRange(new Control[] { btToutCocher, btToutDecocher, btValider, btAnnuler });
		CancelButton = btAnnuler;

		// Lines are first computed on Load. Until then _lignes is empty, and Calcule's errors are
		// reported through Protege.
		Load += (s, e) => Protege(Calcule);
	}

	/// <summary>
	/// Exécute l'action et affiche l'erreur éventuelle au lieu de la laisser remonter.
	/// </summary>
	private void Protege(Action a)
	{
		// Any exception from a handler is caught here. The wait cursor is reset and the error is
		// displayed, and the window stays open.
		try { a(); }
		catch (Exception exc)
		{
			Cursor = Cursors.Default;
			JournalErreurs.Affiche(exc, "Une erreur est survenue dans la fenêtre");
		}
	}

	/// <summary>
	/// These strings are the ETAT values used by the filters and the styling. Any state other than
	/// the first three maps to "Déjà pointée".
	/// </summary>
	private static string NomEtat(Rapprochement.Etat e) => e switch
	{
		Rapprochement.Etat.Rapprochee => "Rapprochée",
		Rapprochement.Etat.AVerifier => "À vérifier",
		Rapprochement.Etat.Nouvelle => "Nouvelle",
		_ => "Déjà pointée"
	};

	private void Calcule()
	{
		Cursor = Cursors.WaitCursor;
		try
		{
			// Choix de sous-famille déjà saisis pour cette fenêtre : on les conserve s'il suffit de changer la tolérance.
			Dictionary<int, long> sfParLigne = _lignes.Where(l => !l.SousFamilleApprise)
				.ToDictionary(l => l.Mouvement.Ligne, l => l.IdSousFamille);
			// Rapprochements avec plusieurs écritures déjà établis pour cette fenêtre.
			Dictionary<int, List<Ecriture>> groupeParLigne = _lignes.Where(l => l.GroupeManuel && l.Groupe.Count > 0)
				.ToDictionary(l => l.Mouvement.Ligne, l => l.Groupe.ToList());

			// The fresh lines replace the old list, so states, ticks and proposals are all
			// recomputed before the saved choices are reapplied.
			_lignes = Rapprochement.Calcule(_mouvements, _reglages.IdCompte, (int)Sai_Tolerance.Value);
			// Proposals are made first, so a user choice restored in the loop below overrides
			// them.
			Rapprochement.ProposeSousFamilles(_lignes, _reglages.IdSfDebit, _reglages.IdSfCredit);

			foreach (Ligne l in _lignes)
			{
				if (sfParLigne.TryGetValue(l.Mouvement.Ligne, out long sf))
				{
					l.IdSousFamille = sf;
					l.SousFamilleApprise = false;
				}
				if (groupeParLigne.TryGetValue(l.Mouvement.Ligne, out List<Ecriture>? g))
				{
					// Les écritures de ce groupe doivent encore être libres : aucune déjà prise par un autre rapprochement
					HashSet<long> prises = new(_lignes.Where(x => x != l).SelectMany(x => x.Groupe.Select(e => e.Id).Append(x.IdOperation)));
					if (!g.Any(e => prises.Contains(e.Id)))
						MetGroupe(l, g);
				}
			}
			RemplitTable();
		}
		finally { Cursor = Cursors.Default; }
	}

	/// <summary>
	/// Turns the line into a manual multi-entry match, so the line takes these entries and drops
	/// any single match. If every entry is already pointed, the line becomes DejaPointee and is
	/// unticked; otherwise it becomes Rapprochee and is ticked. GroupeManuel tells Calcule to
	/// restore the group after a rerun.
	/// </summary>
	private static void MetGroupe(Ligne l, List<Ecriture> groupe)
	{
		l.Groupe.Clear();
		l.Groupe.AddRange(groupe);
		bool toutes = groupe.All(e => e.Pointee);
		l.Etat = toutes ? Rapprochement.Etat.DejaPointee : Rapprochement.Etat.Rapprochee;
		l.IdOperation = 0;
		l.ModeGroupe = "";
		l.Possibles = 0;
		l.Retenue = !toutes;     // comme une ligne déjà pointée, elle ne se valide pas
		l.GroupeManuel = true;
	}

	private void RemplitTable()
	{
		// All rows are rebuilt from _lignes, so INDEX values always match the current list.
		_table.Rows.Clear();
		for (int i = 0; i < _lignes.Count; i++)
		{
			Ligne l = _lignes[i];
			Mouvement m = l.Mouvement;
			string ecriture, ecart;
			// A grouped line shows the count, the optional mode, whether every entry is already
			// pointed, and the date span, for example "3 écritures du 02/05 au 28/05". Grouped
			// lines show no gap.
			if (l.Groupe.Count > 0)
			{
				ecriture = l.Groupe.Count + " écritures" + (l.ModeGroupe != "" ? " " + l.ModeGroupe : "")
					+ (l.Groupe.All(e => e.Pointee) ? " déjà pointées" : "")
					+ " du " + l.Groupe.Min(e => e.Date).ToString("dd/MM") + " au " + l.Groupe.Max(e => e.Date).ToString("dd/MM");
				ecart = "";
			}
			else
			{
				// IdOperation 0 means no matching entry, so the line shows that an entry will be
				// created.
				ecriture = l.IdOperation == 0 ? "(sera créée)" : l.DateOperation.ToString("dd/MM/yyyy") + "  " + l.LibelleOperation + (l.Possibles > 1 ? "  (" + l.Possibles + " possibles)" : "");
				// The sign is + when the entry date is after the bank date. For example, a bank
				// date of 10/03 and an entry on 08/03 with Ecart 2 give "-2 j", and an Ecart of 0
				// gives "=".
				ecart = l.IdOperation == 0 ? "" : (l.Ecart == 0 ? "=" : (l.DateOperation > m.Date ? "+" : "-") + l.Ecart + " j");
			}

			// DC 1 puts the amount under Débit and DC 2 under Crédit; any other value leaves both
			// columns null.
			_table.Rows.Add(i, l.Retenue, NomEtat(l.Etat), m.Date, m.Libelle,
				m.DC == 1 ? m.Montant : DBNull.Value,
				m.DC == 2 ? m.Montant : DBNull.Value,
				ecriture, ecart,
				l.ACreer ? l.IdSousFamille : DBNull.Value);
		}
		Table_Rapprochement.DataSource = _table.DefaultView;
		// Reapplying the filter also refreshes the counts through Resume.
		Filtre(_filtre);
	}

	/// <summary>La ligne du tableau sur laquelle la souris se trouve.</summary>
	private Ligne? LigneSousSouris()
	{
		// The screen mouse position is converted to a grid cell, then to a record index in the
		// view, which follows sorting and filtering. A header position or an index out of range
		// gives null.
		TableControl tc = Table_Rapprochement.TableControl;
		RowColumnIndex rc = tc.PointToCellRowColumnIndex(tc.PointToClient(Cursor.Position), false);
		if (rc.RowIndex < 0) return null;
		int indexRecord = Syncfusion.WinForms.DataGrid.DataGridIndexResolver.ResolveToRecordIndex(tc, rc.RowIndex);
		if (indexRecord < 0 || indexRecord >= Table_Rapprochement.View.Records.Count) return null;
		if (Table_Rapprochement.View.Records[indexRecord].Data is not DataRowView rv) return null;
		return _lignes[Convert.ToInt32(rv["INDEX"])];
	}

	/// <summary>
	/// Rapproche la ligne du relevé avec plusieurs écritures, choisies dans une fenêtre dédiée.
	/// </summary>
	private void RapprocheGroupe(Ligne l)
	{
		// The ids already attached to the line (group members plus the single IdOperation) go to
		// the dialog, together with a candidate source that calls Rapprochement.CandidatsGroupe.
		// The last argument is true when the line already involves pointed entries.
		HashSet<long> deja = new(l.Groupe.Select(e => e.Id).Append(l.IdOperation));
		using var fen = new Fen_RapprochementGroupe(l.Mouvement, avecPointees => Rapprochement.CandidatsGroupe(_lignes, l, _reglages.IdCompte, avecPointees),
			deja, l.Groupe.Any(e => e.Pointee) || l.Etat == Rapprochement.Etat.DejaPointee);
		// Cancelling the dialog leaves the line unchanged.
		if (fen.ShowDialog(this) != DialogResult.OK) return;
		MetGroupe(l, fen.Choisies);
		RemplitTable();
	}

	/// <summary>Abandonne le rapprochement avec plusieurs écritures : la ligne redevient une écriture à créer.</summary>
	private void RemetNouvelle(Ligne l)
	{
		// Unlike MetGroupe, this ticks the line and clears GroupeManuel, so a later Calcule will
		// not restore the group. IdSousFamille is left as it was.
		l.Groupe.Clear();
		l.Etat = Rapprochement.Etat.Nouvelle;
		l.IdOperation = 0;
		l.ModeGroupe = "";
		l.Possibles = 0;
		l.Retenue = true;
		l.GroupeManuel = false;
		RemplitTable();
	}

	private void Filtre(string etat)
	{
		_filtre = etat;
		// Filtering uses the DataView RowFilter on ETAT, and single quotes are doubled as the
		// filter syntax requires. An empty state shows all rows, and the active filter's button is
		// drawn as Principal.
		_table.DefaultView.RowFilter = etat == "" ? "" : "ETAT = '" + etat.Replace("'", "''") + "'";
		foreach (var kv in _filtres)
		{
			kv.Value.Principal = kv.Key == etat;
			kv.Value.Invalidate();
		}
		Resume();
	}

	private void Resume()
	{
		// The states are counted over all lines, not only the filtered ones.
		int Nombre(Rapprochement.Etat e) => _lignes.Count(l => l.Etat == e);
		int pointees = _lignes.Where(l => l.Retenue).Sum(l => l.APointer.Count());   // rapprochement plusieurs écritures : toutes les écritures du relevé
		// Each ticked line to be created counts once. These totals use the same formulas that
		// Valide shows before applying.
		int creees = _lignes.Count(l => l.Retenue && l.ACreer);

		_filtres[""].Text = "Toutes (" + _lignes.Count + ")";
		_filtres["Rapprochée"].Text = "Rapprochées (" + Nombre(Rapprochement.Etat.Rapprochee) + ")";
		_filtres["À vérifier"].Text = "À vérifier (" + Nombre(Rapprochement.Etat.AVerifier) + ")";
		_filtres["Nouvelle"].Text = "Nouvelles (" + Nombre(Rapprochement.Etat.Nouvelle) + ")";
		_filtres["Déjà pointée"].Text = "Déjà pointées (" + Nombre(Rapprochement.Etat.DejaPointee) + ")";

		LibResume.Text = _lignes.Count + " ligne(s) dans le relevé. A la validation : "
			+ pointees + " écriture(s) existante(s) pointée(s), "
			+ creees + " écriture(s) créée(s) et pointée(s). Les lignes non cochées sont ignorées.";
	}

	private void Coche(CellClickEventArgs e)
	{
		// Only clicks in the check-box column toggle the tick. That column is not editable, so
		// this handler is the only way to change it with a single click.
		if (e.DataColumn?.GridColumn?.MappingName != "RETENUE" || e.DataRow?.RowData is not DataRowView rv) return;
		Ligne l = _lignes[Convert.ToInt32(rv["INDEX"])];
		l.Retenue = !l.Retenue;
		rv.Row["RETENUE"] = l.Retenue;
		Table_Rapprochement.Invalidate();
		Resume();
	}

	private void CocheAffichees(bool valeur)
	{
		// The DefaultView lists only the rows that pass the current filter, so hidden lines keep
		// their tick.
		foreach (DataRowView rv in _table.DefaultView)
		{
			_lignes[Convert.ToInt32(rv["INDEX"])].Retenue = valeur;
			rv.Row["RETENUE"] = valeur;
		}
		Table_Rapprochement.Invalidate();
		Resume();
	}

	private void Valide()
	{
		int pointees = _lignes.Where(l => l.Retenue).Sum(l => l.APointer.Count());   // rapprochement plusieurs écritures : toutes les écritures du relevé
		int creees = _lignes.Count(l => l.Retenue && l.ACreer);
		// Validation stops here when nothing is ticked, before the sub-family check.
		if (pointees + creees == 0) { Outils.Info("Aucune ligne n'est cochée."); return; }

		// This counts ticked lines to create whose sub-family is still 0, the same rows
		// QueryCellStyle shows in orange.
		int sansSF = _lignes.Count(l => l.Retenue && l.ACreer && l.IdSousFamille == 0);
		if (sansSF > 0)
		{
			Filtre("Nouvelle");   // les lignes concernées apparaissent
			Outils.Info(sansSF + " ligne(s) à créer n'ont pas de sous-famille (cases orangées)."
				+ Environment.NewLine + Environment.NewLine
				+ "Choisissez-la dans la colonne « Sous-famille », ou décochez ces lignes.");
			return;
		}

		// The confirmation repeats the totals that Resume displays, and nothing is written if the
		// user declines.
		if (!Outils.OuiNon(pointees + " écriture(s) existante(s) vont être pointées et " + creees + " écriture(s) créées (pointées)."
			+ Environment.NewLine + Environment.NewLine + "Voulez-vous continuer ?")) return;

		Cursor = Cursors.WaitCursor;
		Rapprochement.Bilan bilan;
		// The cursor is reset even if Applique throws. The exception then reaches Protege, and the
		// window stays open without DialogResult being set.
		try { bilan = Rapprochement.Applique(_lignes, _reglages); }
		finally { Cursor = Cursors.Default; }

		string msg = bilan.Pointees + " écriture(s) pointée(s), " + bilan.Creees + " écriture(s) créée(s).";
		// Extra lines are added to the message only when some entries were blocked or the demo
		// limit was reached.
		if (bilan.Bloquees > 0)
			msg += Environment.NewLine + bilan.Bloquees + " écriture(s) ouverte(s) sur un autre poste n'ont pas été pointées.";
		if (bilan.LimiteDemo)
			msg += Environment.NewLine + Environment.NewLine + "En version DEMO, vous ne pouvez pas enregistrer plus de 100 opérations.";
		Outils.Info(msg);

		// The window closes with OK only after Applique has returned.
		DialogResult = DialogResult.OK;
		Close();
	}
}
