/*
 * A static help window about remote access. It explains what remote access allows, that exchanges
 * pass through a relay while the server PC stays on, and which menu on the server PC sets it up
 * and gives each device its code. Nothing is read or written. The OK button is both the accept and
 * the cancel button, so Enter and Escape close the window.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Besoin d'un accès distant ? Ce qu'il permet et où il se règle.</summary>
public class FEN_TIPSACCESDISTANT : FenetreTitre
{
    public FEN_TIPSACCESDISTANT() : base("Besoin d'un accès distant ?", 560, 300, false)
    {
        StartPosition = FormStartPosition.CenterParent;
        string rc = Environment.NewLine;
        Libelle("L'accès à distance vous permet de travailler sur un dossier client/serveur hors du bureau :" + rc
                + "- depuis un PC portable (hôtel, domicile, 4G...), comme au bureau ;" + rc
                + "- depuis un téléphone, avec l'application web SelviVia." + rc + rc
                + "Les échanges passent chiffrés par le relais de BELVIDEX ; le PC serveur du bureau doit rester allumé." + rc + rc
                + "Il se règle sur le PC serveur : menu Paramétrage › Accès à distance (téléphones, PC portables)."
                + " Un code y est donné à chaque téléphone ou PC portable à autoriser.",
                20, 45, 520, 190, ContentAlignment.TopLeft);
        var ok = new BoutonCampinGest { Text = "OK", Location = new Point(235, 250), Size = new Size(90, 28), Principal = true };
        ok.Click += (s, e) => Close();
        Controls.Add(ok);
        AcceptButton = CancelButton = ok;
    }
}
