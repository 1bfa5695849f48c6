/*
 * Asks the user, in a borderless modal window, whether the grid background is shown. Ouvre shows
 * it with ShowDialog. The OK button stores the 1-based index of the checked radio button in
 * Retour, while Annuler, Escape or any other close leaves 0.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Popup modale de choix du style de fond de la grille.
    /// Utilisation : <c>int choix = Popup_Grille.Ouvre(this);</c>
    /// </summary>
    public class Popup_Grille : Form
    {
        /// <summary>Valeur retournée : 1 = avec grille de fond, 2 = sans (0 = annulé).</summary>
        public int Retour { get; private set; }

        /// <summary>
        /// Order matters: position i+1 is the value returned, so 1 means with the grid and 2 means
        /// without.
        /// </summary>
        private readonly RadioButton[] Sel_Grille;

        public Popup_Grille()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = Theme.Police;
            AutoScaleMode = AutoScaleMode.None;
            Load += (_, _) => EchelleEcran.Applique(this);

            ClientSize = new Size(258, 219);

            string[] libs = ["Avec Grille de fond", "Sans Grille de fond"];
            Sel_Grille = new RadioButton[libs.Length];
            // The buttons stack 47 px apart, the first at y 30 and the second at y 77.
            for (int i = 0; i < libs.Length; i++)
            {
                Sel_Grille[i] = new RadioButton
                {
                    Name = "Sel_Grille" + (i + 1),
                    Text = libs[i],
                    Location = new Point(43, 30 + i * 47),
                    Size = new Size(174, 26),
                    ForeColor = Theme.Gris,
                    BackColor = Color.White,
                    UseMnemonic = false,
                };
                Controls.Add(Sel_Grille[i]);
            }
            // With the first choice preselected, OK returns 1 unless the user picks the other
            // option.
            Sel_Grille[0].Checked = true;

            Button Bouton(string nom, string texte, string image, int x)
            {
                Button b = new() { Name = nom, Text = texte, Location = new Point(x, 150), Size = new Size(100, 45) };
                Theme.StyleBoutonAction(b, image, 8);
                Controls.Add(b);
                return b;
            }
            Button Annuler = Bouton("Annuler", "Annuler", "IA_annuler_gris_24.png", 23);
            Button OK = Bouton("OK", "OK", "IA_ok_gris_24.png", 135);

            Annuler.Click += (s, e) => { Retour = 0; Close(); };
            OK.Click += (s, e) => { Retour = Array.FindIndex(Sel_Grille, r => r.Checked) + 1; Close(); };

            // Enter triggers OK, and Escape triggers Annuler, which resets Retour to 0.
            AcceptButton = OK;
            CancelButton = Annuler;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using Pen p = new(Theme.Bordure);
            // With no form border, this one-pixel frame outlines the window.
            e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        /// <summary>Affiche la popup modale et retourne 1/2, ou 0 si annulé.</summary>
        public static int Ouvre(IWin32Window parent)
        {
            using Popup_Grille p = new();
            // ShowDialog blocks until a button calls Close, and Retour is read before the using
            // block disposes the window.
            p.ShowDialog(parent);
            return p.Retour;
        }
    }
}
