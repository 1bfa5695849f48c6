using ZalriTix;
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using WinForms = System.Windows.Forms;

namespace ZalriTix.Fenetres;

/// <summary>Zone des documents joints à une opération — intégrée dans la fenêtre d'écriture.
/// Glisser-déposer direct depuis l'Explorateur.
/// En création, les documents sont mis en attente et joints à l'enregistrement de l'opération.</summary>
internal class ZoneDocuments : Panel
{
    private readonly Syncfusion.WinForms.DataGrid.SfDataGrid _table;
    private readonly Label _etat;
    private long _idOperation;
    private bool _creation;
    /// <summary>
    /// Files waiting to be attached in creation mode. Their order matches the rows of the pending
    /// table, which Supprimer relies on to remove by index.
    /// </summary>
    private readonly List<DocumentsTresorerie.EnAttente> _attente = [];

    /// <summary>Indique si les documents concernent une écriture de simulation — ils doivent
    /// alors être refusés.</summary>
    public Func<bool> EstSimulation = static () => false;

    public ZoneDocuments(int largeur, int hauteur)
    {
        Size = new System.Drawing.Size(largeur, hauteur);
        BackColor = System.Drawing.Color.White;
        Controls.Add(new Label { Text = "Documents joints", Location = new System.Drawing.Point(0, 0),
            Size = new System.Drawing.Size(largeur, 20), ForeColor = Theme.Gris, Font = Theme.PoliceTitre });

        // Buttons are laid out left to right in call order, each x advancing by its width plus a 6
        // px gap.
        int x = 0;
        void Btn(string texte, int l, Action action, bool principal = false)
        {
            var b = new BoutonCampinGest { Text = texte, Location = new System.Drawing.Point(x, 24), Size = new System.Drawing.Size(l, 26), Principal = principal };
            // try/catch obligatoire : une exception sur un gestionnaire d'événement Syncfusion/WinForms
            // traverse SendMessage en code natif et fait planter l'application sans laisser de trace.
            b.Click += (_, _) => Protege(action);
            Controls.Add(b);
            x += l + 6;
        }
        Btn("Joindre...", 88, Joindre, true);
        Btn("Ouvrir", 70, Ouvrir);
        Btn("Remplacer...", 98, Remplacer);
        Btn("Supprimer", 84, Supprimer);

        _table = new Syncfusion.WinForms.DataGrid.SfDataGrid
        {
            Location = new System.Drawing.Point(0, 56),
            Size = new System.Drawing.Size(largeur, hauteur - 56 - 58),
            AutoGenerateColumns = false, AccessibleName = "Table"
        };
        ((System.ComponentModel.ISupportInitialize)_table).BeginInit();
        // The name column takes whatever width the size (58) and date (112) columns leave, minus a
        // 20 px margin.
        _table.Columns.Add(new GridTextColumn { MappingName = "NOMFICHIER", HeaderText = "Document", Width = largeur - 58 - 112 - 20 });
        _table.Columns.Add(new GridTextColumn { MappingName = "TAILLETXT", HeaderText = "Taille", Width = 58, CellStyle = { HorizontalAlignment = WinForms.HorizontalAlignment.Right } });
        _table.Columns.Add(new GridDateTimeColumn { MappingName = "DATEAJOUT", HeaderText = "Ajouté le", Width = 112, Format = "dd/MM/yy HH:mm" });
        ((System.ComponentModel.ISupportInitialize)_table).EndInit();
        Theme.StyleTable(_table, false);
        Controls.Add(_table);
        // Only data rows open a document; header and other rows are ignored.
        _table.CellDoubleClick += (_, e) => { if (e.DataRow.RowType == RowType.DefaultRow) Protege(Ouvrir); };

        // Bulle indiquant qui a déposé ou remplacé la pièce.
        var bulle = new WinForms.ToolTip();
        // The pending table built in creation mode has no AJOUTPARNOM column, so no tooltip is set
        // for it. Example text: "Ajouté par X, remplacé le 03/02/2024 10:15 par Y".
        _table.SelectionChanged += (_, _) => { if (_table.SelectedItem is System.Data.DataRowView sv && sv.Row.Table.Columns.Contains("AJOUTPARNOM")) bulle.SetToolTip(_table.TableControl, "Ajouté par " + (sv["AJOUTPARNOM"] is DBNull ? "?" : Convert.ToString(sv["AJOUTPARNOM"])!.Trim()) + (sv["DATEMODIF"] is DBNull ? "" : ", remplacé le " + Convert.ToDateTime(sv["DATEMODIF"]).ToString("dd/MM/yyyy HH:mm") + (sv["MODIFPARNOM"] is DBNull ? "" : " par " + Convert.ToString(sv["MODIFPARNOM"])!.Trim()))); };

        _etat = new Label { Location = new System.Drawing.Point(0, hauteur - 54), Size = new System.Drawing.Size(largeur, 54), ForeColor = Theme.Gris, Font = Theme.Police, UseMnemonic = false,
            Text = "Glissez des fichiers ici pour les joindre (facture, ticket, photo...). Double-clic : ouvrir." };
        Controls.Add(_etat);

        // Mise à jour si la surveillance repère des changements alors que ce document est affiché.
        Action maj = () => { if (!IsDisposed && _idOperation != 0) Protege(Rafraichit); };
        SurveillanceDocuments.Modifies += maj;
        // Modifies is static, so without this the closed panel would stay referenced and keep
        // being called.
        Disposed += (_, _) => SurveillanceDocuments.Modifies -= maj;

        // Glisser-déposer géré sur les contrôles internes aussi (la grille prime sinon).
        foreach (WinForms.Control w in new WinForms.Control[] { this, _table, _table.TableControl, _etat })
        {
            w.AllowDrop = true;
            w.DragEnter += (_, e) => e.Effect = e.Data != null && e.Data.GetDataPresent(WinForms.DataFormats.FileDrop) ? WinForms.DragDropEffects.Copy : WinForms.DragDropEffects.None;
            w.DragDrop += (_, e) =>
            {
                if (e.Data?.GetData(WinForms.DataFormats.FileDrop) is not string[] fichiers || fichiers.Length == 0) return;
                Protege(() =>
                {
                    // Brings this window forward after a drop from Explorer so that any message
                    // that follows appears in front of it.
                    FindForm()?.Activate();
                    if (!PeutJoindre()) return;
                    Cursor = WinForms.Cursors.WaitCursor;
                    List<DocumentsTresorerie.EnAttente> l;
                    // The finally restores the cursor even when Prepare throws; Protege then
                    // reports the error.
                    try { l = DocumentsTresorerie.Prepare(fichiers); }
                    finally { Cursor = WinForms.Cursors.Default; }
                    Recoit(l);
                });
            };
        }
    }

