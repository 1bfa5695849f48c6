/*
 * Drives the operation-import window and the EasySolde migration window from start to finish on a
 * fresh embedded base, feeding them spreadsheets and an OFX statement written on the spot. The
 * constructor seeds two payment modes, two families, one account and two sub-families, each tied
 * to one mode, so imported debits and credits resolve to Carte and Virement. Helpers click buttons
 * by caption, find combos by label and read single values through SQL. Prompts are answered
 * through Messages, whose Vus list the assertions compare with the expected texts. Each test fills
 * the window's fields, then clicks in order, with the import button last.
 */
using System.Reflection;
using ClosedXML.Excel;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>
/// L'import d'écritures (classeur, relevé OFX rapproché) et la reprise d'EasySolde, menés par leurs fenêtres sur une
/// base embarquée neuve, avec des fichiers faits pour eux.
/// </summary>
public class SuiviImportsTests : DossierEssai
{
    private readonly long _compte, _courses, _salaire;

    public SuiviImportsTests()
    {
        // Makes the fresh base's PERSONNE row the current user before anything is inserted.
        Globales.gnUtilisateur = Convert.ToInt64(Bdd.Valeur("SELECT PECLEUNIK FROM PERSONNE"));
        long carte = Ajoute("MODEPAIEMENT", "IDMODEPAIEMENT", ("NOMMODEPAIEMENT", "Carte"));
        long virement = Ajoute("MODEPAIEMENT", "IDMODEPAIEMENT", ("NOMMODEPAIEMENT", "Virement"));
        // Maison and Revenus differ only by DEPREVTRANS, 1 against 2.
        long maison = Ajoute("FAMILLE", "IDFAMILLE", ("FAMILLE", "Maison"), ("DEPREVTRANS", 1));
        long revenus = Ajoute("FAMILLE", "IDFAMILLE", ("FAMILLE", "Revenus"), ("DEPREVTRANS", 2));
        _compte = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Banque"));
        // Courses is bound to Carte and Salaire to Virement, and the first test expects imported
        // rows to carry exactly these mode names.
        _courses = Ajoute("SOUSFAMILLE", "IDSOUSFAMILLE", ("SOUSFAMILLE", "Courses"), ("IDFAMILLE", maison), ("IDMODEPAIEMENT", carte));
        _salaire = Ajoute("SOUSFAMILLE", "IDSOUSFAMILLE", ("SOUSFAMILLE", "Salaire"), ("IDFAMILLE", revenus), ("IDMODEPAIEMENT", virement));
    }

    /// <summary>
    /// Single throws if no button or several buttons bear the caption, so a renamed or duplicated
    /// button fails the test at once.
    /// </summary>
    private static void Clique(Control f, string texte) => Tous(f).OfType<Button>().Single(b => b.Text == texte).PerformClick();

    private static ChampCombo Combo(Control f, string libelle) => Tous(f).OfType<ChampCombo>().Single(c => c.Libelle == libelle);

    private static object Lit(string sql, params (string, object)[] p) => Bdd.Valeur(sql, p);

    /// <summary>
    /// Writes row l, value c into cell (l + 1, c + 1) because ClosedXML counts from 1. Rows may
    /// differ in length, and a null value leaves its cell blank.
    /// </summary>
    private static void Classeur(string chemin, params object?[][] lignes)
    {
        using var classeur = new XLWorkbook();
        var feuille = classeur.Worksheets.Add("Feuille1");
        for (int l = 0; l < lignes.Length; l++)
            for (int c = 0; c < lignes[l].Length; c++)
                feuille.Cell(l + 1, c + 1).Value = XLCellValue.FromObject(lignes[l][c]);
        classeur.SaveAs(chemin);
    }

