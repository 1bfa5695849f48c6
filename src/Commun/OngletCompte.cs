namespace ZalriTix.Commun;

/// <summary>
/// Onglet d'un compte dans le bandeau des comptes : logo, nom et numéro ; l'onglet du compte affiché est blanc et
/// souligné de bordeaux.
/// </summary>
public class OngletCompte : Control
{
    private readonly string _nom;
    private readonly string _numero;
    private readonly Image? _logo;
    private bool _selectionne;
    private static readonly Font PoliceNom = new(Theme.Police, FontStyle.Bold);

    public OngletCompte(string nom, string numero, Image? logo)
    {
        _nom = nom;
        _numero = numero;
        _logo = logo;
        Text = nom;
        Font = Theme.Police;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        int largeurTexte = Math.Max(TextRenderer.MeasureText(nom, PoliceNom).Width, TextRenderer.MeasureText(numero, Font).Width);
        // Very long account names are cut with an ellipsis rather than pushing the other tabs away.
        Size = new Size(Math.Min(260, Math.Max(110, largeurTexte + (logo != null ? 58 : 22))), 42);
    }

    /// <summary>Onglet du compte affiché.</summary>
    public bool Selectionne
    {
        get => _selectionne;
        set { _selectionne = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(_selectionne ? Color.White : Look.FondTitre);
        using (var cadre = new Pen(Look.Cadre))
            g.DrawRectangle(cadre, 0, 0, Width - 1, Height - 1);
        if (_selectionne)
            using (var trait = new SolidBrush(Theme.Bordeaux))
                g.FillRectangle(trait, 0, Height - 3, Width, 3);
        int x = 10;
        if (_logo != null)
        {
            g.DrawImage(_logo, new Rectangle(8, 5, 32, 32));
            x = 46;
        }
        var couleur = _selectionne ? Theme.Bordeaux : Look.TexteTitre;
        var drapeaux = TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        TextRenderer.DrawText(g, _nom, PoliceNom, new Rectangle(x, _numero == "" ? 11 : 3, Width - x - 6, 18), couleur, drapeaux);
        if (_numero != "")
            TextRenderer.DrawText(g, _numero, Font, new Rectangle(x, 21, Width - x - 6, 17), Theme.Gris, drapeaux);
    }
}
