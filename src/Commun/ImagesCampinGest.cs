namespace ZalriTix.Commun;

/// <summary>
/// Icônes nommées des boutons et des menus (« IA_Nouveau_Bleu_16.png »...), lues dans les ressources du programme.
/// </summary>
public static class ImagesCampinGest
{
    /// <summary>
    /// L'icône de ce nom ; vierge, de la taille que son nom indique (« …_24.png »), si le programme ne l'a pas.
    /// <paramref name="taille"/> : côté voulu en pixels ; 0 garde la taille de l'image.
    /// </summary>
    public static Image Charge(string nom, int taille = 0)
    {
        var programme = typeof(ImagesCampinGest).Assembly;
        // Embedded resources are named after their folder path, so only the end of the name is compared.
        string? ressource = programme.GetManifestResourceNames()
            .FirstOrDefault(r => r.EndsWith("." + nom, StringComparison.OrdinalIgnoreCase));
        if (ressource == null)
        {
            int cote = taille > 0 ? taille : int.TryParse(Path.GetFileNameWithoutExtension(nom).Split('_').Last(), out int n) ? n : 16;
            return new Bitmap(cote, cote);
        }
        using var flux = programme.GetManifestResourceStream(ressource)!;
        using var image = Image.FromStream(flux);
        return taille > 0 ? new Bitmap(image, taille, taille) : new Bitmap(image);
    }
}