    /// <summary>
    /// Inserts an unreconciled entry on the test account, taking its payment mode from
    /// ImportExcel.ModesPaiement for the sub-family, so it carries the same mode an import would
    /// give.
    /// </summary>
    private long Ecriture(DateTime date, int dc, decimal montant, long sf, string libelle)
    {
        var champs = new Dictionary<string, object> { ["IDCOMPTE"] = _compte, ["DC"] = dc, ["MONTANT"] = montant, ["IDSOUSFAMILLE"] = sf,
            ["IDMODEPAIEMENT"] = ImportExcel.ModesPaiement()[sf], ["LIBELLE"] = libelle, ["POINTEE"] = 0 };
        // Tresorerie.DateDans sets the date columns in champs before the insert.
        Tresorerie.DateDans(champs, date);
        return Bdd.AjouteId("OPERATION", champs, "IDOPERATION");
    }

    [Fact]
    public void UnClasseurEstImporteEtSesColonnesGardeesDansUnModele()
    {
        string fichier = Path.Combine(_rep, "releve.xlsx");
        // A header row, a debit with a real date and a double, a credit with a text date and a
        // French-formatted amount, then a total row with no date. 33.6 should come out as 33.60
        // and "1 250,00" as 1250.00.
        Classeur(fichier, ["Date", "Libellé", "Débit", "Crédit", "Note"],
            [new DateTime(2026, 3, 3), "CB PHARMACIE", 33.6, null, "ordonnance"],
            ["10/03/2026", "VIREMENT RECU", null, "1 250,00", null],
            [null, "Total", 33.6, 1250]);
        // Every prompt gets "Banque XL" and OK; that name is the one later looked up in
        // LISTEIMPORT.
        using var reponses = new Messages(f => { Tous(f).OfType<ChampSaisie>().Single().Valeur = "Banque XL"; Clique(f, "OK"); });
        var import = new FEN_ImportOperation(_compte);
        import.Show();
        Tous(import).OfType<ChampSaisie>().Single().Valeur = fichier;
        Clique(import, "Charger");
        Combo(import, "Sous-famille débit").Valeur = _courses;
        Combo(import, "Sous-famille crédit").Valeur = _salaire;
        Tous(import).OfType<RadioButton>().Single(r => r.Text == "Débit et crédit sur deux colonnes").Checked = true;
        // Column numbers are the 1-based positions of the header written above: Date 1, Libellé 2,
        // Débit 3, Crédit 4, Note 5.
        foreach (var (libelle, colonne) in new[] { ("Date", 1L), ("Libellé", 2L), ("Montant débit", 3L), ("Montant crédit", 4L), ("Note", 5L) })
            Combo(import, libelle).Valeur = colonne;
        // The mapping is saved as a model, which triggers the name prompt, before the import runs.
        Clique(import, "Enregistrer");
        // With reconciliation unticked, rows are created instead of matched, hence POINTEE 0 in
        // the expected result.
        Tous(import).OfType<CheckBox>().Single(c => c.Text.StartsWith("Rapprocher")).Checked = false;
        Clique(import, "IMPORTER");

        // Of the three data rows, the total row has a null date and is the one reported as
        // ignored.
        Assert.Equal("2 écriture(s) importée(s)." + Environment.NewLine + "1 ligne(s) ignorée(s) : date absente ou illisible.", reponses.Vus.Last());
        Assert.True(import.Importe);
        // Each entry reads date, DC (1 for the debit, 2 for the credit), amount, label, note,
        // POINTEE, OPIMPORT and mode name. The credit has no note, hence the double space, and the
        // subquery orders by date.
        Assert.Equal("2026-03-03 1 33.60 CB PHARMACIE ordonnance 0 1 Carte|2026-03-10 2 1250.00 VIREMENT RECU  0 1 Virement",
            Lit("SELECT LIST(CAST(O.DATE_ AS VARCHAR(10)) || ' ' || O.DC || ' ' || O.MONTANT || ' ' || O.LIBELLE || ' ' || COALESCE(O.NOTE, '') || ' ' "
                + "|| O.POINTEE || ' ' || O.OPIMPORT || ' ' || M.NOMMODEPAIEMENT, '|') FROM (SELECT * FROM OPERATION ORDER BY DATE_) O "
                + "JOIN MODEPAIEMENT M ON M.IDMODEPAIEMENT = O.IDMODEPAIEMENT"));
        // Expected order: INTDEBCRED, then the date, debit, credit, label and note columns chosen
        // above (1, 3, 4, 2, 5). The row is found by model name and file path.
        Assert.Equal("2 1 3 4 2 5", Lit("SELECT INTDEBCRED || ' ' || LISTEDATE || ' ' || LISTEDEBIT || ' ' || LISTECREDIT || ' ' || LISTELIBELLE || ' ' || LISTENOTE "
            + "FROM LISTEIMPORT WHERE NOMLISTE = 'Banque XL' AND CHEMIN = @C", ("@C", fichier)));

        // The model, picked in a new window, brings its columns back.
        var reprise = new FEN_ImportOperation(_compte);
        reprise.Show();
        // The first combo of the window is the model list, and index 1 is taken as the saved
        // model.
        var modele = Tous(reprise).OfType<ChampCombo>().First();
        modele.Combo.SelectedIndex = 1;
        // Setting SelectedIndex from code does not raise SelectionChangeCommitted, so the
        // protected raiser is invoked by reflection to act as a user choice.
        typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(modele.Combo, [EventArgs.Empty]);
        Assert.Equal(4L, Combo(reprise, "Montant crédit").ValeurId);
        Assert.Equal(_salaire, Combo(reprise, "Sous-famille crédit").ValeurId);
    }

