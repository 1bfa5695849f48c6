using System;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Bandeau d'onglets de comptes : à droite de la liste des onglets, deux petites
    /// flèches de défilement apparaissent quand il n'y a pas la place pour tout (elles
    /// se masquent quand tout tient). Optionnellement, à droite des onglets, un bouton
    /// fixe (menu «&nbsp;Comptes interdits&nbsp;») qui reste toujours accessible.<br/>
    /// Le bandeau défile d'un pas (220&nbsp;px) ou à la molette, et `MontreOnglet`
    /// amène un onglet à vue.
    /// </summary>
    public class BandeauComptes : Panel
    {
        /// <summary>La bande d'onglets, pour y ajouter les onglets de chaque compte.</summary>
        public readonly FlowLayoutPanel Onglets;

        private readonly Panel _vue;
        private readonly FlowLayoutPanel _droite;
        private readonly BoutonCampinGest _avant, _apres;
        private Control _fixe;

        private const int Pas = 220;

        public BandeauComptes()
        {
            Height = 46;
            BackColor = Look.Fond;

            // Vue : la bande d'onglets défile à l'intérieur.
            _vue = new Panel { Dock = DockStyle.Fill, BackColor = Look.Fond };
            // AutoSize without wrapping keeps the tabs on one row. Its Width is therefore the
            // total width of the tabs, which the scrolling compares with the view.
            Onglets = new FlowLayoutPanel
            {
                Location = new Point(0, 0), Height = 46, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, Padding = new Padding(0), Margin = new Padding(0), BackColor = Look.Fond,
            };
            _vue.Controls.Add(Onglets);

            // Droite : les flèches + le bouton fixe — hors défilement.
            _droite = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                BackColor = Look.Fond, Padding = new Padding(4, 0, 0, 0),
            };
            // The arrows move by a negative or positive step. A positive shift scrolls toward the
            // later tabs.
            _avant = Fleche("‹", "Comptes précédents", -Pas);
            _apres = Fleche("›", "Comptes suivants", +Pas);
            _droite.Controls.Add(_avant);
            _droite.Controls.Add(_apres);

            Controls.Add(_vue);
            Controls.Add(_droite);

            Onglets.SizeChanged += (s, e) => MajDefilement();
            _vue.Resize += (s, e) => MajDefilement();
            // La molette n'est pas routée au panneau parent : on l'écoute sur la bande
            // et sur chaque onglet qui s'y ajoute.
            Onglets.ControlAdded += (s, e) => e.Control.MouseWheel += Molette;
            Onglets.MouseWheel += Molette;
        }

        private BoutonCampinGest Fleche(string texte, string aide, int pas)
        {
            BoutonCampinGest b = new()
            {
                Text = texte, Size = new Size(28, 30), Margin = new Padding(0, 10, 2, 0),
                Font = new Font("Segoe UI", 12f), Visible = false,
            };
            new ToolTip().SetToolTip(b, aide);
            b.Click += (s, e) => Decale(pas);
            return b;
        }

        /// <summary>Bouton fixe à droite des onglets (ex. menu « Comptes interdits »), ou null pour l'ôter.</summary>
        public void Fixe(Control c)
        {
            // The band owns the fixed control. The control it replaces is removed and disposed.
            if (_fixe is not null)
            {
                _droite.Controls.Remove(_fixe);
                _fixe.Dispose();
            }
            _fixe = c;
            if (c is not null) _droite.Controls.Add(c);
            Replace();
        }

        private void Replace()
        {
            // The right panel is laid out first, so its auto-sized width is known before the view
            // fills the remaining space.
            _droite.PerformLayout();
            PerformLayout();
            MajDefilement();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            BeginInvoke((Action)Replace);    // après le placement ancre/dock de la fenêtre
        }
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // The layout is redone when the band is shown again, because sizes may have changed
            // while it was hidden.
            if (Visible && IsHandleCreated) BeginInvoke((Action)Replace);
        }

        // Un cran de molette décale la bande de 110 px.
        private void Molette(object sender, MouseEventArgs e) => Decale(e.Delta > 0 ? -110 : 110);

        private void Decale(int dx)
        {
            // Left ranges from max to 0. Math.Min keeps max at or below 0, so Math.Max(max, …) never
            // goes past 0. Example: with a 600 px view and 1000 px of tabs, max = -400.
            int max = Math.Min(0, _vue.ClientSize.Width - Onglets.Width);
            Onglets.Left = Math.Max(max, Math.Min(Onglets.Left - dx, 0));
            MajFleches();
        }

        // Le défilement — et les flèches — n'apparaissent que si les onglets ne tiennent
        // pas dans la vue : sinon, pas de flèches du tout.
        private void MajDefilement()
        {
            // A view under 50 px is treated as not yet laid out.
            if (_vue.ClientSize.Width < 50) return;       // onglets pas encore mesurés
            bool plus = Onglets.Width > _vue.ClientSize.Width;
            // Showing or hiding the arrows changes the width of the right panel, and so the width
            // of the view. The fit is laid out again and rechecked only when visibility changes.
            if (_avant.Visible != plus)
            {
                _avant.Visible = _apres.Visible = plus;
                _droite.PerformLayout();
                PerformLayout();
                plus = Onglets.Width > _vue.ClientSize.Width;
            }
            // When everything fits, the scroll position goes back to the start.
            if (!plus) { Onglets.Left = 0; return; }
            // Decale(0) only clamps the current position, for example after the view has grown.
            Decale(0);                // borne, puis état des flèches
        }

        private void MajFleches()
        {
            // Each arrow is enabled only while there is something left to scroll in its direction.
            _avant.Enabled = Onglets.Left < 0;
            _apres.Enabled = Onglets.Right > _vue.ClientSize.Width;
        }

        /// <summary>Amène l'onglet demandé à vue (s'il est hors de la vue).</summary>
        public void MontreOnglet(Control c)
        {
            // Only tabs placed directly in Onglets are handled.
            if (c is null || c.Parent != Onglets || _vue.ClientSize.Width < 50) return;
            Onglets.PerformLayout();            // positions des onglets à jour
            // The edges are computed relative to the view. Example: a tab at 700 to 820,
            // Onglets.Left = -100 and a 600 px view give l = 600 and d = 720, so Decale(120) sets
            // Left to -220.
            int l = c.Left + Onglets.Left, d = c.Right + Onglets.Left;
            // A negative shift moves the tabs right so the tab's left edge lands at 0.
            if (l < 0) Decale(l);
            else if (d > _vue.ClientSize.Width) Decale(d - _vue.ClientSize.Width);
        }
    }
}
