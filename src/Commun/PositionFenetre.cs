using System.Globalization;

namespace ZalriTix.Commun;

/// <summary>
/// Garde d'une fois sur l'autre la place et la taille d'une fenêtre (fichier FENETRES.INI du profil de l'utilisateur).
/// </summary>
public static class PositionFenetre
{
    private static string Fichier => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalriTix", "FENETRES.INI");

    /// <summary>
    /// Remet la fenêtre à la place notée à sa dernière fermeture, et note sa place quand elle se ferme.
    /// La fenêtre principale (<paramref name="principale"/>) retrouve aussi son état agrandi ou non.
    /// </summary>
    public static void Memorise(Form f, bool principale = false)
    {
        f.Load += (_, _) => Restaure(f, principale);
        f.FormClosing += (_, _) => Note(f, principale);
    }

    private static void Restaure(Form f, bool principale)
    {
        string[] v = Outils.IniLit(Procedures.NomFenetre(f), "Position", "", Fichier).Split(';');
        if (v.Length != 4 || !v.All(x => int.TryParse(x, out _)))
            return;
        var place = new Rectangle(int.Parse(v[0]), int.Parse(v[1]), int.Parse(v[2]), int.Parse(v[3]));
        // A place noted on a screen that is gone now would open the window out of sight.
        if (!Screen.AllScreens.Any(e => e.WorkingArea.IntersectsWith(place)))
            return;
        f.StartPosition = FormStartPosition.Manual;
        f.Bounds = place;
        if (principale)
            f.WindowState = Outils.IniLit(Procedures.NomFenetre(f), "Agrandie", "", Fichier) == "1" ? FormWindowState.Maximized : FormWindowState.Normal;
    }

    private static void Note(Form f, bool principale)
    {
        var place = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds;
        Directory.CreateDirectory(Path.GetDirectoryName(Fichier)!);
        Outils.IniEcrit(Procedures.NomFenetre(f), "Position",
            string.Join(";", new[] { place.X, place.Y, place.Width, place.Height }.Select(n => n.ToString(CultureInfo.InvariantCulture))), Fichier);
        if (principale)
            Outils.IniEcrit(Procedures.NomFenetre(f), "Agrandie", f.WindowState == FormWindowState.Maximized ? "1" : "0", Fichier);
    }
}
