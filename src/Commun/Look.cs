namespace ZalriTix.Commun;

/// <summary>
/// Couleurs de la fenêtre principale et des écrans en cartes : fond, cadres, bandeaux de titre, barre d'état.
/// </summary>
public static class Look
{
    /// <summary>Fond des fenêtres en cartes, autour des cartes blanches.</summary>
    public static Color Fond { get; } = Color.FromArgb(243, 245, 248);

    /// <summary>Texte des titres et des bandeaux.</summary>
    public static Color TexteTitre { get; } = Color.FromArgb(36, 48, 61);

    /// <summary>Trait du cadre des cartes.</summary>
    public static Color Cadre { get; } = Color.FromArgb(214, 221, 230);

    /// <summary>Fond du bandeau de titre d'une carte.</summary>
    public static Color FondTitre { get; } = Color.FromArgb(234, 238, 243);

    /// <summary>Fond de la barre d'état.</summary>
    public static Color BarreEtat { get; } = Color.FromArgb(228, 233, 239);
}
