/*
 * A fixed About window with a centred title and a block of text built once at construction. The
 * text gives the program version, whether Globales.gbActivé marks the licence as registered, the
 * open dossier's name, and its mode ("CS" shows client/server, any other value monoposte), then
 * its folder. The single OK button is both the accept and the cancel button, so Enter and Escape
 * also close the window.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>A propos : nom et version du logiciel, dossier ouvert, licence.</summary>
public class FEN_APropos : FenetreTitre
{
    public FEN_APropos() : base("A propos de SelviVia Trésorerie®", 480, 250, false)
    {
        StartPosition = FormStartPosition.CenterParent;
        Libelle("SelviVia Trésorerie®", 20, 45, 440, 30, ContentAlignment.MiddleCenter, Theme.PoliceTitre, Theme.Bordeaux);
        Libelle("Version " + SauvegardeFirebird.VersionProgramme() + (Globales.gbActivé ? " - Version enregistrée" : " - Version DEMO")
                + Environment.NewLine + Environment.NewLine
                + "Dossier : " + Globales.gsNomBase + (Globales.ModeFonctionnement == "CS" ? " (client/serveur)" : " (monoposte)")
                + Environment.NewLine + Globales.RepDossier, 20, 85, 440, 90, ContentAlignment.TopCenter);
        var ok = new BoutonCampinGest { Text = "OK", Location = new Point(195, 200), Size = new Size(90, 28), Principal = true };
        ok.Click += (s, e) => Close();
        Controls.Add(ok);
        AcceptButton = CancelButton = ok;
    }
}