    [Fact]
    public void UnReleveOfxRapprochePointeLesEcrituresEtCreeLesAutres()
    {
        // Three entries already in the book: a 2100 credit on 1 March and debits of 30 and 20.
        long paie = Ecriture(new DateTime(2026, 3, 1), 2, 2100m, _salaire, "Salaire");
        long cb1 = Ecriture(new DateTime(2026, 3, 2), 1, 30m, _courses, "Boulangerie");
        long cb2 = Ecriture(new DateTime(2026, 3, 5), 1, 20m, _courses, "Pharmacie");
        string fichier = Path.Combine(_rep, "releve.ofx");
        // The statement holds the 2100 salary dated 3 March, a 50 deferred card debit and 4.50 of
        // fees. The test expects the salary and both card entries (30 + 20 = 50) pointed, and only
        // the fees created.
        File.WriteAllText(fichier, "OFXHEADER:100\nDATA:OFXSGML\nENCODING:USASCII\n\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><BANKTRANLIST>\n"
            + "<STMTTRN><TRNTYPE>CREDIT<DTPOSTED>20260303<TRNAMT>2100.00<NAME>VIR SALAIRE\n"
            + "<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20260310<TRNAMT>-50.00<NAME>FACTURE CARTE<MEMO>DEBIT DIFFERE\n"
            + "<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20260310<TRNAMT>-4.50<MEMO>FRAIS TENUE DE COMPTE\n"
            + "</BANKTRANLIST></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>\n");
        // Every window handed to the handler gets "Tout cocher", then "Valider".
        using var reponses = new Messages(f => { Clique(f, "Tout cocher"); Clique(f, "Valider"); });
        var import = new FEN_ImportOperation(_compte);
        import.Show();
        Tous(import).OfType<ChampSaisie>().Single().Valeur = fichier;
        Clique(import, "Charger");
        Combo(import, "Sous-famille débit").Valeur = _courses;
        Clique(import, "IMPORTER");

        Assert.Equal(["3 écriture(s) existante(s) vont être pointées et 1 écriture(s) créées (pointées)." + Environment.NewLine + Environment.NewLine
            + "Voulez-vous continuer ?", "3 écriture(s) pointée(s), 1 écriture(s) créée(s)."], reponses.Vus);
        Assert.True(import.Importe);
        Assert.Equal(3, Convert.ToInt32(Lit("SELECT COUNT(*) FROM OPERATION WHERE POINTEE = 1 AND IDOPERATION IN (@A, @B, @C)", ("@A", paie), ("@B", cb1), ("@C", cb2))));
        // The created fee takes the statement date and a positive 4.50, and is both pointed and
        // flagged as imported.
        Assert.Equal("2026-03-10 4.50 1 1", Lit("SELECT CAST(DATE_ AS VARCHAR(10)) || ' ' || MONTANT || ' ' || POINTEE || ' ' || OPIMPORT FROM OPERATION "
            + "WHERE LIBELLE = 'FRAIS TENUE DE COMPTE' AND IDSOUSFAMILLE = @S", ("@S", _courses)));
    }

