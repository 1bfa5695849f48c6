using System.IO;
using ClosedXML.Excel;
using Syncfusion.WinForms.DataGrid;

namespace ZalriTix.Commun;

/// <summary>
/// Export d'une grille vers un classeur Excel : les colonnes visibles et les lignes dans
/// l'ordre affiché, avec leurs en-têtes.
/// </summary>
public static class ExportExcel
{
    /// <summary>
    /// Demande le fichier .xlsx à créer puis y écrit la grille ; le titre sert de nom proposé et
    /// de nom de feuille.
    /// </summary>
    public static void ExporteAvecChoix(SfDataGrid grille, string titre)
    {
        using var choix = new SaveFileDialog
        {
            Title = "Exporter vers Excel",
            Filter = "Classeur Excel (*.xlsx)|*.xlsx",
            DefaultExt = "xlsx",
            FileName = string.Concat(titre.Split(Path.GetInvalidFileNameChars())) + ".xlsx"
        };
        if (choix.ShowDialog(grille.FindForm()) != DialogResult.OK) return;
        try
        {
            Ecrit(grille, titre, choix.FileName);
        }
        catch (IOException)
        {
            // Usually the file is still open in Excel, which locks it.
            MessageBox.Show("Impossible d'écrire le fichier." + Environment.NewLine + Environment.NewLine
                + "Vérifiez qu'il n'est pas déjà ouvert sur une autre application.", titre, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        MessageBox.Show("Le fichier a été créé :" + Environment.NewLine + choix.FileName, titre, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Ajoute « Exporter vers Excel… » au menu du clic droit de la grille (celui des lignes s'il
    /// existe, sinon celui de la grille, créé au besoin).
    /// </summary>
    public static void AjouteMenu(SfDataGrid grille, string titre)
    {
        var menu = grille.RecordContextMenu ?? grille.ContextMenuStrip;
        if (menu == null) grille.ContextMenuStrip = menu = new ContextMenuStrip();
        menu.Items.Add("Exporter vers Excel…", null, (s, e) => ExporteAvecChoix(grille, titre));
    }

    /// <summary>
    /// Écrit la grille dans <paramref name="fichier"/> : titres communs puis en-têtes, puis une
    /// ligne par enregistrement. Nombres et dates restent des valeurs Excel au format de la
    /// colonne ; le reste est écrit tel qu'affiché (libellé d'une liste de choix par exemple).
    /// </summary>
    internal static void Ecrit(SfDataGrid grille, string titre, string fichier)
    {
        var table = grille.TableControl;
        // The shown columns follow SfDataGrid.Columns one for one, which gives each its format.
        var colonnes = table.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
        using var classeur = new XLWorkbook();
        var feuille = classeur.Worksheets.Add(NomFeuille(titre));

        int ligne = 1;
        foreach (var rang in grille.StackedHeaderRows)
        {
            foreach (var titreCommun in rang.StackedColumns)
            {
                var enfants = (titreCommun.ChildColumns ?? "").Split(',').Select(n => n.Trim()).ToList();
                var places = colonnes.Select((c, i) => (c, i)).Where(x => enfants.Contains(grille.Columns[x.c.Index].MappingName)).Select(x => x.i + 1).ToList();
                if (places.Count == 0) continue;
                feuille.Cell(ligne, places.Min()).Value = titreCommun.HeaderText;
                // Only a run of adjacent columns can share one merged title cell.
                if (places.Max() - places.Min() == places.Count - 1) feuille.Range(ligne, places.Min(), ligne, places.Max()).Merge();
            }
            feuille.Row(ligne).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ligne++;
        }
        for (int i = 0; i < colonnes.Count; i++)
        {
            feuille.Cell(ligne, i + 1).Value = colonnes[i].HeaderText;
            // Grid widths are pixels; an Excel width counts characters of about 7 pixels.
            feuille.Column(i + 1).Width = Math.Max(4, colonnes[i].Width / 7.0);
        }
        feuille.Range(1, 1, ligne, Math.Max(1, colonnes.Count)).Style.Font.Bold = true;
        feuille.SheetView.FreezeRows(ligne);

        foreach (DataGridViewRow r in table.Rows)
        {
            ligne++;
            for (int i = 0; i < colonnes.Count; i++)
            {
                var colonne = grille.Columns[colonnes[i].Index];
                var caseGrille = r.Cells[colonnes[i].Index];
                var caseExcel = feuille.Cell(ligne, i + 1);
                switch (caseGrille.Value)
                {
                    case decimal or double or float or int or long or short or byte when colonne is not GridComboBoxColumn:
                        caseExcel.Value = Convert.ToDouble(caseGrille.Value);
                        caseExcel.Style.NumberFormat.Format = FormatNombre(colonne.Format);
                        break;
                    case DateTime d:
                        caseExcel.Value = d;
                        caseExcel.Style.DateFormat.Format = FormatDate(colonne.Format);
                        break;
                    case bool b:
                        caseExcel.Value = b;
                        break;
                    default:
                        caseExcel.Value = Convert.ToString(caseGrille.FormattedValue);
                        break;
                }
            }
        }
        classeur.SaveAs(fichier);
    }

    /// <summary>Format Excel d'un format de nombre .NET : « N2 » donne « #,##0.00 » ; les autres restent au format général.</summary>
    internal static string FormatNombre(string format)
    {
        if (format == null || format.Length == 0 || char.ToUpperInvariant(format[0]) != 'N') return "General";
        // "N" alone means two decimals, as in .NET.
        int decimales = format.Length == 1 ? 2 : int.TryParse(format.Substring(1), out int n) ? n : 2;
        return decimales == 0 ? "#,##0" : "#,##0." + new string('0', decimales);
    }

    /// <summary>Format Excel d'un format de date .NET : « dd/MM/yy HH:mm » donne « dd/mm/yy hh:mm ».</summary>
    internal static string FormatDate(string format)
    {
        // Excel reads "mm" as the month next to days and as minutes after hours, so both .NET
        // forms map to it; the short date "d" becomes a full French date.
        return format == null || format.Length < 2 ? "dd/mm/yyyy" : format.Replace("MM", "mm").Replace("HH", "hh");
    }

    /// <summary>Nom de feuille accepté par Excel : 31 caractères au plus, sans []:*?/\.</summary>
    private static string NomFeuille(string titre)
    {
        string nom = string.Concat((titre ?? "").Where(c => "[]:*?/\\".IndexOf(c) < 0)).Trim();
        if (nom.Length > 31) nom = nom.Substring(0, 31);
        return nom == "" ? "Export" : nom;
    }
}
