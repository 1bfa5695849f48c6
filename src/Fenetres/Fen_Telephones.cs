/*
 * A remote-access settings window for the open dossier. The switch mirrors the ACTIF key of
 * ACCESDISTANT.ini in the dossier's folder and writes it back on every change. "Nouveau code" gets
 * a code and its expiry from Telephones.CreeCode, shows them and draws the code as a QR image.
 * "Autoriser ce PC" and "Retirer" act through AccesDistant and then refill the list. The list
 * comes from the TELEPHONE table, and _appareils is kept index for index with the ListBox, so the
 * selected index gives the device's id.
 */
using System.Data;
using System.IO;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Accès à distance du dossier : l'accès hors du bureau coché ou non, un code d'appairage et son
/// QR code pour un téléphone ou un PC portable, l'autorisation de ce PC, et les appareils appairés.
/// </summary>
public class Fen_Telephones : FenetreTitre
{
    readonly InterrupteurBascule INT_Distant;
    readonly Label LIB_Code;
    readonly PictureBox IMG_QR;
    readonly ListBox LISTE;
    readonly List<(string Id, string Nom)> _appareils = new();

    string FichierIni => Path.Combine(Dossiers.Rep(Globales.gsNomBase), "ACCESDISTANT.ini");

    public Fen_Telephones() : base("Accès à distance (téléphones, PC portables)", 640, 470, false)
    {
        StartPosition = FormStartPosition.CenterParent;
        INT_Distant = new InterrupteurBascule { Location = new Point(20, 50) };
        Libelle("Accès à distance : hors du bureau, par le relais (le PC serveur reste allumé)", 72, 50, 540, 24, ContentAlignment.MiddleLeft);
        // The stored state is read before the CheckedChanged handler is attached, so loading it
        // writes nothing back. Any value other than "1" counts as off.
        INT_Distant.Checked = Outils.IniLit("ACCESDISTANT", "ACTIF", "0", FichierIni) == "1";
        INT_Distant.CheckedChanged += (s, e) => Outils.IniEcrit("ACCESDISTANT", "ACTIF", INT_Distant.Checked ? "1" : "0", FichierIni);

        Libelle("Pour autoriser un téléphone ou un PC portable, donnez-lui un code : il sert une fois, pendant 5 minutes.",
                20, 85, 600, 40, ContentAlignment.TopLeft);
        var code = new BoutonCampinGest { Text = "Nouveau code", Location = new Point(20, 130), Size = new Size(150, 30), Principal = true };
        LIB_Code = Libelle("", 20, 170, 230, 60, ContentAlignment.TopLeft, Theme.PoliceTitre);
        IMG_QR = new PictureBox { Location = new Point(20, 235), Size = new Size(180, 180), SizeMode = PictureBoxSizeMode.Zoom };
        var cePC = new BoutonCampinGest { Text = "Autoriser ce PC", Location = new Point(20, 425), Size = new Size(150, 30) };

        Libelle("Appareils autorisés :", 270, 130, 350, 24, ContentAlignment.MiddleLeft);
        LISTE = new ListBox { Location = new Point(270, 158), Size = new Size(350, 250), Font = Theme.Police, IntegralHeight = false };
        var retirer = new BoutonCampinGest { Text = "Retirer", Location = new Point(270, 425), Size = new Size(100, 30) };
        var fermer = new BoutonCampinGest { Text = "Fermer", Location = new Point(530, 425), Size = new Size(90, 30) };

        code.Click += (s, e) =>
        {
            try
            {
                var (expire, texte) = Telephones.CreeCode();
                // The expiry is shown in hours and minutes only, for example 14:05.
                LIB_Code.Text = texte + Environment.NewLine + "valable jusqu'à " + expire.ToString("HH:mm");
                // The previous QR image is disposed before it is replaced, so each new code does
                // not leave a bitmap behind.
                IMG_QR.Image?.Dispose();
                IMG_QR.Image = AppWeb.QrCode(texte);
            }
            catch (Exception ex) { Outils.Erreur(ex.Message); }
        };
        cePC.Click += (s, e) =>
        {
            try { Outils.Info(AccesDistant.AppaireCePC()); }
            catch (Exception ex) { Outils.Erreur(ex.Message); }
            // The list is refilled whether the pairing succeeded or failed, so it shows what the
            // table holds.
            Remplit();
        };
        retirer.Click += (s, e) =>
        {
            if (LISTE.SelectedIndex < 0) return;
            var (id, nom) = _appareils[LISTE.SelectedIndex];
            if (!Outils.OuiNon("Retirer « " + nom + " » des appareils autorisés ?")) return;
            try { Retire(id); }
            catch (Exception ex) { Outils.Erreur(ex.Message); }
            Remplit();
        };
        fermer.Click += (s, e) => Close();
        Controls.AddRange(new Control[] { INT_Distant, code, IMG_QR, cePC, LISTE, retirer, fermer });
        CancelButton = fermer;
        Load += (s, e) => Remplit();
    }

    void Remplit()
    {
        _appareils.Clear();
        LISTE.Items.Clear();
        foreach (DataRow r in Bdd.Requete("SELECT CODETEL, NOM FROM TELEPHONE ORDER BY NOM").Rows)
        {
            _appareils.Add((r["CODETEL"].ToString().Trim(), r["NOM"].ToString().Trim()));
            LISTE.Items.Add(r["NOM"].ToString().Trim());
        }
    }

    /// <summary>Le service de licence du PC serveur oublie la clé de l'appareil, puis le dossier son nom.</summary>
    internal static void Retire(string id)
    {
        // The removal request goes to the host and port that AccesDistant.Cible derives from the
        // server setting and the licence service port. If Demande throws, the DELETE never runs
        // and the device stays in the table.
        var (hote, port) = AccesDistant.Cible(Parametres.Serveur, ServiceLicence.Port);
        AccesDistant.Demande(hote, port, "TELRALOR-TEL-RETIRE " + id);
        Bdd.Execute("DELETE FROM TELEPHONE WHERE CODETEL = @id", ("id", id));
    }
}
