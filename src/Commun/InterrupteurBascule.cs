using System.Drawing.Drawing2D;

namespace ZalriTix.Commun;

/// <summary>Interrupteur marche/arrêt dessiné (curseur qui glisse sur une piste arrondie).</summary>
public class InterrupteurBascule : Control
{
    private bool _checked;

    /// <summary>Déclenché à chaque changement d'état, par un clic comme par le code.</summary>
    public event EventHandler CheckedChanged;

    public InterrupteurBascule()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        // Two quick clicks are two toggles, not a click and a double-click.
        SetStyle(ControlStyles.StandardDoubleClick, false);
        BackColor = Color.Transparent;
        Size = new Size(44, 24);
        Cursor = Cursors.Hand;
    }

    /// <summary>Etat de l'interrupteur (true : marche).</summary>
    public bool Checked
    {
        get => _checked;
        set
        {
            // Like CheckBox: the event fires only on a real change, which lets the callers set the
            // saved state before attaching their handlers.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        Focus();
        Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space) Checked = !Checked;
        base.OnKeyDown(e);
    }

    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The track keeps a 2:1 ratio inside the control and is centred vertically, so a wide
        // control still draws a switch rather than a long bar.
        int h = Math.Min(Height - 2, (Width - 2) / 2);
        int w = h * 2;
        var piste = new Rectangle(1, (Height - h) / 2, w, h);
        Color fond = !Enabled ? Color.FromArgb(222, 226, 230) : _checked ? Theme.Bordeaux : Color.FromArgb(196, 203, 211);
        using (var chemin = new GraphicsPath())
        {
            chemin.AddArc(piste.Left, piste.Top, h, h, 90, 180);
            chemin.AddArc(piste.Right - h, piste.Top, h, h, 270, 180);
            chemin.CloseFigure();
            using var brosse = new SolidBrush(fond);
            g.FillPath(brosse, chemin);
        }
        int marge = Math.Max(2, h / 8);
        int d = h - 2 * marge;
        int x = _checked ? piste.Right - marge - d : piste.Left + marge;
        using (var bouton = new SolidBrush(Color.White))
            g.FillEllipse(bouton, x, piste.Top + marge, d, d);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, new Rectangle(0, piste.Top - 1, w + 2, h + 2));
    }
}
