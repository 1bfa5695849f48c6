/*
 * Lists the stations that Licence.Postes() returns for this dossier, refilled on Load and on each
 * Actualiser click. The station flagged CetAppareil gets a "(ce poste)" suffix. The heading counts
 * the stations and adds a DEMO note when Globales.gbActivé is false.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Licences flottantes : les postes (PC et téléphones) qui ont ce dossier ouvert.</summary>
public class Fen_PostesConnectes : FenetreTitre
{
    readonly ListBox LISTE;
    readonly Label LIB_Nombre;

    public Fen_PostesConnectes() : base("Licences flottantes : postes connectés", 460, 360, false)
    {
        StartPosition = FormStartPosition.CenterParent;
        LIB_Nombre = Libelle("", 20, 45, 420, 22, ContentAlignment.MiddleLeft, Theme.PoliceTitre);
        LISTE = new ListBox { Location = new Point(20, 72), Size = new Size(420, 220), Font = Theme.Police, IntegralHeight = false };
        var actualiser = new BoutonCampinGest { Text = "Actualiser", Location = new Point(130, 310), Size = new Size(100, 28) };
        var fermer = new BoutonCampinGest { Text = "Fermer", Location = new Point(236, 310), Size = new Size(90, 28), Principal = true };
        actualiser.Click += (s, e) => Remplit();
        fermer.Click += (s, e) => Close();
        Controls.AddRange(new Control[] { LISTE, actualiser, fermer });
        CancelButton = fermer;
        Load += (s, e) => Remplit();
    }

    void Remplit()
    {
        // The stations are fetched before the list is cleared, so if Postes throws, the previous
        // list stays on screen.
        var postes = Licence.Postes();
        LISTE.Items.Clear();
        foreach (var p in postes) LISTE.Items.Add(p.Libelle + (p.CetAppareil ? "  (ce poste)" : ""));
        LIB_Nombre.Text = postes.Count + " poste(s) connecté(s) à ce dossier" + (Globales.gbActivé ? "" : " - Version DEMO");
    }
}
