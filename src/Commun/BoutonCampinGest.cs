namespace ZalriTix.Commun;

/// <summary>
/// Bouton plat de la maison : blanc bordé de gris, ou bordeaux quand il est le bouton principal de son groupe.
/// </summary>
public class BoutonCampinGest : Button
{
    private bool _principal;
    private Color? _textePerso;

    public BoutonCampinGest()
    {
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
        Font = Theme.Police;
        Cursor = Cursors.Hand;
        Couleurs();
    }

    /// <summary>Bouton mis en avant (action principale, choix actif).</summary>
    public bool Principal
    {
        get => _principal;
        set { _principal = value; Couleurs(); }
    }

    /// <summary>Couleur propre du texte, quand le bouton n'est pas le principal.</summary>
    public Color TextePerso
    {
        set { _textePerso = value; Couleurs(); }
    }

    private void Couleurs()
    {
        BackColor = _principal ? Theme.Bordeaux : Color.White;
        ForeColor = _principal ? Color.White : _textePerso ?? Theme.Texte;
        FlatAppearance.BorderColor = _principal ? Theme.Bordeaux : Theme.Bordure;
        FlatAppearance.MouseOverBackColor = _principal ? ControlPaint.Light(Theme.Bordeaux, 0.3f) : Look.FondTitre;
    }
}
