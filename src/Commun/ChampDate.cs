using System.Globalization;

namespace ZalriTix.Commun;

/// <summary>
/// Saisie d'une date (jj/mm/aaaa) avec son libellé et un calendrier à déplier ; la date peut rester vide.
/// </summary>
public class ChampDate : ChampLibelle
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private readonly TextBox _saisie = new() { BorderStyle = BorderStyle.FixedSingle, ForeColor = Theme.Texte, MaxLength = 10 };
    private readonly BoutonCampinGest _calendrier = new() { Text = "▾", TabStop = false };

    protected override Control Controle => _saisie;

    /// <summary>La date change (frappe, calendrier ou programme).</summary>
    public event EventHandler? Modification;

    public ChampDate()
    {
        Controls.Add(_calendrier);
        _saisie.TextChanged += (_, e) => Modification?.Invoke(this, e);
        _calendrier.Click += (_, _) => Deplie();
    }

    /// <summary>La date saisie ; null si le champ est vide ou ne contient pas une date.</summary>
    public DateTime? Valeur
    {
        get => DateTime.TryParseExact(_saisie.Text.Trim(), new[] { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "d/M/yy" }, Fr, DateTimeStyles.None, out var d)
            ? d : null;
        set => _saisie.Text = value?.ToString("dd/MM/yyyy", Fr) ?? "";
    }

    private void Deplie()
    {
        var calendrier = new MonthCalendar { MaxSelectionCount = 1, SelectionStart = Valeur ?? DateTime.Today };
        var volet = new ToolStripDropDown { Padding = Padding.Empty };
        volet.Items.Add(new ToolStripControlHost(calendrier) { Padding = Padding.Empty, Margin = Padding.Empty });
        calendrier.DateSelected += (_, e) => { Valeur = e.Start; volet.Close(); _saisie.Focus(); };
        volet.Closed += (_, _) => volet.Dispose();
        volet.Show(this, new Point(_saisie.Left, Height));
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int largeur = PlaceLibelle;
        int h = _saisie.PreferredHeight;
        int y = Math.Max(0, (Height - h) / 2);
        _saisie.SetBounds(largeur, y, Width - largeur - h, h);
        _calendrier.SetBounds(Width - h, y, h, h);
    }
}
