namespace ZalriTix.Commun;

/// <summary>
/// Champ de saisie avec son libellé, à gauche (largeur <see cref="LargeurLibelle"/>) ou au-dessus
/// (<see cref="LibelleEnHaut"/>) ; la zone de texte prend le reste de la place.
/// </summary>
public class ChampSaisie : ChampLibelle
{
    private bool _libelleEnHaut;

    /// <summary>La zone de texte elle-même.</summary>
    public TextBox Saisie { get; } = new() { BorderStyle = BorderStyle.FixedSingle, ForeColor = Theme.Texte };

    protected override Control Controle => Saisie;

    /// <summary>Le texte change (frappe ou programme).</summary>
    public event EventHandler? Modification;

    public ChampSaisie()
    {
        Saisie.TextChanged += (_, e) => Modification?.Invoke(this, e);
    }

    /// <summary>Le texte saisi (jamais null).</summary>
    public string Valeur
    {
        get => Saisie.Text;
        set => Saisie.Text = value ?? "";
    }

    /// <summary>Nombre maximal de caractères (0 : sans limite).</summary>
    public int MaxLength
    {
        get => Saisie.MaxLength;
        set => Saisie.MaxLength = value <= 0 ? 32767 : value;
    }

    /// <summary>Texte sur plusieurs lignes, avec barre de défilement ; Entrée passe à la ligne.</summary>
    public bool Multiligne
    {
        get => Saisie.Multiline;
        set
        {
            Saisie.Multiline = value;
            Saisie.AcceptsReturn = value;
            Saisie.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.None;
            _libelle.TextAlign = value && !_libelleEnHaut ? ContentAlignment.TopLeft : ContentAlignment.MiddleLeft;
            PerformLayout();
        }
    }

    public bool LibelleEnHaut
    {
        get => _libelleEnHaut;
        set { _libelleEnHaut = value; Multiligne = Multiligne; }
    }

    /// <summary>Texte cadré à droite (montants, nombres).</summary>
    public bool AlignementDroite
    {
        get => Saisie.TextAlign == HorizontalAlignment.Right;
        set => Saisie.TextAlign = value ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    }

    /// <summary>Texte à lire seulement : il ne se modifie que par le programme.</summary>
    public bool LectureSeule
    {
        get => Saisie.ReadOnly;
        set { Saisie.ReadOnly = value; Saisie.BackColor = value ? Look.Fond : Color.White; }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int largeur = PlaceLibelle;
        if (_libelleEnHaut && largeur > 0)
        {
            _libelle.SetBounds(0, 0, Width, 20);
            Saisie.SetBounds(0, 20, Width, Math.Max(Saisie.PreferredHeight, Height - 20));
        }
        else if (Saisie.Multiline)
        {
            _libelle.SetBounds(0, 2, largeur, 20);
            Saisie.SetBounds(largeur, 0, Width - largeur, Height);
        }
        else
        {
            // A one-line box keeps its own height and is centred on the label.
            int h = Saisie.PreferredHeight;
            Saisie.SetBounds(largeur, Math.Max(0, (Height - h) / 2), Width - largeur, h);
        }
    }
}
