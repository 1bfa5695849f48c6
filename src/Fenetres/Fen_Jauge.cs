/*
 * Shows a borderless, buttonless wait window with a title band and a progress gauge. Progression
 * stores the current value and maximum, optionally swaps the title, then repaints at once. The
 * gauge panel's Paint handler draws the fill from those stored values. Pendant ties it together:
 * it opens the window, hands the work a progress callback, and disposes the window once the work
 * returns or throws. Fen_JaugeDECANTE changes only the initial text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Fenêtre de patience sans bouton, avec une jauge de progression.</summary>
    public class Fen_Jauge : Form
    {
        private readonly Label LIB_TITRE;
        private readonly Panel BarreMessage;
        /// <summary>
        /// Current and maximum progress read by DessineJauge; the maximum starts at 100, so a value
        /// alone reads as a percentage.
        /// </summary>
        private int _valeur, _valeurMax = 100;
        private static readonly Color CouleurJauge = Color.FromArgb(0xE8, 0x43, 0x43);

        public Fen_Jauge()
            : this("Traitement en cours...") { }

        protected Fen_Jauge(string texteInitial)
        {
            Text = "Fenêtre de patience";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = Theme.Police;
            AutoScaleMode = AutoScaleMode.None;
            Load += (_, _) => EchelleEcran.Applique(this);

            ClientSize = new Size(315, 68);

            Panel pan = new() { Name = "RadTitre", Location = new Point(0, 0), Size = new Size(315, 44), BackColor = Theme.Bordeaux };
            LIB_TITRE = new Label
            {
                Name = "LIB_TITRE",
                Text = "Patientez..." + Environment.NewLine + texteInitial,
                Location = new Point(1, 6),
                Size = new Size(315 - 9, 32),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.TopCenter,
                UseMnemonic = false,
            };
            pan.Controls.Add(LIB_TITRE);
            Controls.Add(pan);

            BarreMessage = new Panel
            {
                Name = "BarreMessage",
                Location = new Point(0, 44),
                Size = new Size(315, 24),
                BackColor = Color.FromArgb(0xF0, 0xF0, 0xF0),
            };
            BarreMessage.Paint += (s, e) => DessineJauge(e.Graphics);
            Controls.Add(BarreMessage);
        }

        public void Progression(int Valeur, int ValeurMax = 100, string TitreaAfficher = "")
        {
            if (IsDisposed) return;
            // An empty title keeps the current one, and Pendant turns a null text into an empty
            // one, so null also keeps it.
            if (TitreaAfficher != "") LIB_TITRE.Text = "Patientez..." + Environment.NewLine + TitreaAfficher;
            _valeur = Valeur;
            _valeurMax = ValeurMax;
            BarreMessage.Invalidate();
            // Refresh paints immediately, so the gauge moves even while the caller keeps the UI
            // thread busy with its work.
            Refresh();
        }

        /// <summary>Dessine le cadre de la jauge puis son remplissage proportionnel à l'avancement.</summary>
        private void DessineJauge(Graphics g)
        {
            // Nothing is drawn, not even the frame, while the value or the maximum is zero or
            // negative; this also keeps the division below from dividing by zero.
            if (_valeurMax <= 0 || _valeur <= 0) return;
            Rectangle r = new(4, 5, BarreMessage.Width - 9, BarreMessage.Height - 11);
            using (Pen bord = new(Theme.Bordure)) g.DrawRectangle(bord, r);
            // The fill width scales with value over maximum, capped at the maximum, and the long
            // product avoids int overflow. At the 315 px design width r.Width is 306, so 50 of 200
            // gives 305*50/200 = 76 px.
            int w = (int)((long)(r.Width - 1) * Math.Min(_valeur, _valeurMax) / _valeurMax);
            // Tiny ratios round down to zero, for example 1 of 1000 gives 0, which leaves only the
            // frame.
            if (w <= 0) return;
            using SolidBrush pinceau = new(CouleurJauge);
            g.FillRectangle(pinceau, r.X + 1, r.Y + 1, w, r.Height - 1);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using Pen bord = new(Theme.Bordure);
            e.Graphics.DrawRectangle(bord, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        /// <summary>Ouvre en fenêtre enfant (l'appelant reste accessible).</summary>
        public static Fen_Jauge OuvreFille(IWin32Window parent) => Affiche(new Fen_Jauge(), parent);

        protected static T Affiche<T>(T f, IWin32Window parent) where T : Form
        {
            if (parent is not null) f.Show(parent);
            else f.Show();
            f.Refresh();
            return f;
        }

        /// <summary>Exécute un traitement en affichant la jauge de progression.</summary>
        public static void Pendant(IWin32Window parent, Action<Action<int, int, string>> traitement)
        {
            using Fen_Jauge j = OuvreFille(parent);
            traitement((v, max, texte) => j.Progression(v, max, texte ?? ""));
        }
    }

    /// <summary>Variante de la jauge avec le libellé de synchronisation Decante.</summary>
    public class Fen_JaugeDECANTE : Fen_Jauge
    {
        public Fen_JaugeDECANTE() : base("Synchronisation avec DECANTE...") { }

        public static Fen_JaugeDECANTE OuvreFille(IWin32Window parent) =>
            Fen_Jauge.Affiche(new Fen_JaugeDECANTE(), parent);
    }
}
