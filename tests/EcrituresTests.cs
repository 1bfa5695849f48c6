/*
 * Exercises the main treasury window on an embedded base: the constructor makes the person already
 * in the base the current user and adds a "Courant" account with an opening balance of 1000. Each
 * test opens the window, pumps messages so it is laid out, then finds day cells by probing the
 * grid's private Case method. It then drops a sub-family or an entry by invoking OnDragDrop
 * directly, or sends shortcuts through ProcessCmdKey. Forms raised during an action are answered
 * by a Messages handler created before that action. Results are read back from OPERATION with SQL
 * and from the ids the grid shows.
 */
using System.Reflection;
using ZalriTix.Commun;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>
/// Les écritures et les comptes dans la fenêtre principale : une sous-famille déposée sur un jour, le miroir d'un
/// transfert, le déplacement, les raccourcis du clavier, les comptes et les simulations, à travers le code de la
/// fenêtre sur une vraie base embarquée.
/// </summary>
public class EcrituresTests : DossierEssai
{
    /// <summary>
    /// Reaches the protected and private members these tests call: OnDragDrop, ProcessCmdKey,
    /// OnDoubleClick, and the grid's XSolde and Case.
    /// </summary>
    private const BindingFlags Prive = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly long _compte;

    public EcrituresTests()
    {
        // Must run before any window opens, since the window reads the current user when it loads.
        Globales.gnUtilisateur = Convert.ToInt64(Bdd.Valeur("SELECT PECLEUNIK FROM PERSONNE"));
        // Every entry made by Ecriture, and every drop on the grid, lands on this account, which
        // the window opens on.
        _compte = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Courant"), ("SOLDEINITIAL", 1000m));
    }

    /// <summary>
    /// Takes the first button with exactly this text anywhere under f; First throws if there is
    /// none, so a renamed button fails the test here.
    /// </summary>
    private static void Clic(Control f, string texte) => Tous(f).OfType<Button>().First(b => b.Text == texte).PerformClick();

    private static void Attend(Func<bool> condition)
    {
        // Gives up silently after three seconds; a test that needs the condition checks it again
        // with an assertion.
        var fin = DateTime.Now.AddSeconds(3);
        while (!condition() && DateTime.Now < fin) { Application.DoEvents(); Thread.Sleep(20); }
    }

    private static Fen_Demarrage Ouvre()
    {
        var f = new Fen_Demarrage();
        f.Show();
        // A condition that never holds makes this pump the full three seconds, so load-time timers
        // have run before the test touches the grid.
        Attend(() => false);
        return f;
    }

    private static GrilleTresorerie Grille(Fen_Demarrage f) => Champ<GrilleTresorerie>(f, "_grille");

    private static long[] Affichees(Fen_Demarrage f) => Grille(f).Operations.Select(o => o.Id).ToArray();

    /// <summary>
    /// Creates a family and a sub-family of the same name under it, with COULTYPE 255, and returns
    /// the sub-family id. depRevTrans is stored as the family's DEPREVTRANS.
    /// </summary>
    private long SousFamille(string nom, int depRevTrans)
    {
        long famille = Ajoute("FAMILLE", "IDFAMILLE", ("FAMILLE", nom), ("DEPREVTRANS", depRevTrans));
        return Ajoute("SOUSFAMILLE", "IDSOUSFAMILLE", ("SOUSFAMILLE", nom), ("IDFAMILLE", famille), ("COULTYPE", 255));
    }

    /// <summary>Le point de l'écran sur le rang-ième jour visible de la grille, dans la colonne dc, et ce jour.</summary>
    private static (Point, DateTime) Case(GrilleTresorerie g, int rang, int dc)
    {
        // Column 1 is probed at a fixed x of 115; any other column is probed 5 pixels left of the
        // grid's private XSolde.
        int x = dc == 1 ? 115 : (int)g.GetType().GetProperty("XSolde", Prive)!.GetValue(g) - 5;
        // Probes every 4 pixels down the grid and keeps the points where private Case returns a
        // day. It keeps days hit more than three times and takes the third hit of each, so the
        // point sits inside the row rather than on its edge. For example, a row spanning y 40 to
        // 58 is hit at 40, 44, 48, 52 and 56, and 48 is kept.
        var cases = Enumerable.Range(0, g.Height / 4).Select(i => new Point(x, i * 4))
            .Select(p => (p, c: ((DateTime, int)?)g.GetType().GetMethod("Case", Prive)!.Invoke(g, new object[] { p })))
            .Where(t => t.c != null).GroupBy(t => t.c!.Value.Item1).Where(j => j.Count() > 3).Select(j => j.ElementAt(2)).ToList();
        // Drag arguments and Cursor.Position both take screen coordinates. A rang beyond the
        // visible days throws ArgumentOutOfRangeException.
        return (g.PointToScreen(cases[rang].p), cases[rang].c!.Value.Item1);
    }

