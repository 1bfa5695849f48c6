namespace ZalriTix.Commun;

/// <summary>
/// Au tout premier lancement (aucun dossier sur ce poste), le dossier « Exemple » est créé :
/// une base embarquée avec un compte, quelques familles et les écritures du mois, pour découvrir
/// le logiciel.
/// </summary>
public static class BaseExemple
{
    public const string Nom = "Exemple";

    /// <summary>Installe le dossier d'exemple si ce poste n'a encore aucun dossier.</summary>
    public static void InstalleSiPremierLancement()
    {
        if (Dossiers.Liste().Length > 0) return;
        try
        {
            Dossiers.Cree(Nom, "MN");
            Dossiers.Ouvre(Nom);
            Bdd.MetAJourBase();
            Procedures.CreationBases();
            Dossiers.EcritVersion();
            Remplit();
        }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Le dossier d'exemple n'a pas pu être installé"); }
    }

    private static long Ajoute(string table, string id, params (string, object)[] champs) =>
        Bdd.AjouteId(table, champs.ToDictionary(c => c.Item1, c => c.Item2), id);

    private static void Remplit()
    {
        long carte = Ajoute("MODEPAIEMENT", "IDMODEPAIEMENT", ("NOMMODEPAIEMENT", "Carte bancaire"));
        long virement = Ajoute("MODEPAIEMENT", "IDMODEPAIEMENT", ("NOMMODEPAIEMENT", "Virement"));
        long maison = Ajoute("FAMILLE", "IDFAMILLE", ("FAMILLE", "Maison"), ("DEPREVTRANS", 1));
        long revenus = Ajoute("FAMILLE", "IDFAMILLE", ("FAMILLE", "Revenus"), ("DEPREVTRANS", 2));
        long compte = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Compte courant"), ("SOLDEINITIAL", 1000m));
        DateTime mois = new(DateTime.Today.Year, DateTime.Today.Month, 1);
        foreach (var (sf, famille, mode, dc, jour, montant) in new[]
        {
            ("Salaire", revenus, virement, 2, 1, 2100m),
            ("Loyer", maison, virement, 1, 5, 720m),
            ("Courses", maison, carte, 1, 12, 86.40m),
        })
        {
            long idSf = Ajoute("SOUSFAMILLE", "IDSOUSFAMILLE", ("SOUSFAMILLE", sf), ("IDFAMILLE", famille), ("IDMODEPAIEMENT", mode));
            var v = new Dictionary<string, object>
            {
                ["IDCOMPTE"] = compte, ["IDSOUSFAMILLE"] = idSf, ["IDMODEPAIEMENT"] = mode, ["LIBELLE"] = sf, ["DC"] = dc, ["MONTANT"] = montant,
            };
            Tresorerie.DateDans(v, mois.AddDays(jour - 1));
            Bdd.Ajoute("OPERATION", v);
        }
    }
}
