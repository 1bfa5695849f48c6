/*
 * Tests the data layer against a real embedded Firebird base that DossierEssai makes new for each
 * test. It covers schema creation and upgrade, cascades and triggers, rights, visible accounts,
 * locks and INI files. Each test writes rows through Ajoute or Bdd, reads them back with SQL, and
 * switches Globales.gnUtilisateur to the person under test. The open folder is shared by the whole
 * process, so the assembly attribute keeps every test sequential.
 */
using System.Data;
using FirebirdSql.Data.FirebirdClient;
using ZalriTix.Commun;

// The open folder is process-wide (Globales, Bdd): tests that open one run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalriTix.Tests;

/// <summary>La couche de données sur une vraie base Firebird embarquée, neuve pour chaque test.</summary>
public class BaseTests : DossierEssai
{
    /// <summary>
    /// The table name is joined into the SQL text, not passed as a parameter, so only names written
    /// in code are used.
    /// </summary>
    private static int Nombre(string table) => Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM " + table));

    /// <summary>Tables, colonnes, clés, index et déclencheurs de la base.</summary>
    private static string Structure() => string.Join("\n", Bdd.Requete(
        "SELECT TRIM(R.RDB$RELATION_NAME) || '.' || TRIM(R.RDB$FIELD_NAME) || ' ' || F.RDB$FIELD_TYPE || ' ' || COALESCE(F.RDB$CHARACTER_LENGTH, 0)"
        + " FROM RDB$RELATION_FIELDS R JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME = R.RDB$FIELD_SOURCE WHERE COALESCE(R.RDB$SYSTEM_FLAG, 0) = 0"
        + " UNION ALL SELECT TRIM(RDB$INDEX_NAME) FROM RDB$INDICES UNION ALL SELECT TRIM(RDB$TRIGGER_NAME) FROM RDB$TRIGGERS"
        + " UNION ALL SELECT NOMPRENOM FROM PERSONNE ORDER BY 1").Rows.Cast<DataRow>().Select(r => r[0]));

    [Fact]
    public void UnDossierNeufAToutesLesTablesEtUnSuperviseur()
    {
        // User tables are those whose RDB$SYSTEM_FLAG is 0 or null; TRIM removes the padding
        // Firebird keeps in system names.
        var tables = Bdd.Requete("SELECT TRIM(RDB$RELATION_NAME) FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0")
            .Rows.Cast<DataRow>().Select(r => (string)r[0]).ToList();
        foreach (string t in new[] { "OPERATION", "COMPTE", "FAMILLE", "SOUSFAMILLE", "MODEPAIEMENT", "SIMULATION", "ABONNEMENT",
                     "NOMBUDGET", "BUDGET", "POSTE_ANALYSE", "POSTE_ANALYSE_OPERATION", "DOCUMENT", "LISTEIMPORT", "PERSONNE",
                     "GROUPWARE", "COMPTEVISIBLE", "POSTECONNECTE", "TELEPHONE", "VERROU", "PARAMDOSSIER" })
            Assert.Contains(t, tables);
        // A new folder holds a person named Superviseur with no groupware and an empty LOGIN, that
        // is, no password hash yet.
        DataRow sup = Bdd.LitRecherchePremier("PERSONNE", "NOMPRENOM", "Superviseur")!;
        Assert.True(sup["IDGROUPWARE"] is DBNull);
        Assert.Equal("", sup["LOGIN"]);
        // Text is cut to the column length: 60 characters come back as 50 for LIBELLE.
        Assert.Equal(50, Bdd.CoupePourColonne("OPERATION", "LIBELLE", new string('x', 60)).Length);
    }

    [Fact]
    public void MetAJourBaseUneSecondeFoisNeChangeRien()
    {
        // Structure snapshots, sorted, the user columns with their type and length, the index and
        // trigger names and the person names, so a second run that added any of these, or a second
        // supervisor, would change the text.
        string avant = Structure();
        // Running the upgrade and CreationBases again on an up-to-date base must change nothing
        // and leave IndexNonCrees empty.
        Bdd.MetAJourBase();
        Procedures.CreationBases();
        Assert.Equal(avant, Structure());
        Assert.Empty(Bdd.IndexNonCrees);
    }

