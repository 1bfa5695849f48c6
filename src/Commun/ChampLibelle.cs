namespace ZalriTix.Commun;

/// <summary>
/// Champ précédé de son libellé, à gauche sur <see cref="LargeurLibelle"/> pixels ; le contrôle de saisie prend le
/// reste de la place.
/// </summary>
public abstract class ChampLibelle : UserControl
{
    protected readonly Label _libelle = new() { ForeColor = Theme.Gris, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
    private int _largeurLibelle = 100;

    // The derived classes' field initialisers run before this constructor, so their control exists here.
    protected ChampLibelle()
    {
        Font = Theme.Police;
        BackColor = Color.Transparent;
        Controls.Add(Controle);
        Controls.Add(_libelle);
    }

    /// <summary>Le contrôle de saisie du champ.</summary>
    protected abstract Control Controle { get; }

    /// <summary>Le libellé du champ ; vide, le contrôle de saisie prend toute la largeur.</summary>
    public string Libelle
    {
        get => _libelle.Text;
        set { _libelle.Text = value; PerformLayout(); }
    }

    public int LargeurLibelle
    {
        get => _largeurLibelle;
        set { _largeurLibelle = value; PerformLayout(); }
    }

    /// <summary>La largeur que prend le libellé : 0 quand il est vide.</summary>
    protected int PlaceLibelle => _libelle.Text == "" ? 0 : _largeurLibelle;

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Controle.Focus();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        _libelle.Visible = PlaceLibelle > 0;
        _libelle.SetBounds(0, 0, PlaceLibelle, Height);
    }
}
