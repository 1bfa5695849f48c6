using System.Runtime.CompilerServices;

namespace ZalriTix.Commun;

/// <summary>Polices des fenêtres Telralor : 10 pt, voir <see cref="Taille"/>.</summary>
public static class PolicesTelralor
{
    /// <summary>Les fenêtres Telralor utilisent une police de 10 pt.</summary>
    public const float Taille = 10f;

    // Fenêtres et conteneurs déjà traités.
    private static readonly ConditionalWeakTable<Control, object> _traites = new();

    // Une police par style, créée une seule fois.
    private static readonly Dictionary<FontStyle, Font> _polices = new();

    /// <summary>
    /// Point d'entrée des fenêtres : applique la police aux contrôles de la fenêtre,
    /// y compris ceux ajoutés plus tard, puis élargit les libellés.
    /// </summary>
    public static void Fenetre(Form f)
    {
        // Une fenêtre n'est traitée qu'une fois.
        if (_traites.TryGetValue(f, out _))
        {
            return;
        }
        // ConditionalWeakTable.Add throws on an existing key, hence the check first; keys are held
        // weakly, so closed windows are not kept alive.
        _traites.Add(f, null);
        // Parcourt takes the mark as its subscription, so the window's own later controls are
        // subscribed here.
        f.ControlAdded += (_, e) => Parcourt(e.Control!);
        // Fenêtre gelée le temps du traitement : les contrôles ne se réorganisent
        // pas un par un.
        f.SuspendLayout();
        try
        {
            Parcourt(f);
        }
        finally
        {
            // performLayout: true lays the window out once with the new fonts.
            f.ResumeLayout(performLayout: true);
        }
        ControleTextes.Elargit(f);
        // Une seconde passe après le premier affichage reprend les libellés
        // recomposés entre-temps.
        f.Shown += (_, _) => f.BeginInvoke(() => ControleTextes.Elargit(f));
        // Une fenêtre déjà affichée ne repasse plus par Shown : la seconde passe se
        // prend alors explicitement.
        if (f.Visible)
        {
            f.BeginInvoke(() => ControleTextes.Elargit(f));
        }
    }

    /// <summary>Applique la police aux étiquettes/libellés de la hiérarchie.</summary>
    private static void Parcourt(Control c)
    {
        // Clavier tactile et grille de données : traités à part.
        if (c is ClavierTactile or Syncfusion.WinForms.DataGrid.SfDataGrid)
        {
            return;
        }
        Applique(c);
        // Abonnement une seule fois par conteneur : la hiérarchie s'étend en cours de
        // route.
        if (!_traites.TryGetValue(c, out _))
        {
            _traites.Add(c, null);
            // Les contrôles ajoutés plus tard reçoivent aussi la police.
            c.ControlAdded += (_, e) => Parcourt(e.Control!);
        }
        foreach (Control enfant in c.Controls)
        {
            Parcourt(enfant);
        }
    }

    private static void Applique(Control c)
    {
        var type = c.GetType();
        // Types are compared exactly, so classes derived from these controls keep their font.
        if (type != typeof(Label) && type != typeof(TextBox) && type != typeof(CheckBox)
            && type != typeof(RadioButton) && type != typeof(ComboBox)
            && type != typeof(MaskedTextBox) && type != typeof(NumericUpDown))
        {
            return;
        }
        Font? f = c.Font;
        // A font already at 10 pt is left as is, so a second pass replaces nothing.
        if (f is null || f.Bold || f.SizeInPoints < 8f || f.SizeInPoints > 11.5f
            || Math.Abs(f.SizeInPoints - Taille) < 0.01f)
        {
            return; // Bold = niveau hiérarchique ; bornes sûres
        }
        if (c is Label && c.ForeColor.ToArgb() == Color.White.ToArgb())
        {
            return; // libellé sur fond inconnu : on le laisse tel quel
        }
        // La police d'origine d'un libellé est mémorisée avant d'être remplacée.
        if (c is Label)
        {
            Origines.Remove(c); Origines.Add(c, f);
        }
        c.Font = Police(f.Style);
    }

    /// <summary>Police Telralor pour un style, mise en cache.</summary>
    private static Font Police(FontStyle style)
    {
        lock (_polices)
        {
            if (!_polices.TryGetValue(style, out Font? f))
            {
                // One Font instance is shared by every control of that style, so no control may
                // dispose it.
                _polices[style] = f = new Font("Segoe UI", Taille, style);
            }
            return f;
        }
    }

    /// <summary>Police d'origine des libellés dont la police a été remplacée.</summary>
    internal static readonly ConditionalWeakTable<Control, Font> Origines = new();
}
