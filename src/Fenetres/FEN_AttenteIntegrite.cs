/*
 * Shows a buttonless wait window during the integrity check of the sale-ticket records. The base
 * class builds it from the caption, size, message and text area passed here, and OuvreFille
 * returns it already shown so the caller can close it afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalriTix.Fenetres
{
    /// <summary>Fenêtre d'attente n'ayant pas de bouton... attend la fin du traitement.</summary>
    public class FEN_AttenteIntegrite : FenetreAttente
    {
        public FEN_AttenteIntegrite()
            : base("Telralor parcours tous les enregistrements des tickets de caisse pour la période sélectionnée et contrôle l'intégrité des données, c'est à dire l'absence de modification des bases",
                   629, 178,
                   "Le logiciel parcourt tous les enregistrements des tickets de caisse pour la période sélectionnée," + RC +
                   RC + "et contrôle l'intégrité des données, c'est à dire l'absence de modification des bases par un moyen externe..." + RC +
                   RC + "Les bases de données TICKET et LIGNETICKET sont contrôlées.",
                   new Rectangle(6, 50, 617, 122)) { }

        /// <summary>
        /// Static so the base-constructor call can read it, since instance fields are not reachable
        /// there.
        /// </summary>
        static readonly string RC = Environment.NewLine;

        public static FEN_AttenteIntegrite OuvreFille(IWin32Window parent) => OuvreFille(new FEN_AttenteIntegrite(), parent);
    }
}