    /// <summary>Ce que le glisser-déposer remet à la grille quand on lâche la souris sur ce point.</summary>
    private static void Depose(GrilleTresorerie g, string format, long id, Point ecran)
    {
        var donnees = new DataObject();
        donnees.SetData(format, id);
        // Calls the handler directly, so no real drag loop runs: the grid gets the id under the
        // format name at the screen point, with no key state.
        typeof(Control).GetMethod("OnDragDrop", Prive)!.Invoke(g, new object[] { new DragEventArgs(donnees, 0, ecran.X, ecran.Y, DragDropEffects.All, DragDropEffects.Copy) });
    }

    private static void Touche(Fen_Demarrage f, Keys touche) =>
        typeof(Fen_Demarrage).GetMethod("ProcessCmdKey", Prive)!.Invoke(f, new object[] { new Message(), touche });

    private static void Montant(Fiche_OPERATION o, string montant)
    {
        // The amount is typed the French way, with a decimal comma.
        Champ<ChampSaisie>(o, "Sai_Montant").Valeur = montant;
        Clic(o, "OK");
    }

    private long Ecriture(decimal montant)
    {
        var r = new Dictionary<string, object> { ["IDCOMPTE"] = _compte, ["MONTANT"] = montant, ["DC"] = 1, ["LIBELLE"] = "Courses" };
        // The entry is dated today, so it falls inside the month the window opens on.
        Tresorerie.DateDans(r, DateTime.Today);
        return Bdd.AjouteId("OPERATION", r, "IDOPERATION");
    }

    private static object Lit(string sql, long id) => Bdd.Valeur(sql, ("@I", id));

    [Fact]
    public void UnTransfertDeposeSurUnJourCreeSonMiroirPuisSeDeplace()
    {
        long livret = Ajoute("COMPTE", "IDCOMPTE", ("NOMCOMPTE", "Livret"), ("SOLDEINITIAL", 0m));
        long sf = SousFamille("Virement livret", 3);
        var f = Ouvre();
        var (debit, jour) = Case(Grille(f), 0, 1);
        // The handler branches on the form's type. The account popup is answered with the Livret
        // account, then the operation form with 150,00.
        using (new Messages(fiche =>
        {
            if (fiche is Popup_Compte p) { Champ<ChampCombo>(p, "Combo_IDCompteTransfert").Valeur = livret; Clic(p, "OK"); }
            else if (fiche is Fiche_OPERATION o) Montant(o, "150,00");
        }))
            Depose(Grille(f), "SelviViaTresorerie.SousFamille", sf, debit);

        // Ordering by id puts the dropped entry first and its mirror second.
        var ops = Bdd.Requete("SELECT IDOPERATION, IDCOMPTE, DC, MONTANT, DATE_, IDCOMPTETRANSFERT, IDOPORIGINETRASNFERT FROM OPERATION ORDER BY IDOPERATION").Rows;
        Assert.Equal(2, ops.Count);
        long id = Convert.ToInt64(ops[0]["IDOPERATION"]);
        // The original is a debit (DC 1) on Courant, and IDCOMPTETRANSFERT names Livret.
        Assert.Equal((_compte, 1, 150m, jour, livret), (Convert.ToInt64(ops[0]["IDCOMPTE"]), Convert.ToInt32(ops[0]["DC"]), Convert.ToDecimal(ops[0]["MONTANT"]), Convert.ToDateTime(ops[0]["DATE_"]), Convert.ToInt64(ops[0]["IDCOMPTETRANSFERT"])));
        // The mirror is a credit (DC 2) on Livret for the same day and amount, and
        // IDOPORIGINETRASNFERT points back to the original.
        Assert.Equal((livret, 2, 150m, jour, id), (Convert.ToInt64(ops[1]["IDCOMPTE"]), Convert.ToInt32(ops[1]["DC"]), Convert.ToDecimal(ops[1]["MONTANT"]), Convert.ToDateTime(ops[1]["DATE_"]), Convert.ToInt64(ops[1]["IDOPORIGINETRASNFERT"])));
        // Only the original shows, because the grid lists the open account and the mirror belongs
        // to Livret.
        Assert.Equal(new[] { id }, Affichees(f));

        // Rang 1 is the second visible day, and column 2 is the credit side.
        var (credit, autreJour) = Case(Grille(f), 1, 2);
        Depose(Grille(f), "SelviViaTresorerie.Operation", id, credit);
        // Dropping an existing entry on the other column and day turns it into a credit and moves
        // its date, keeping the same id.
        Assert.Equal(2, Convert.ToInt32(Lit("SELECT DC FROM OPERATION WHERE IDOPERATION = @I", id)));
        Assert.Equal(autreJour, Convert.ToDateTime(Lit("SELECT DATE_ FROM OPERATION WHERE IDOPERATION = @I", id)));
    }

