namespace ZalriTix.Commun;

/// <summary>
/// Bouton plat des fiches et des listes d'écritures : gris-bleu clair, ou foncé quand il est le bouton principal.
/// </summary>
public class BoutonValriLin : Button
{
    private bool _principal;
    private Color? _textePerso;

    public BoutonValriLin()
    {
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
        Font = Theme.Police;
        Cursor = Cursors.Hand;
        Couleurs();
    }

    /// <summary>Bouton mis en avant (action principale).</summary>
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
        BackColor = _principal ? Look.TexteTitre : Look.FondTitre;
        ForeColor = _principal ? Color.White : _textePerso ?? Look.TexteTitre;
        FlatAppearance.BorderColor = _principal ? Look.TexteTitre : Look.Cadre;
        FlatAppearance.MouseOverBackColor = _principal ? ControlPaint.Light(Look.TexteTitre, 0.4f) : Look.Cadre;
    }
}
