using System.Runtime.CompilerServices;

namespace ZalriTix.Commun;

/// <summary>
/// Cases à cocher Telralor : toutes les cases à cocher des fenêtres du logiciel prennent le style
/// de la maison (case plate, bord aux couleurs du thème, curseur main).
/// </summary>
public static class CasesTelralor
{
    // Windows and containers already handled.
    private static readonly ConditionalWeakTable<Control, object> _traites = new();

    /// <summary>
    /// Active le style pour la suite du programme : chaque fenêtre ouverte est traitée une fois,
    /// ainsi que les cases qu'on y ajoute plus tard.
    /// </summary>
    public static void Active()
    {
        // WinForms has no "form created" event, so new windows are picked up when the message loop
        // goes idle, i.e. before the user can see or click them. Nothing is created here, which
        // matters because Program calls this before SetUnhandledExceptionMode.
        Application.Idle += (_, _) =>
        {
            foreach (Form f in Application.OpenForms)
            {
                if (!_traites.TryGetValue(f, out _)) Parcourt(f);
            }
        };
    }

    private static void Parcourt(Control c)
    {
        // Exact type, as in PolicesTelralor: derived check boxes keep their own look.
        if (c.GetType() == typeof(CheckBox))
        {
            var cb = (CheckBox)c;
            cb.FlatStyle = FlatStyle.Flat;
            cb.FlatAppearance.BorderColor = Theme.Bordure;
            cb.Cursor = Cursors.Hand;
        }
        if (_traites.TryGetValue(c, out _)) return;
        _traites.Add(c, null);
        c.ControlAdded += (_, e) => Parcourt(e.Control);
        foreach (Control enfant in c.Controls) Parcourt(enfant);
    }
}