    [Fact]
    public void LesClasseursEasySoldeRemplacentLesDonneesApresUneSauvegarde()
    {
        // This entry exists before the migration. Afterwards, only the EasySolde entries 1 and 2
        // remain.
        Ecriture(new DateTime(2026, 3, 1), 2, 2100m, _salaire, "Avant la reprise");
        string rep = Path.Combine(_rep, "EasySolde"), sauvegardes = Path.Combine(_rep, "Sauvegardes");
        Directory.CreateDirectory(rep);
        // SAUVEGARDE.INI sends backups to the sauvegardes folder, where one "Avant EasySolde" zip
        // is expected afterwards.
        File.WriteAllText(Path.Combine(_rep, "SAUVEGARDE.INI"), "[SAUVEGARDE]\r\nREPERTOIRE=" + sauvegardes + "\r\n");
        // FichierEasySolde gives the path the migration reads for each table, so the workbooks are
        // written exactly there.
        string Table(string t) => ImportWinDev.FichierEasySolde(rep, t);
        Classeur(Table("COMPTE"), ["Id", "Nom", "Type", "Note", "Numéro", "Solde"], [1, "Courant", "CC", null, "FR76 1", 1500.5], [2, "Livret", "LIV", null, null, 300]);
        Classeur(Table("FAMILLE"), ["Id", "Famille", "Type"], [1, "Logement", 1]);
        Classeur(Table("SOUSFAMILLE"), ["Id", "Sous-famille", "C1", "C2", "Famille", "Mode"], [1, "Loyer", 0, 0, 1, 0]);
        // Operation 2 points at sub-family 99, which is not in the SOUSFAMILLE sheet, and both
        // operations leave Mois and Année empty.
        Classeur(Table("OPERATION"), ["Id", "Date", "Montant", "Libellé", "DC", "Note", "SF", "Mois", "Année", "Compte"],
            [1, new DateTime(2026, 11, 5), 650, "Loyer novembre", 1, null, 1, null, null, 1],
            [2, new DateTime(2026, 11, 30), 58.4, "EDF", 1, null, 99, null, null, 2]);
        using var reponses = new Messages();
        var fen = new Fen_MigrationEasySolde();
        fen.Show();
        Tous(fen).OfType<ChampSaisie>().Single().Valeur = rep;
        Clique(fen, "Importer");

        Assert.True(fen.Importe);
        // Six lines: two accounts, one family, one sub-family and two operations, none refused
        // despite the broken link.
        Assert.StartsWith("Vos données ont bien été importées dans SoftyGest Trésorerie® : 6 lignes importées, 0 refusées.", reponses.Vus[1]);
        // 1500.5 and 300 come back as SOLDEINITIAL values with two decimals.
        Assert.Equal("Courant 1500.50,Livret 300.00", Lit("SELECT LIST(NOMCOMPTE || ' ' || SOLDEINITIAL) FROM (SELECT * FROM COMPTE ORDER BY IDCOMPTE)"));
        // MOIS and ANNEE are derived from the dates (11 and 2026). The link to 99 is emptied, so
        // the second row ends on an empty COALESCE.
        Assert.Equal("1 11 2026 1|2 11 2026 ", Lit("SELECT LIST(IDOPERATION || ' ' || MOIS || ' ' || ANNEE || ' ' || COALESCE(IDSOUSFAMILLE, ''), '|') "
            + "FROM (SELECT * FROM OPERATION ORDER BY IDOPERATION)"));
        Assert.Single(Directory.GetFiles(sauvegardes, "Avant EasySolde - *.zip"));
        // The log in the EasySolde folder records the emptied link.
        Assert.Contains("IDSOUSFAMILLE = « 99 » absent de SOUSFAMILLE, lien vidé", File.ReadAllText(Path.Combine(rep, "Import_donnees_EasySolde.txt")));
    }
}
