/*
 * Shows a buttonless wait window while databases are saved or restored, and the base class lays
 * out the caption, size and message given here.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalriTix.Fenetres
{
    /// <summary>Fenêtre d'attente n'ayant pas de bouton... attend la fin du traitement.</summary>
    public class FEN_AttenteSauvegarde : FenetreAttente
    {
        public FEN_AttenteSauvegarde()
            : base("Sauvegarde/restauration des bases de données en cours...", 566, 130,
                   "Sauvegarde ou restauration des bases de données en cours." + Environment.NewLine + Environment.NewLine
                   + "Veuillez patienter quelques instants....",
                   new Rectangle(33, 49, 499, 73)) { }

        /// <summary>
        /// Shown modeless and owned by parent when one is given; the caller closes it when the work
        /// ends.
        /// </summary>
        public static FEN_AttenteSauvegarde OuvreFille(IWin32Window parent) => OuvreFille(new FEN_AttenteSauvegarde(), parent);
    }
}
