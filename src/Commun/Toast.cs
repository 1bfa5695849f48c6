/*
 * Shows a short message in a borderless, always-on-top window that does not take focus, then
 * closes it on its own. The window holds one label and is sized from the measured text. It is
 * centred horizontally on the primary screen's working area, and placed either in the vertical
 * middle or 60 pixels above the bottom. It closes after 3 seconds, or 6 with long_, or when the
 * label is clicked. Any exception while building or showing it is swallowed.
 */
namespace ZalriTix.Commun;

public static class Toast
{
    /// <summary>
    /// Affiche une notification discrète en bas au centre de l'écran (ou au milieu),
    /// qui disparaît toute seule (3 s, 6 s si long_).
    /// </summary>
    public static void Affiche(string message, bool long_ = false, bool milieu = false)
    {
        try
        {
            // A Padding of 1 over the Gris background leaves a one-pixel frame of that colour
            // around the docked label.
            var fenetre = new FenetreToast
            {
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
                ShowInTaskbar = false,
                TopMost = true,
                StartPosition = System.Windows.Forms.FormStartPosition.Manual,
                BackColor = Theme.Gris,
                Padding = new System.Windows.Forms.Padding(1),
            };
            // The text goes through Edition.Texte, then "\r\n" is folded to "\n" before every "\n"
            // becomes Environment.NewLine, so existing CRLF pairs are not doubled into "\r\r\n".
            var etiquette = new System.Windows.Forms.Label
            {
                Text = Edition.Texte(message).Replace("\r\n", "\n").Replace("\n", System.Environment.NewLine),
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.FromArgb(68, 68, 68),
                Font = new System.Drawing.Font("Segoe UI", 10f),
                Dock = System.Windows.Forms.DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new System.Windows.Forms.Padding(16, 10, 16, 10),
            };
            fenetre.Controls.Add(etiquette);
            // This Font instance is created here only, so it is disposed along with the window.
            fenetre.Disposed += (s, e) => etiquette.Font.Dispose();

            // Wrapping is measured against a 520-pixel width with WordBreak, and height 0 lets the
            // height grow. A 300-pixel-wide text gives a client width of 340, while a full
            // 520-pixel line is capped at 560.
            var taille = System.Windows.Forms.TextRenderer.MeasureText(
                etiquette.Text, etiquette.Font,
                new System.Drawing.Size(520, 0), System.Windows.Forms.TextFormatFlags.WordBreak);
            fenetre.ClientSize = new System.Drawing.Size(
                System.Math.Min(560, taille.Width + 40), taille.Height + 26);

            // With a working area 1920 wide and a 340-pixel window, Left is (1920-340)/2 = 960.
            var zone = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            fenetre.Location = new System.Drawing.Point(
                zone.Left + (zone.Width - fenetre.Width) / 2,
                milieu
                    ? zone.Top + (zone.Height - fenetre.Height) / 2
                    : zone.Bottom - fenetre.Height - 60);

            var minuterie = new System.Windows.Forms.Timer { Interval = long_ ? 6000 : 3000 };
            // Both the tick and a click stop and dispose the timer before closing the window, so
            // whichever comes first prevents the other from touching a disposed form.
            minuterie.Tick += (s, e) => { minuterie.Stop(); minuterie.Dispose(); fenetre.Close(); fenetre.Dispose(); };
            etiquette.Click += (s, e) => { minuterie.Stop(); minuterie.Dispose(); fenetre.Close(); fenetre.Dispose(); };

            fenetre.Show();
            // Refresh paints at once, so the toast is visible even if the calling code keeps the
            // UI thread busy right after.
            fenetre.Refresh();
            minuterie.Start();
        }
        catch (System.Exception)
        {
            // Une notification ne doit jamais interrompre le travail en cours.
        }
    }

    /// <summary>Fenêtre flottante qui ne vole pas le focus à la saisie derrière.</summary>
    private class FenetreToast : System.Windows.Forms.Form
    {
        /// <summary>
        /// Returning true shows the form without activating it, so keyboard focus stays in the
        /// window behind.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }
    }
}