    [Fact]
    public void UneColonneManquanteEstAjoutee()
    {
        // Drops a column the upgrade knows about, to check that the upgrade creates it again.
        Bdd.Execute("ALTER TABLE PERSONNE DROP COMPTESLIMITES");
        Bdd.MetAJourBase();
        // The re-created column holds 0 or null on existing rows, so the COALESCE of its sum is 0.
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COALESCE(SUM(COMPTESLIMITES), 0) FROM PERSONNE")));
    }

    [Fact]
    public void UneBaseDUneVersionPlusRecenteEstRefusee()
    {
        // A stored VERSION above the program's own makes the upgrade throw VersionPosteException.
        Bdd.Execute("UPDATE PARAMDOSSIER SET VALEUR = @V WHERE CLE = 'VERSION'", ("@V", "999.0.0.0"));
        Assert.Throws<VersionPosteException>(Bdd.MetAJourBase);
    }

    [Fact]
    public void SupprimerUnCompteSupprimeSesEcrituresEtLeursDocuments()
    {
        long compte = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Banque"));
        long autre = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Caisse"));
        long op = Ajoute("OPERATION", "IDOPERATION", ("IDCOMPTE", compte), ("MONTANT", 12.5m), ("DATE_", DateTime.Today));
        Ajoute("OPERATION", "IDOPERATION", ("IDCOMPTE", autre), ("MONTANT", 3m), ("DATE_", DateTime.Today));
        Ajoute("DOCUMENT", "IDDOCUMENT", ("IDOPERATION", op), ("NOMFICHIER", "facture.pdf"), ("CONTENU", new byte[] { 1, 2, 3 }));

        // A plain SQL delete, so the removal of the account's entries and their documents is done
        // by the base itself.
        Bdd.Execute("DELETE FROM COMPTE WHERE IDCOMPTE = @C", ("@C", compte));

        // Only the Caisse entry remains, and the document tied to the deleted entry went with it.
        Assert.Equal(1, Nombre("OPERATION"));
        Assert.Equal(0, Nombre("DOCUMENT"));
    }

    [Fact]
    public void DateModifChangeAChaqueModification()
    {
        // Inserted through Ajoute, the row has no DATEMODIF yet.
        long op = Ajoute("OPERATION", "IDOPERATION", ("MONTANT", 1m), ("POINTEE", 0));
        Assert.True(Bdd.LitRecherchePremier("OPERATION", "IDOPERATION", op)!["DATEMODIF"] is DBNull);

        // Pointe sets DATEMODIF; the 20 ms pause lets the next change record a later time.
        Tresorerie.Pointe(op, true);
        var premiere = (DateTime)Bdd.LitRecherchePremier("OPERATION", "IDOPERATION", op)!["DATEMODIF"];
        Thread.Sleep(20);
        // A generic Bdd.Modifie moves DATEMODIF too, so the stamp follows any update of the row,
        // whichever path makes it.
        Bdd.Modifie("OPERATION", new Dictionary<string, object> { ["LIBELLE"] = "Loyer" }, "IDOPERATION", op);
        Assert.True((DateTime)Bdd.LitRecherchePremier("OPERATION", "IDOPERATION", op)!["DATEMODIF"] > premiere);
    }

    [Fact]
    public void LesDroitsSuiventLeGroupware()
    {
        // A_OPERATION = 1 is granted, S_OPERATION = 0 is refused, and P_PERSONNE, never set, is
        // refused as well.
        long groupe = Ajoute("GROUPWARE", "IDGROUPWARE", ("NOMGROUPWARE", "Saisie"), ("A_OPERATION", 1), ("S_OPERATION", 0));
        Globales.gnUtilisateur = Ajoute("PERSONNE", "PECLEUNIK", ("NOMPRENOM", "Paul"), ("IDGROUPWARE", groupe));
        Assert.True(Droits.VerifGroupware("A_OPERATION"));
        Assert.False(Droits.VerifGroupware("S_OPERATION"));
        Assert.False(Droits.VerifGroupware("P_PERSONNE"));

        // Without a groupware every right is given, those of the supervisors only to one who sees every account.
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = NULL WHERE PECLEUNIK = @P", ("@P", Globales.gnUtilisateur));
        Assert.True(Droits.VerifGroupware("S_OPERATION"));
        Assert.True(Droits.Autorise("P_GROUPWARE"));
        // COMPTESLIMITES = 1 keeps ordinary rights but drops supervisor ones such as P_PASSWORD.
        Bdd.Execute("UPDATE PERSONNE SET COMPTESLIMITES = 1 WHERE PECLEUNIK = @P", ("@P", Globales.gnUtilisateur));
        Assert.True(Droits.VerifGroupware("S_OPERATION"));
        Assert.False(Droits.VerifGroupware("P_PASSWORD"));
    }

