using System.Text;

namespace ZalriTix.Commun;

/// <summary>
/// Copie des tables : dans toute fenêtre, Ctrl+C sur une table (grille de lignes) met la table
/// entière dans le presse-papiers, titres de colonnes compris, colonnes séparées par des
/// tabulations, prête à coller dans un tableur.
/// </summary>
public static class CopieTables
{
    /// <summary>Installe la copie pour toutes les fenêtres du programme.</summary>
    public static void Installe() => Application.AddMessageFilter(new Filtre());

    /// <summary>La table entière en texte : une ligne de titres, puis une ligne par ligne affichée.</summary>
    internal static string Texte(DataGridView t)
    {
        var colonnes = t.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
        var sb = new StringBuilder(string.Join("\t", colonnes.Select(c => c.HeaderText))).AppendLine();
        foreach (DataGridViewRow r in t.Rows)
            if (r.Visible && !r.IsNewRow)
                sb.AppendLine(string.Join("\t", colonnes.Select(c => Convert.ToString(r.Cells[c.Index].FormattedValue).Replace('\t', ' ').Replace("\r", "").Replace('\n', ' '))));
        return sb.ToString();
    }

    private sealed class Filtre : IMessageFilter
    {
        private const int WM_KEYDOWN = 0x100;

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_KEYDOWN || ((Keys)(int)m.WParam & Keys.KeyCode) != Keys.C || Control.ModifierKeys != Keys.Control) return false;
            // The key goes to the focused control; a cell being edited has its own box and keeps its own copy.
            if (Control.FromHandle(m.HWnd) is not DataGridView t || t.IsCurrentCellInEditMode || t.Rows.Count == 0) return false;
            Clipboard.SetText(Texte(t));
            return true;
        }
    }
}
