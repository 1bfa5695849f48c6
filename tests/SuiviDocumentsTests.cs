using System.Data;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>
/// Les documents joints aux écritures : joints, ouverts, remplacés, supprimés depuis la fiche d'écriture, et purgés.
/// </summary>
public class SuiviDocumentsTests : DossierEssai
{
    private readonly string _fichiers = Path.Combine(Path.GetTempPath(), "zalritix-docs-" + Guid.NewGuid().ToString("N"));
    private readonly long _compte;
    private readonly Messages _reponses;
    private string _dossier, _noms = "";

    public SuiviDocumentsTests()
    {
        Globales.gnUtilisateur = Convert.ToInt64(Bdd.Valeur("SELECT PECLEUNIK FROM PERSONNE"));
        _compte = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Banque"), ("SOLDEINITIAL", 0m));
        Directory.CreateDirectory(_fichiers);
        foreach (string nom in new[] { "facture.pdf", "ticket.png", "outil.exe" })
            File.WriteAllText(Path.Combine(_fichiers, nom), "contenu de " + nom);
        _dossier = _fichiers;
        // Mono's file dialog takes several names only from its current folder, so it goes there first. It makes its
        // thumbnails on a thread that holds a lock while it waits for this one, and a folder change takes that lock:
        // their messages are let through before each click.
        _reponses = new Messages(f =>
        {
            var nom = Tous(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
            var ouvrir = Tous(f).OfType<Button>().First(b => b.Text == "Open");
            foreach (string texte in new[] { _dossier, _noms })
            {
                Attend(200);
                nom.Text = texte;
                ouvrir.PerformClick();
            }
        });
    }

    public override void Dispose()
    {
        _reponses.Dispose();
        base.Dispose();
        Directory.Delete(_fichiers, true);
    }

    private static void Clic(Control c, string texte) => Tous(c).OfType<BoutonCampinGest>().First(b => b.Text == texte).PerformClick();

    private static string Noms(long op) => string.Join(",", Bdd.Requete("SELECT NOMFICHIER FROM DOCUMENT WHERE IDOPERATION = @O ORDER BY IDDOCUMENT", ("@O", op)).Rows.Cast<DataRow>().Select(r => r[0]));

    private static void Choisit(ZoneDocuments zone, string nom)
    {
        var table = zone.Controls.OfType<Syncfusion.WinForms.DataGrid.SfDataGrid>().Single();
        table.SelectedItem = ((DataTable)table.DataSource).DefaultView.Cast<DataRowView>().Single(v => (string)v["NOMFICHIER"] == nom);
    }

    [Fact]
    public void DesDocumentsSontJointsOuvertsRemplacesPuisSupprimes()
    {
        // Created entry: the files wait in the form and are stored once it is saved; the program is refused.
        var creation = new Fiche_OPERATION("Création", 0, new Fiche_OPERATION.Nouvelle { IdCompte = _compte, Libelle = "Achat" });
        creation.Show();
        _noms = "\"facture.pdf\" \"ticket.png\" \"outil.exe\"";
        Clic(creation, "Joindre...");
        Assert.StartsWith("« outil.exe » n'est pas ajouté.", _reponses.Vus.Single());
        // Sorted from Z to A, the list shows ticket.png first; Supprimer still takes the file chosen.
        var attente = Tous(creation).OfType<ZoneDocuments>().Single();
        var grille = attente.Controls.OfType<Syncfusion.WinForms.DataGrid.SfDataGrid>().Single().TableControl;
        grille.Sort(grille.Columns[0], System.ComponentModel.ListSortDirection.Descending);
        Choisit(attente, "ticket.png");
        Clic(attente, "Supprimer");
        _noms = "ticket.png";
        Clic(attente, "Joindre...");
        Clic(creation, "OK");
        long op = creation.IdOperation;
        Assert.Equal("facture.pdf,ticket.png", Noms(op));

        var fiche = new Fiche_OPERATION("Modif", op);
        fiche.Show();
        var zone = Tous(fiche).OfType<ZoneDocuments>().Single();
        long id = Convert.ToInt64(Bdd.Valeur("SELECT IDDOCUMENT FROM DOCUMENT WHERE NOMFICHIER = 'facture.pdf'"));
        string copie = Path.Combine(DocumentsTresorerie.DossierTemporaire(id), "facture.pdf");
        if (Directory.Exists(Path.GetDirectoryName(copie))) Directory.Delete(Path.GetDirectoryName(copie), true);
        Choisit(zone, "facture.pdf");
        Clic(zone, "Ouvrir");
        Assert.Equal("contenu de facture.pdf", File.ReadAllText(copie));

        // The copy edited on this PC is kept on the next opening, then stored with Remplacer.
        File.AppendAllText(copie, " corrigé");
        Clic(zone, "Ouvrir");
        Assert.Contains(_reponses.Vus, m => m.StartsWith("Ce document a été modifié sur ce PC"));
        _dossier = Path.GetDirectoryName(copie);
        _noms = "facture.pdf";
        Clic(zone, "Remplacer...");
        Assert.Equal("contenu de facture.pdf corrigé", System.Text.Encoding.UTF8.GetString((byte[])Bdd.Valeur("SELECT CONTENU FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id))));
        Assert.Equal(Globales.gnUtilisateur, Convert.ToInt64(Bdd.Valeur("SELECT MODIFPAR FROM DOCUMENT WHERE IDDOCUMENT = @I", ("@I", id))));

        // A pointed entry keeps its documents.
        Bdd.Execute("UPDATE OPERATION SET POINTEE = 1 WHERE IDOPERATION = @O", ("@O", op));
        Choisit(zone, "ticket.png");
        Clic(zone, "Supprimer");
        Assert.StartsWith("Cette écriture est pointée", _reponses.Vus.Last());
        Bdd.Execute("UPDATE OPERATION SET POINTEE = 0 WHERE IDOPERATION = @O", ("@O", op));
        Clic(zone, "Supprimer");
        Assert.Equal("facture.pdf", Noms(op));
    }

    [Fact]
    public void LaPurgeExporteEtSupprimeLesDocumentsAnciens()
    {
        long op = Ajoute("OPERATION", "IDOPERATION", ("IDCOMPTE", _compte), ("DATE_", new DateTime(2020, 3, 1)), ("MONTANT", 10m), ("LIBELLE", "Achat"));
        byte[] vieux = { 1, 2, 3 };
        Ajoute("DOCUMENT", "IDDOCUMENT", ("IDOPERATION", op), ("NOMFICHIER", "vieux.pdf"), ("TAILLE", 3L), ("CONTENU", vieux), ("DATEAJOUT", new DateTime(2020, 3, 2)));
        Ajoute("DOCUMENT", "IDDOCUMENT", ("IDOPERATION", op), ("NOMFICHIER", "recent.pdf"), ("TAILLE", 1L), ("CONTENU", new byte[] { 9 }), ("DATEAJOUT", DateTime.Now));

        var purge = new Fen_PurgeDocuments();
        purge.Show();
        Tous(purge).OfType<ChampSaisie>().Single().Valeur = _fichiers;
        Clic(purge, "Purger");
        Assert.Equal("Recherchez d'abord les documents à purger.", _reponses.Vus.Single());
        Clic(purge, "Rechercher les documents");
        Clic(purge, "Purger");
        Assert.Equal(vieux, File.ReadAllBytes(Path.Combine(_fichiers, "Banque", "2020-03-01 vieux.pdf")));
        Assert.Equal("recent.pdf", Noms(op));
    }
}