    [Fact]
    public void UneEcritureSePointeSeCopieSeCoupeEtSeSupprimeAuClavier()
    {
        long id = Ecriture(80m);
        var f = Ouvre();
        var g = Grille(f);
        // With no handler, Messages only collects the texts shown. Vus.Last() is the message
        // raised by the latest shortcut.
        using var reponses = new Messages();
        // Shortcuts act on the grid's selection, so the entry is selected first.
        g.Selectionne(id);
        Touche(f, Keys.Control | Keys.B);
        Assert.Equal(1, Convert.ToInt32(Lit("SELECT POINTEE FROM OPERATION WHERE IDOPERATION = @I", id)));
        Touche(f, Keys.Delete);
        // A ticked entry refuses deletion and stays in the base.
        Assert.Equal("Vous ne pouvez pas supprimer une opération pointée.", reponses.Vus.Last());
        Touche(f, Keys.Control | Keys.D);
        Assert.Equal(0, Convert.ToInt32(Lit("SELECT POINTEE FROM OPERATION WHERE IDOPERATION = @I", id)));
        // Another station has it open: this connection is not the one that holds this station's locks.
        Bdd.Execute("INSERT INTO VERROU (NOMTABLE, IDENR, POSTE, CONNEXION) VALUES ('OPERATION', @I, 'PC-COMPTA', CURRENT_CONNECTION)", ("@I", id));
        // The lock row names another station, so ticking is refused with a message naming that
        // station and POINTEE stays 0.
        Touche(f, Keys.Control | Keys.B);
        Assert.Contains("sur le poste : PC-COMPTA", reponses.Vus.Last());
        Assert.Equal(0, Convert.ToInt32(Lit("SELECT POINTEE FROM OPERATION WHERE IDOPERATION = @I", id)));
        // Clears the lock so the copy and cut shortcuts below are not refused.
        Bdd.Execute("DELETE FROM VERROU");

        Touche(f, Keys.Control | Keys.C);
        var (credit, jour) = Case(g, 2, 2);
        // Paste drops at the mouse, so the cursor is moved onto the third visible day's credit
        // cell.
        Cursor.Position = credit;
        Touche(f, Keys.Control | Keys.V);
        // The copy is the only row other than the original.
        long copie = Convert.ToInt64(Lit("SELECT IDOPERATION FROM OPERATION WHERE IDOPERATION <> @I", id));
        // The copy takes the side and day of the cell it was pasted on, and keeps the amount of
        // 80.
        Assert.Equal((2, jour, 80m), (Convert.ToInt32(Lit("SELECT DC FROM OPERATION WHERE IDOPERATION = @I", copie)),
            Convert.ToDateTime(Lit("SELECT DATE_ FROM OPERATION WHERE IDOPERATION = @I", copie)), Convert.ToDecimal(Lit("SELECT MONTANT FROM OPERATION WHERE IDOPERATION = @I", copie))));

        g.Selectionne(id);
        Touche(f, Keys.Control | Keys.X);
        var (debit, autreJour) = Case(g, 0, 1);
        Cursor.Position = debit;
        Touche(f, Keys.Control | Keys.V);
        // Cut followed by paste removes the original and writes a new row on the first day's debit
        // cell.
        Assert.Null(Tresorerie.Lit(id));
        // Only the copy and the pasted row remain, so excluding the copy finds the pasted one.
        long collee = Convert.ToInt64(Lit("SELECT IDOPERATION FROM OPERATION WHERE IDOPERATION <> @I", copie));
        Assert.Equal(autreJour, Convert.ToDateTime(Lit("SELECT DATE_ FROM OPERATION WHERE IDOPERATION = @I", collee)));

        g.Selectionne(collee);
        Touche(f, Keys.Delete);
        // After deleting the pasted row, only the copy is left on screen.
        Assert.Equal(new[] { copie }, Affichees(f));
    }

