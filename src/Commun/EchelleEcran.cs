namespace ZalriTix.Commun;

/// <summary>
/// Mise à l'échelle de l'écran : les fenêtres sont dessinées pour 96 ppp et coupent la mise à l'échelle automatique
/// (<c>AutoScaleMode.None</c>) ; elles s'agrandissent ici d'après la résolution réelle.
/// </summary>
public static class EchelleEcran
{
    private static float? _facteur;

    /// <summary>Rapport entre la résolution de l'écran et 96 ppp (1 à 96 ppp).</summary>
    private static float Facteur
    {
        get
        {
            if (_facteur == null)
            {
                using var g = Graphics.FromHwnd(IntPtr.Zero);
                _facteur = g.DpiX / 96f;
            }
            return _facteur.Value;
        }
    }

    /// <summary>Agrandit la fenêtre et ses contrôles (position et taille) selon la résolution de l'écran.</summary>
    public static void Applique(Form f)
    {
        // Fonts are in points and already follow the resolution; only pixel sizes need scaling.
        if (Math.Abs(Facteur - 1f) > 0.01f)
            f.Scale(new SizeF(Facteur, Facteur));
    }

    /// <summary>Une dimension en pixels à 96 ppp, ramenée à l'écran.</summary>
    public static int Px(int pixels) => (int)Math.Round(pixels * Facteur);
}
