using ZalriTix.Commun;
using System.Drawing;
using System.Windows.Forms;

namespace ZalriTix.Fenetres
{
    /// <summary>Fenêtre d'attente n'ayant pas de bouton... attend la fin du traitement.</summary>
    public abstract class FenetreAttente : FenetreTitre
    {
        protected FenetreAttente(string titreFenetre, int largeur, int hauteur, string texte, Rectangle zoneTexte)
            : base("Patientez...", largeur, hauteur, true)
        {
            // Fenêtre sans bouton : elle attend que le traitement en cours se termine.
            Text = titreFenetre;
            StartPosition = FormStartPosition.CenterScreen;
            Libelle(texte, zoneTexte.X, zoneTexte.Y, zoneTexte.Width, zoneTexte.Height, ContentAlignment.TopCenter, Theme.PoliceTitre, Theme.Bordeaux)
                .Name = "LIB_Libellé1";
        }

        /// <summary>
        /// The window is shown non-modal, owned by the parent when one is given. It is painted at
        /// once because the caller's work may block the message loop. The caller must close it.
        /// </summary>
        protected static T OuvreFille<T>(T f, IWin32Window parent) where T : FenetreAttente
        {
            if (parent is not null) f.Show(parent);
            else f.Show();
            f.Refresh();
            return f;
        }
    }
}
