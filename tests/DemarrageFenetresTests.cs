/*
 * Runs the start-up path and the windows reached from the main window's ? menu over a new embedded
 * base. It covers first launch with the example folder, the login check, licence activation, the
 * automatic backup folder, restore, treasury plan sums and the import of CSV exports. Ecriture and
 * Ajoute put rows in place, DepuisAide opens the main window as the first person and clicks a ?
 * option, and Messages answers message boxes and hands other modal forms to the test's action.
 * Files outside the test folder are cleaned up in finally blocks.
 */
using System.IO.Compression;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>Démarrage (connexion, licence) et fenêtres du menu ? sur une base embarquée neuve.</summary>
public class DemarrageFenetresTests : DossierEssai
{
    /// <summary>
    /// dc 1 is an expense and 2 a revenue, as the plan sums show; sousFamille 0 leaves
    /// IDSOUSFAMILLE out of the row.
    /// </summary>
    private static long Ecriture(long compte, DateTime date, int dc, decimal montant, long sousFamille = 0)
    {
        var v = new Dictionary<string, object> { ["IDCOMPTE"] = compte, ["DC"] = dc, ["MONTANT"] = montant, ["LIBELLE"] = "x" };
        if (sousFamille != 0) v["IDSOUSFAMILLE"] = sousFamille;
        Tresorerie.DateDans(v, date);
        // AjouteId returns the new row's IDOPERATION key.
        return Bdd.AjouteId("OPERATION", v, "IDOPERATION");
    }

    private static int Nombre(string table) => Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM " + table));

