using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalriTix.Commun;

/// <summary>
/// Outils d'usage courant : boîtes de message, fichiers .ini, conversions de nombres.
/// </summary>
public static class Outils
{
    private const string Titre = "SelviVia Trésorerie";

    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Message d'information.</summary>
    public static void Info(string message) =>
        MessageBox.Show(message, Titre, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Message d'erreur.</summary>
    public static void Erreur(string message) =>
        MessageBox.Show(message, Titre, MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>Question : vrai si l'utilisateur répond Oui.</summary>
    public static bool OuiNon(string question) =>
        MessageBox.Show(question, Titre, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>Message qui se ferme tout seul au bout du délai (en centièmes de seconde), ou d'un clic.</summary>
    public static void InfoDelai(string message, int delai)
    {
        using var f = new Form
        {
            Text = Titre, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(24)
        };
        var texte = new Label { Text = message, AutoSize = true, MaximumSize = new Size(480, 0) };
        texte.Click += (s, e) => f.Close();
        f.Controls.Add(texte);
        using var minuterie = new System.Windows.Forms.Timer { Interval = Math.Max(1, delai * 10) };
        minuterie.Tick += (s, e) => f.Close();
        minuterie.Start();
        f.ShowDialog();
    }

    /// <summary>Prévient quand la touche Verr. Maj est enfoncée (saisie d'un mot de passe).</summary>
    public static void VerifClavier()
    {
        if (Control.IsKeyLocked(Keys.CapsLock))
            Info("Attention : la touche Verr. Maj est activée, les lettres sont saisies en majuscules.");
    }

    /// <summary>Valeur d'une clé d'un fichier .ini, ou la valeur par défaut (fichier, section ou clé absents).</summary>
    public static string IniLit(string section, string cle, string defaut, string fichier)
    {
        if (!File.Exists(fichier)) return defaut;
        bool dedans = false;
        foreach (string ligne in File.ReadAllLines(fichier))
        {
            string l = ligne.Trim();
            if (l.StartsWith("[")) dedans = MemeSection(l, section);
            else if (dedans && MemeCle(l, cle)) return l.Substring(l.IndexOf('=') + 1).Trim();
        }
        return defaut;
    }

    /// <summary>Écrit (ou remplace) une clé d'un fichier .ini ; faux si l'écriture a échoué.</summary>
    public static bool IniEcrit(string section, string cle, string valeur, string fichier)
    {
        try
        {
            var lignes = File.Exists(fichier) ? File.ReadAllLines(fichier).ToList() : new List<string>();
            // Where the key goes: its own line, else after the section's last non-empty line, else a new section.
            int debut = lignes.FindIndex(l => l.Trim().StartsWith("[") && MemeSection(l.Trim(), section));
            if (debut < 0)
            {
                lignes.Add("[" + section + "]");
                lignes.Add(cle + "=" + valeur);
            }
            else
            {
                int fin = debut + 1, dernier = debut;
                for (; fin < lignes.Count && !lignes[fin].Trim().StartsWith("["); fin++)
                {
                    if (MemeCle(lignes[fin].Trim(), cle)) { lignes[fin] = cle + "=" + valeur; dernier = -1; break; }
                    if (lignes[fin].Trim() != "") dernier = fin;
                }
                if (dernier >= 0) lignes.Insert(dernier + 1, cle + "=" + valeur);
            }
            File.WriteAllLines(fichier, lignes);
            return true;
        }
        catch (Exception) { return false; }
    }

    private static bool MemeSection(string l, string section) =>
        l.EndsWith("]") && string.Equals(l.Substring(1, l.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);

    private static bool MemeCle(string l, string cle) =>
        l.IndexOf('=') > 0 && string.Equals(l.Substring(0, l.IndexOf('=')).Trim(), cle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Le nombre au début du texte (virgule ou point décimal) ; 0 s'il n'y en a pas. Les séparateurs des milliers
    /// sont à retirer avant : le nombre s'arrête au premier espace.
    /// </summary>
    public static decimal Val(string texte)
    {
        string t = (texte ?? "").Trim().Replace(',', '.');
        Match m = Regex.Match(t, @"^[-+]?(\d+\.?\d*|\.\d+)");
        return m.Success && decimal.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d) ? d : 0m;
    }

    /// <summary>Un nombre écrit à la française (1 234,5).</summary>
    public static string Texte(decimal v) => v.ToString("#,##0.##", Fr);

    /// <summary>
    /// Vrai si deux valeurs de cellule sont égales quel que soit leur type (1 et 1L, null et DBNull).
    /// </summary>
    public static bool ValeursEgales(object a, object b)
    {
        bool videA = a is null or DBNull, videB = b is null or DBNull;
        if (videA || videB) return videA && videB;
        if (EstNombre(a) && EstNombre(b)) return Convert.ToDecimal(a) == Convert.ToDecimal(b);
        return Equals(a, b) || a.ToString() == b.ToString();
    }

    private static bool EstNombre(object v) =>
        Type.GetTypeCode(v.GetType()) is >= TypeCode.SByte and <= TypeCode.Decimal;
}