    [Fact]
    public void UnCollaborateurLimiteNeVoitQueSesComptes()
    {
        long banque = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Banque"));
        long frais = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Notes de frais"));
        Globales.gnUtilisateur = Ajoute("PERSONNE", "PECLEUNIK", ("NOMPRENOM", "Léa"), ("COMPTESLIMITES", 1));
        Bdd.Execute("INSERT INTO COMPTEVISIBLE (PECLEUNIK, IDCOMPTE) VALUES (@P, @C)", ("@P", Globales.gnUtilisateur), ("@C", frais));
        // Oublie drops what ComptesVisibles held for the previous user, so the new user's rows are
        // read.
        ComptesVisibles.Oublie();

        Assert.False(ComptesVisibles.Tous);
        // Sql("IDCOMPTE") yields a query listing the visible account keys; only frais appears in
        // COMPTEVISIBLE.
        Assert.Equal(new object[] { frais }, Bdd.Requete(ComptesVisibles.Sql("IDCOMPTE")).Rows.Cast<DataRow>().Select(r => r[0]));
        Assert.False(ComptesVisibles.Voit(banque));
    }

    [Fact]
    public void UnVerrouNeTientQueTantQueSonPosteEstConnecte()
    {
        // A free record is locked, and BloquePar gives "" for a lock held by this station.
        Assert.True(Verrous.Bloque("OPERATION", 7, out _));
        Assert.Equal("", Verrous.BloquePar("OPERATION", 7));

        // Another station: its own connection takes the lock, then goes away without releasing it.
        Verrous.Debloque("OPERATION", 7);
        using (var autre = new FbConnection(Bdd.ChaineConnexion()))
        {
            autre.Open();
            // The row stores CURRENT_CONNECTION, the other connection's id, which ties the lock to
            // a live connection.
            new FbCommand("INSERT INTO VERROU (NOMTABLE, IDENR, POSTE, CONNEXION) VALUES ('OPERATION', 7, 'PC-COMPTA', CURRENT_CONNECTION)", autre)
                .ExecuteNonQuery();
            // While that connection is open, the lock holds and the out value gives the station
            // name.
            Assert.False(Verrous.Bloque("OPERATION", 7, out string poste));
            Assert.Equal("PC-COMPTA", poste);
        }
        // Once the other connection is disposed, its row no longer counts and the lock is granted.
        Assert.True(Verrous.Bloque("OPERATION", 7, out _));
    }

    [Fact]
    public void UnIniEcritSeRelit()
    {
        string ini = Path.Combine(_rep, "ESSAI.INI");
        // IniEcrit returns true after each successful write.
        Assert.True(Outils.IniEcrit("LOGINAUTO", "TOAST", "1", ini));
        Assert.True(Outils.IniEcrit("SAUVEGARDE", "DATE", "20240131", ini));
        Assert.True(Outils.IniEcrit("LOGINAUTO", "TOAST", "0", ini));
        // Section names match regardless of case, so this key goes into the existing LOGINAUTO
        // section.
        Assert.True(Outils.IniEcrit("loginauto", "LOGINAUTO", "Paul", ini));

        Assert.Equal("0", Outils.IniLit("LOGINAUTO", "TOAST", "", ini));
        Assert.Equal("Paul", Outils.IniLit("LOGINAUTO", "LOGINAUTO", "", ini));
        Assert.Equal("20240131", Outils.IniLit("SAUVEGARDE", "DATE", "", ini));
        // A missing key returns the default passed in.
        Assert.Equal("7", Outils.IniLit("SAUVEGARDE", "JOURSAUVEGARDE", "7", ini));
        // Five lines: two section headers, TOAST rewritten in place, LOGINAUTO and DATE.
        Assert.Equal(5, File.ReadAllLines(ini).Length);
    }
}
