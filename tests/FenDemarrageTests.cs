/*
 * Opens the main window after seeding a "Courant" account and one debit "Loyer" of 650 dated
 * today. It checks the status bar, the month's entries, the quit confirmation and what closing
 * saves to PERIODE.INI, the help menu, and the update notice. Ecriture writes straight into the
 * base, so one test can add a row from outside while the window is open. Attend here takes its own
 * timeout, and Ouvre pumps messages for 300 ms so the window finishes loading.
 */
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>La fenêtre principale, ouverte comme Program.Main l'ouvre après la connexion du superviseur.</summary>
public class FenDemarrageTests : DossierEssai
{
    private readonly long _compte;

    public FenDemarrageTests()
    {
        Globales.gnUtilisateur = Convert.ToInt64(Bdd.Valeur("SELECT PECLEUNIK FROM PERSONNE"));
        _compte = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Courant"), ("SOLDEINITIAL", 1000m));
        // Dated today, this entry falls in the month the window shows first.
        Ecriture("Loyer", 650m);
    }

    private void Ecriture(string libelle, decimal montant)
    {
        var r = new Dictionary<string, object> { ["IDCOMPTE"] = _compte, ["MONTANT"] = montant, ["DC"] = 1, ["LIBELLE"] = libelle };
        Tresorerie.DateDans(r, DateTime.Today);
        // No id is needed, so the row goes in without the window being involved.
        Bdd.Ajoute("OPERATION", r);
    }

    private static IEnumerable<string> Libelles(Fen_Demarrage f) => Champ<GrilleTresorerie>(f, "_grille").Operations.Select(o => o.Libelle);

    /// <summary>Laisse tourner la boucle de messages (minuteries comprises) jusqu'à la condition ou la fin du délai.</summary>
    private static void Attend(Func<bool> condition, int millisecondes)
    {
        var fin = DateTime.Now.AddMilliseconds(millisecondes);
        while (!condition() && DateTime.Now < fin) { Application.DoEvents(); Thread.Sleep(20); }
    }

    private static Fen_Demarrage Ouvre()
    {
        var f = new Fen_Demarrage();
        f.Show();
        // Always waits the full 300 ms, because the condition never holds.
        Attend(() => false, 300);
        return f;
    }

    [Fact]
    public void LaFenetrePrincipaleMontreLeDossierEnDemoEtLesEcrituresDuMois()
    {
        var f = Ouvre();
        Assert.Contains("Dossier : Essai", Champ<ToolStripStatusLabel>(f, "Case1").Text);
        Assert.Contains("Version DEMO", Champ<ToolStripStatusLabel>(f, "Case1").Text);
        Assert.Contains("Superviseur", Champ<ToolStripStatusLabel>(f, "Case3").Text);
        Assert.Equal(new[] { "Loyer" }, Libelles(f));
    }

    [Fact]
    public void ApresUneFermetureAbandonneeLesEcrituresDAilleursArriventEncore()
    {
        var f = Ouvre();
        // Answering No to the quit question cancels the close; exactly one question is asked.
        using (var messages = new Messages(reponse: DialogResult.No))
        {
            f.Close();
            Assert.Single(messages.Vus);
        }
        Assert.True(f.Visible);
        // As another station or a phone would, straight into the base.
        Ecriture("Assurance", 80m);
        // No refresh is called. The row written from outside must show up on its own within six
        // seconds while messages are pumped.
        Attend(() => Libelles(f).Contains("Assurance"), 6000);
        Assert.Contains("Assurance", Libelles(f));
    }

    [Fact]
    public void QuitterDemandeConfirmationEtGardeLEcran()
    {
        var f = Ouvre();
        // With the default answer the close goes through. The window is then either disposed or
        // hidden, and both are accepted.
        using (var messages = new Messages())
        {
            f.Close();
            Assert.Equal(new[] { "Etes-vous certain de vouloir quitter SelviVia Trésorerie® ?" }, messages.Vus);
        }
        Assert.True(f.IsDisposed || !f.Visible);
        // Closing writes the shown month as two digits (March gives "03") and the open account's
        // id under LASTVALUES.
        string periode = Path.Combine(_rep, "PERIODE.INI");
        Assert.Equal(DateTime.Today.Month.ToString("00"), Outils.IniLit("LASTVALUES", "MOIS", "", periode));
        Assert.Equal(_compte.ToString(), Outils.IniLit("LASTVALUES", "IDCOMPTE", "", periode));
    }

    [Fact]
    public void LeMenuAideOuvreSesFenetres()
    {
        var f = Ouvre();
        // The "?" menu is found on the form's only MenuStrip.
        var aide = f.Controls.OfType<MenuStrip>().Single().Items.Cast<ToolStripMenuItem>().Single(i => i.Text == "?");
        using var messages = new Messages();
        string[] fenetres = { "A propos de SelviVia Trésorerie®", "Besoin d'un accès distant ?", "Licences flottantes : postes connectés" };
        // The first three options open windows whose titles Messages records. The fourth only
        // shows a message, because its program is absent.
        foreach (string option in fenetres.Append("Prise de contrôle à distance (Société BELVIDEX)"))
            aide.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == option).PerformClick();
        Assert.Equal(fenetres, messages.Fenetres);
        Assert.Equal(new[] { "Le programme de prise de contrôle à distance (AideDistantBELVIDEX.exe) n'est pas installé." }, messages.Vus);
    }

    [Fact]
    public void UnInstalleurPlusRecentEstSignale()
    {
        // The connexion.ini next to the test binaries points the update folder at maj under the
        // test folder. It is deleted in finally, so later tests never see it.
        string ini = Path.Combine(AppContext.BaseDirectory, "connexion.ini");
        string msi = Path.Combine(_rep, "maj", "treso-pc", "PRIDATOR.msi");
        Directory.CreateDirectory(Path.GetDirectoryName(msi)!);
        File.WriteAllText(msi, "");
        File.WriteAllText(ini, "[MISEAJOUR]\nEMPLACEMENT=" + Path.Combine(_rep, "maj") + "\n");
        try
        {
            // With a write time far in the past, the installer counts as not newer and Installeur
            // returns an empty string.
            File.SetLastWriteTime(msi, new DateTime(2001, 1, 1));
            Assert.Equal("", MiseAJour.Installeur("treso-pc", "PRIDATOR.msi"));
            File.SetLastWriteTime(msi, DateTime.Now);
            using var messages = new Messages();
            var f = new Fen_Demarrage();
            // Surveillance is attached before Show. The notice arrives through the message loop,
            // which is pumped for up to three seconds.
            MiseAJour.Surveille(f, "treso-pc", "PRIDATOR.msi");
            f.Show();
            Attend(() => messages.Vus.Count > 0, 3000);
            Assert.StartsWith("Une nouvelle version de SelviVia Trésorerie est disponible", messages.Vus.Single());
        }
        finally { File.Delete(ini); }
    }
}
