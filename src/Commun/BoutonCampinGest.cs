namespace ZalriTix.Commun;

/// <summary>
/// Bouton plat de la maison : blanc bordé de gris, ou bordeaux quand il est le bouton principal de son groupe.
/// </summary>
public class BoutonCampinGest : Button
{
    private bool _principal;
    protected Color? _textePerso;
    private bool _peinture;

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

    /// <summary>Vide pendant que le bouton se peint : le texte est dessiné ensuite, sans rognure (voir OnPaint).</summary>
    public override string Text
    {
        get => _peinture ? "" : base.Text;
        set => base.Text = value;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The stock painting drops a caption that is taller than the button's inner area once padded (24 px
        // buttons), so it paints only the background, border and image, and the caption is drawn here.
        _peinture = true;
        try { base.OnPaint(e); }
        finally { _peinture = false; }
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Theme.Gris,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }

    protected virtual void Couleurs()
    {
        BackColor = _principal ? Theme.Bordeaux : Color.White;
        ForeColor = _principal ? Color.White : _textePerso ?? Theme.Texte;
        FlatAppearance.BorderColor = _principal ? Theme.Bordeaux : Theme.Bordure;
        FlatAppearance.MouseOverBackColor = _principal ? ControlPaint.Light(Theme.Bordeaux, 0.3f) : Look.FondTitre;
    }
}
