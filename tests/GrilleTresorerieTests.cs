using ZalriTix.Commun;

namespace ZalriTix.Tests;

/// <summary>La grille du mois sur une base Firebird embarquée neuve : report, totaux et soldes.</summary>
public class GrilleTresorerieTests : DossierEssai
{
    private static void Ecriture(long compte, DateTime date, decimal montant, int dc, int simulation = 0)
    {
        var r = new Dictionary<string, object> { ["IDCOMPTE"] = compte, ["MONTANT"] = montant, ["DC"] = dc, ["LIBELLE"] = "x", ["SIMULATION"] = simulation };
        Tresorerie.DateDans(r, date);
        Bdd.Ajoute("OPERATION", r);
    }

    [Fact]
    public void LeReportLesTotauxEtLesSoldesDuMoisSuiventLesEcritures()
    {
        long compte = Bdd.AjouteId("COMPTE", new Dictionary<string, object> { ["NOMCOMPTE"] = "Courant", ["SOLDEINITIAL"] = 1000m }, "IDCOMPTE");
        long autre = Bdd.AjouteId("COMPTE", new Dictionary<string, object> { ["NOMCOMPTE"] = "Livret" }, "IDCOMPTE");
        Ecriture(compte, new DateTime(2025, 2, 20), 200m, 1);
        Ecriture(compte, new DateTime(2025, 2, 28), 50m, 2);
        Ecriture(compte, new DateTime(2025, 3, 1), 650m, 1);
        Ecriture(compte, new DateTime(2025, 3, 1), 2450.50m, 2);
        Ecriture(compte, new DateTime(2025, 3, 3), 54.20m, 1);
        Ecriture(compte, new DateTime(2025, 3, 31), 99.99m, 2);
        // Not counted: a simulation (the filter shows real entries), another account, the next month.
        Ecriture(compte, new DateTime(2025, 3, 5), 300m, 1, simulation: 1);
        Ecriture(autre, new DateTime(2025, 3, 5), 80m, 1);
        Ecriture(compte, new DateTime(2025, 4, 1), 10m, 1);

        // As the main window loads a month.
        var filtre = new Tresorerie.Filtre();
        var (depenses, recettes) = Tresorerie.CumulsAvant(compte, new DateTime(2025, 3, 1), filtre);
        using var grille = new GrilleTresorerie { Size = new Size(900, 600) };
        grille.Affiche(2025, 3, Tresorerie.OperationsMois(compte, 2025, 3, filtre), Tresorerie.SoldeInitial(compte), depenses, recettes, false);

        // What the grid paints: the balance brought forward, the month's totals and each day's balance.
        var soldes = Champ<System.Collections.IList>(grille, "_jours").Cast<object>().Select(j => (decimal)j.GetType().GetField("Solde").GetValue(j)).ToList();
        Assert.Equal(850m, Champ<decimal>(grille, "_report"));
        Assert.Equal(704.20m, Champ<decimal>(grille, "_totalDebits"));
        Assert.Equal(2550.49m, Champ<decimal>(grille, "_totalCredits"));
        Assert.Equal(2650.50m, soldes[0]);
        Assert.Equal(2596.30m, soldes[2]);
        Assert.Equal(2596.30m, soldes[29]);
        Assert.Equal(2696.29m, soldes[30]);
    }
}