    /// <summary>Passe en mode création : liste vide, les documents seront joints à la validation.</summary>
    public void Creation()
    {
        _creation = true;
        _idOperation = 0;
        _attente.Clear();
        Rafraichit();
    }

    /// <summary>Affiche les documents d'une opération existante.</summary>
    public void Affiche(long idOperation)
    {
        _creation = false;
        _idOperation = idOperation;
        Rafraichit();
    }

    /// <summary>Nombre de documents affichés — utilisé pour l'indicateur (trombone) de la fenêtre d'écriture.</summary>
    public int Nombre
    {
        get
        {
            if (_creation) return _attente.Count;
            // Outside creation this queries the database on every read.
            return _idOperation == 0 ? 0 : DocumentsTresorerie.Nombre(_idOperation);
        }
    }

    /// <summary>Joint en base les documents mis en attente pendant la création (appelé à la validation).</summary>
    public void EnregistreEnAttente(long idOperation)
    {
        if (_attente.Count == 0) return;
        // The list is cleared only after Ajoute returns, so if it throws the pending files are
        // kept.
        DocumentsTresorerie.Ajoute(idOperation, _attente);
        _attente.Clear();
    }


    private bool PeutJoindre()
    {
        if (EstSimulation())
        {
            Outils.Info("Les écritures de simulation ne reçoivent pas de documents : ce ne sont pas de vraies dépenses.");
            return false;
        }
        return Droits.Autorise("A_DOC");
    }