    /// <summary>La fenêtre principale du superviseur, après l'option du menu ? dont les fenêtres vont à l'action donnée.</summary>
    private static Fen_Demarrage DepuisAide(string option, Action<Form> fenetres)
    {
        // The user is whichever PERSONNE row comes first.
        Globales.gnUtilisateur = Convert.ToInt64(Bdd.Valeur("SELECT PECLEUNIK FROM PERSONNE"));
        var f = new Fen_Demarrage();
        f.Show();
        var aide = (ToolStripMenuItem)f.MainMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "?");
        // Messages lives only for the click, so the windows the option opens go to fenetres during
        // that click alone.
        using (new Messages(fenetres))
            aide.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == option).PerformClick();
        return f;
    }

    [Fact]
    public void AuPremierLancementLExempleSInstalleEtUnNouveauDossierSOuvre()
    {
        // The folders root sits under the program directory, outside the test folder, so the
        // finally block deletes it.
        string racine = Path.Combine(AppContext.BaseDirectory, "Dossiers");
        try
        {
            // On first launch the example folder is installed and opened, with entries in it.
            BaseExemple.InstalleSiPremierLancement();
            Assert.True(Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM OPERATION")) > 0);
            var choix = new Fen_ChoixSociete();
            choix.Show();
            var liste = choix.Controls.OfType<ListBox>().Single();
            Assert.Equal(new object[] { "Exemple" }, liste.Items.Cast<object>());
            // A folder on a server whose settings window is closed stays on disk, and in the list.
            choix.Controls.OfType<ChampSaisie>().First().Valeur = "Reseau";
            // The server settings window is closed at once, and the folder stays in the list.
            using (new Messages(serveur => serveur.Close()))
                choix.Controls.OfType<BoutonCampinGest>().Single(b => b.Text == "Sur un serveur").PerformClick();
            Assert.Equal(new object[] { "Exemple", "Reseau" }, liste.Items.Cast<object>());
            choix.Controls.OfType<ChampSaisie>().First().Valeur = "Atelier";
            // A name and "Sur ce PC" create a local folder under racine and close the choice with
            // OK.
            choix.Controls.OfType<BoutonCampinGest>().Single(b => b.Text == "Sur ce PC").PerformClick();
            Assert.Equal(DialogResult.OK, choix.DialogResult);
            // A folder on this PC gives mode "MN", and Bdd.Embarque confirms the embedded base is
            // in use.
            Assert.Equal(("Atelier", "MN", Path.Combine(racine, "Atelier")), (Globales.gsNomBase, Globales.ModeFonctionnement, Globales.RepDossier));
            Assert.True(Bdd.Embarque);
        }
        finally
        {
            // The base is closed before its folder is deleted.
            Bdd.FermeLecture();
            Directory.Delete(racine, true);
        }
    }

    [Fact]
    public void LaConnexionVerifieLEmpreinteDuMotDePasse()
    {
        long id = Convert.ToInt64(Bdd.Valeur("SELECT PECLEUNIK FROM PERSONNE"));
        Assert.NotNull(Fen_Login.Reconnu(id, "n'importe"));   // no password yet
        Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L", ("@L", Demarrage.EmpreinteMotDePasse("Secret 1")));
        Assert.NotNull(Fen_Login.Reconnu(id, "Secret 1"));
        // A stored hash matches only the exact text: case matters, and an empty password fails.
        Assert.Null(Fen_Login.Reconnu(id, "secret 1"));
        Assert.Null(Fen_Login.Reconnu(id, ""));
    }

    [Fact]
    public void LaLicenceResteDemoCarLeServeurDActivationRefuse()
    {
        // Port 0 lets the system choose a free port, which is read back and written as the server
        // address.
        var serveur = ServeurActivation.Serveur.Demarre(0);
        // connexion.ini lives in the program directory, so SERVEUR is cleared again in finally.
        string ini = Path.Combine(AppContext.BaseDirectory, "connexion.ini");
        Outils.IniEcrit("LICENCE", "SERVEUR", "127.0.0.1:" + ((System.Net.IPEndPoint)serveur.LocalEndpoint).Port, ini);
        try
        {
            var f = new Fen_Enregistrement();
            f.Show();
            // The key goes to the local server, which refuses it, and the refusal reaches the user
            // as one message.
            f.Controls.OfType<ChampSaisie>().Single().Valeur = "ABCD-EFGH-1234";
            using (var messages = new Messages())
            {
                f.Controls.OfType<BoutonCampinGest>().Single(b => b.Text == "Enregistrer").PerformClick();
                Assert.Contains("refusé", messages.Vus.Single());
            }
            Assert.False(Globales.gbActivé);
            Assert.Equal("", Licence.Cle);
            // Without activation, the start-up check still returns true and gbActivé stays false.
            Assert.True(Licence.ControleDemarrage());
            Assert.False(Globales.gbActivé);
        }
        finally
        {
            serveur.Stop();
            Outils.IniEcrit("LICENCE", "SERVEUR", "", ini);
        }
    }

    [Fact]
    public void LeRepertoireDeSauvegardeAutomatiqueSeRegle()
    {
        var f = new FEN_SauvegardeAuto(false);
        f.Show();
        var repertoire = f.Controls.OfType<ChampSaisie>().Single();
        var ok = f.Controls.OfType<Button>().Single(b => b.Text == "OK");
        // A folder that does not exist is refused with a message, and no folder is recorded.
        repertoire.Valeur = Path.Combine(_rep, "absent");
        using (var messages = new Messages())
        {
            ok.PerformClick();
            Assert.Equal(new[] { "Vous n'avez pas sélectionné de répertoire accessible pour la sauvegarde." }, messages.Vus);
        }
        Assert.Equal("", SauvegardeAuto.Dossier());
        // An existing folder is accepted: the form closes with OK and the folder is recorded.
        repertoire.Valeur = _rep;
        ok.PerformClick();
        Assert.Equal(DialogResult.OK, f.DialogResult);
        Assert.True(SauvegardeAuto.EstDossierRegle(_rep));
    }

    [Fact]
    public void UneSauvegardeRestaureeRameneLesEcrituresSupprimeesEtLaFenetreRepartDeZero()
    {
        long compte = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Courant"));
        // Two entries of 12.5 and 40 sum to 52.5, the total the restore must bring back.
        long loyer = Ecriture(compte, DateTime.Today, 1, 12.5m);
        Ecriture(compte, DateTime.Today, 2, 40m);
        string periode = Path.Combine(_rep, "PERIODE.INI"), zip = Path.Combine(_rep, "sauvegarde.zip");
        // A settings file with a known value, to check that it comes back from the archive.
        File.WriteAllText(periode, "[AFFICHAGE]\nREPERES=1\n");
        // As FEN_Sauvegarde writes it: the base, then the folder's settings files.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            SauvegardeFirebird.Sauvegarde(archive);
            IniDossier.Ajoute(archive);
        }
        // An entry opened for modification, then closed: the restore must not find the base still in use.
        var fiche = new Fiche_OPERATION("Modif", loyer);
        fiche.Show();
        fiche.Close();
        // After the backup, the entries are removed, the settings file deleted and a Livret
        // account added; the restore must undo all three.
        Bdd.Execute("DELETE FROM OPERATION");
        File.Delete(periode);
        Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Livret"));

        // From the main window's ? menu, which then shows the restored accounts only.
        var f = DepuisAide("Restaurer une sauvegarde", fenetre =>
        {
            // Any window other than FEN_Restaure is closed at once.
            if (fenetre is not FEN_Restaure) { fenetre.Close(); return; }
            Tous(fenetre).OfType<ChampSaisie>().Single().Valeur = zip;
            Tous(fenetre).OfType<Button>().Single(b => b.Text == "Restaurer").PerformClick();
            fenetre.Close();   // a failed restore leaves it open
        });
        // Both entries are back, 12.5 + 40 = 52.5, and the main window lists only Courant because
        // Livret came after the backup.
        Assert.Equal(2, Nombre("OPERATION"));
        Assert.Equal(52.5m, Convert.ToDecimal(Bdd.Valeur("SELECT SUM(MONTANT) FROM OPERATION")));
        Assert.Equal("1", Outils.IniLit("AFFICHAGE", "REPERES", "", periode));
        Assert.Equal(new[] { "Courant" }, Tous(f).OfType<OngletCompte>().Select(o => o.Text));
    }

    [Fact]
    public void LesSommesDuPlanSontCellesDesEcritures()
    {
        // Entries are dated in the current year, plus one on the last day of the previous year.
        int an = DateTime.Today.Year;
        long compte = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Courant"), ("SOLDEINITIAL", 100m));
        long loyer = Ajoute("SOUSFAMILLE", "IDSOUSFAMILLE", ("SOUSFAMILLE", "Loyer"));
        long salaire = Ajoute("SOUSFAMILLE", "IDSOUSFAMILLE", ("SOUSFAMILLE", "Salaire"));
        // The entry before the year lowers the carried balance: 100 − 10 = 90 in M1.
        Ecriture(compte, new DateTime(an - 1, 12, 31), 1, 10m, loyer);
        Ecriture(compte, new DateTime(an, 1, 5), 1, 30m, loyer);
        Ecriture(compte, new DateTime(an, 1, 20), 1, 5m, loyer);
        Ecriture(compte, new DateTime(an, 2, 1), 2, 50m, salaire);

        // Builds the plan for the year and the listed accounts with an empty Filtre; rows are told
        // apart by TYPE and months by columns M1 to M12, and M13 holds the year total, 35 here.
        var t = Fen_PlanTresorerie.Table(an, [compte], new Tresorerie.Filtre());
        decimal Case(PlanTresorerie.TypeLigne type, string colonne) =>
            Convert.ToDecimal(t.Rows.Cast<System.Data.DataRow>().Single(r => (int)r["TYPE"] == (int)type)[colonne]);
        Assert.Equal(90m, Case(PlanTresorerie.TypeLigne.SoldePrecedent, "M1"));
        Assert.Equal(35m, Case(PlanTresorerie.TypeLigne.TotalDepenses, "M1"));
        Assert.Equal(35m, Case(PlanTresorerie.TypeLigne.TotalDepenses, "M13"));
        Assert.Equal(50m, Case(PlanTresorerie.TypeLigne.TotalRevenus, "M2"));
        // SoldeFin in M12 is 90 − (30 + 5) + 50 = 105.
        Assert.Equal(105m, Case(PlanTresorerie.TypeLigne.SoldeFin, "M12"));
    }

    [Fact]
    public void LImportDeLAncienneVersionLitLesCsvEtRefuseUneBaseAvecDesEcritures()
    {
        string csv = Path.Combine(_rep, "export");
        Directory.CreateDirectory(csv);
        // Every table ImportWinDev expects gets a CSV in code page 1252; all but COMPTE and
        // OPERATION hold only a header line.
        foreach (string table in ImportWinDev.TablesAImporter())
            File.WriteAllText(Path.Combine(csv, table + ".csv"), table switch
            {
                "COMPTE" => "IDCOMPTE;NOMCOMPTE;SOLDEINITIAL\r\n1;Compte courant;1234.56\r\n",
                "OPERATION" => "IDOPERATION;DATE;MONTANT;LIBELLE;DC;IDCOMPTE\r\n1;20240305;42,50;CB CARREFOUR;1;1\r\n",
                _ => "ID\r\n",
            }, System.Text.Encoding.GetEncoding(1252));

        // From the main window's ? menu, which then shows the imported account.
        var f = DepuisAide("Importer les données d'une ancienne version", import =>
        {
            // The import window receives the folder path, then its Importer button is pressed.
            Tous(import).OfType<ChampSaisie>().Single().Valeur = csv;
            Tous(import).OfType<Button>().Single(b => b.Text == "Importer").PerformClick();
        });
        // The CSV amount 42,50 uses a decimal comma and must arrive as 42.50.
        Assert.Equal(42.50m, Convert.ToDecimal(Bdd.Valeur("SELECT MONTANT FROM OPERATION WHERE IDCOMPTE = 1")));
        Assert.Equal(new[] { "Compte courant" }, Tous(f).OfType<OngletCompte>().Select(o => o.Text));

        // Importe called directly on the now filled base returns MessageBaseNonVide as Erreur and
        // adds nothing.
        var encore = ImportWinDev.Importe(Bdd.ChaineConnexion(), csv);
        Assert.Equal(ImportWinDev.MessageBaseNonVide, encore.Erreur);
        Assert.Equal(1, Nombre("OPERATION"));
    }
}