    [Fact]
    public void UnCompteSeCreeSeRenommeEtSeSupprimeDepuisSonOngletDansLaLimiteDemo()
    {
        var f = Ouvre();
        string nom = "Livret";
        // The lambda reads nom when the account form opens, so changing nom below changes what the
        // rename answers.
        using var reponses = new Messages(fiche =>
        {
            if (fiche is not Fiche_COMPTE c) return;
            Champ<ChampSaisie>(c, "SAI_NOMCOMPTE").Valeur = nom;
            Clic(c, "OK");
        });
        IEnumerable<OngletCompte> Onglets() => Tous(f).OfType<OngletCompte>();
        Clic(f, "+ Compte");
        long livret = Convert.ToInt64(Bdd.Valeur("SELECT IDCOMPTE FROM COMPTE WHERE NOMCOMPTE = 'Livret'"));
        // The new account becomes the window's current account and gets a tab after Courant.
        Assert.Equal(livret, Champ<long>(f, "_idCompte"));
        Assert.Equal(new[] { "Courant", "Livret" }, Onglets().Select(o => o.Text));

        Clic(f, "+ Compte");
        // Single also proves that the first creation raised no message. The base holds two
        // accounts, and the second click is refused.
        Assert.Equal("Vous ne pouvez plus enregistrer dans cette version DEMO.", reponses.Vus.Single());
        Assert.Equal(2, Tresorerie.NbComptes());

        nom = "Livret A";
        // Double-clicking a tab reopens the account form, which the handler now answers with
        // "Livret A".
        typeof(Control).GetMethod("OnDoubleClick", Prive)!.Invoke(Onglets().Last(), new object[] { EventArgs.Empty });
        Assert.Equal(new[] { "Courant", "Livret A" }, Onglets().Select(o => o.Text));

        // The second item of the tab's context menu removes the account. The window then falls
        // back to Courant.
        Onglets().Last().ContextMenuStrip.Items[1].PerformClick();
        Assert.Equal(new[] { "Courant" }, Onglets().Select(o => o.Text));
        Assert.Equal(_compte, Champ<long>(f, "_idCompte"));
    }

    [Fact]
    public void UneEcritureDeSimulationNeSeVoitQuAvecSaSimulationCochee()
    {
        long reelle = Ecriture(40m);
        long sf = SousFamille("Travaux", 1);
        var f = Ouvre();
        using var reponses = new Messages(fiche =>
        {
            if (fiche is Fiche_SIMULATION s) { Tous(s).OfType<ChampSaisie>().First().Valeur = "Cuisine"; Clic(s, "OK"); }
            else if (fiche is Fiche_OPERATION o) Montant(o, "900,00");
        });
        // The "+" that creates a simulation is searched for under the "Écritures affichées" label,
        // not across the whole window.
        Clic(Tous(f).OfType<Label>().Single(l => l.Text == "Écritures affichées"), "+");
        long sim = Convert.ToInt64(Bdd.Valeur("SELECT IDSIMULATION FROM SIMULATION WHERE NOMSIMULATION = 'Cuisine'"));
        var liste = Champ<CheckedListBox>(f, "TABLE_SIMULATION");
        // The list always starts with the real entries, followed by one line for each simulation.
        Assert.Equal(new[] { "Écritures réelles", "Cuisine" }, liste.Items.Cast<object>().Select(o => o.ToString()));

        // In simulation mode, a drop with no simulation chosen is refused with a message, and
        // nothing is written.
        Clic(f, "Simulation");
        var (debit, _) = Case(Grille(f), 0, 1);
        Depose(Grille(f), "SelviViaTresorerie.SousFamille", sf, debit);
        Assert.StartsWith("Vous avez sélectionné le mode <Simulation>", reponses.Vus.Single());
        Champ<ChampCombo>(f, "Combo_SIMULATION").Valeur = sim;
        // In the combo the arrows choose a line: they don't turn the month.
        f.ActiveControl = Champ<ChampCombo>(f, "Combo_SIMULATION");
        Touche(f, Keys.Right);
        Assert.Equal(DateTime.Today.Month, Champ<int>(f, "_mois"));
        // With a simulation chosen, the same drop writes an entry with SIMULATION set to 1 and
        // that simulation's id, for 900.
        Depose(Grille(f), "SelviViaTresorerie.SousFamille", sf, debit);
        long simulee = Convert.ToInt64(Bdd.Valeur("SELECT IDOPERATION FROM OPERATION WHERE SIMULATION = 1 AND IDSIMULATION = @S", ("@S", sim)));
        // Only "Écritures réelles" is ticked, so the simulated entry stays hidden.
        Assert.Equal(new[] { reelle }, Affichees(f));

        liste.SetItemChecked(1, true);
        // The grid refreshes through the message loop after a tick changes, hence the wait. The
        // order is not asserted, so the ids are sorted.
        Attend(() => Affichees(f).Length == 2);
        Assert.Equal(new[] { reelle, simulee }, Affichees(f).OrderBy(i => i));
        // With only the simulation ticked, the real entry disappears and the simulated one
        // remains.
        liste.SetItemChecked(0, false);
        Attend(() => Affichees(f).Length == 1);
        Assert.Equal(new[] { simulee }, Affichees(f));
    }
}