    private void Joindre()
    {
        if (!PeutJoindre()) return;
        Recoit(DocumentsTresorerie.Choisit(FindForm()));
    }

    private void Recoit(List<DocumentsTresorerie.EnAttente> l)
    {
        if (l.Count == 0) return;
        // With neither creation mode nor a displayed operation, received files are not kept.
        if (_creation) _attente.AddRange(l);
        else if (_idOperation != 0) DocumentsTresorerie.Ajoute(_idOperation, l);
        Rafraichit();
    }

    /// <summary>
    /// Returns 0 when nothing is selected or when the rows lack IDDOCUMENT, as the pending table
    /// does.
    /// </summary>
    private long IdSelectionne => _table.SelectedItem is System.Data.DataRowView v && v.Row.Table.Columns.Contains("IDDOCUMENT") && v["IDDOCUMENT"] is not DBNull ? Convert.ToInt64(v["IDDOCUMENT"]) : 0;
    private string NomSelectionne => _table.SelectedItem is System.Data.DataRowView v ? Convert.ToString(v["NOMFICHIER"])! : "";

    private void Ouvrir()
    {
        if (_creation) { Outils.Info("Le document sera disponible une fois l'écriture validée."); return; }
        DocumentsTresorerie.Ouvre(IdSelectionne);
    }

    private void Remplacer()
    {
        if (_creation) { Outils.Info("Supprimez ce document de la liste, puis joignez le bon fichier."); return; }
        if (DocumentsTresorerie.Remplace(FindForm(), IdSelectionne)) Rafraichit();
    }

    private void Supprimer()
    {
        // The index is taken in the pending table, not in the grid, whose order follows a sort.
        if (_creation) { int i = _table.SelectedItem is System.Data.DataRowView v ? v.Row.Table.Rows.IndexOf(v.Row) : -1; if (i >= 0 && i < _attente.Count) { _attente.RemoveAt(i); Rafraichit(); } return; }
        if (DocumentsTresorerie.Supprime(IdSelectionne, NomSelectionne)) Rafraichit();
    }

    public void Rafraichit()
    {
        if (_creation)
        {
            var ta = new System.Data.DataTable();
            ta.Columns.Add("NOMFICHIER", typeof(string)); ta.Columns.Add("TAILLETXT", typeof(string)); ta.Columns.Add("DATEAJOUT", typeof(DateTime));
            // Pending rows have no date yet; their size is shown from the byte count.
            foreach (var d in _attente) ta.Rows.Add(d.Nom, DocumentsTresorerie.TailleTexte(d.Donnees.Length), DBNull.Value);
            _table.DataSource = ta;
            return;
        }
        // Captured before DataSource is replaced, because replacing it drops the current
        // selection.
        long idSelectionne = IdSelectionne;
        _table.DataSource = _idOperation == 0 ? null : DocumentsTresorerie.Liste(_idOperation);
        // La liste est rechargée à chaque fois (changement de pointage, ou notification distante) :
        // on réinstalle la sélection pour ne pas perdre la ligne en cours.
        if (idSelectionne != 0 && _table.DataSource is System.Data.DataTable t)
        {
            foreach (System.Data.DataRowView v in t.DefaultView)
                if (Convert.ToInt64(v["IDDOCUMENT"]) == idSelectionne) { _table.SelectedItem = v; break; }
        }
    }

    private void Protege(Action action)
    {
        // The action may have set the wait cursor, so it is reset before the error is shown.
        try { action(); }
        catch (Exception ex) { Cursor = WinForms.Cursors.Default; JournalErreurs.Affiche(ex, "Une erreur est survenue avec les documents"); }
    }
}
