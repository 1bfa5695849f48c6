using ZalriTix.Commun;

namespace ZalriTix.Tests;

/// <summary>
/// Un dossier monoposte neuf pour chaque test, sur une vraie base Firebird embarquée, ouvert comme le choix
/// du dossier puis Program.Main l'ouvrent ; les fenêtres restées ouvertes et le dossier disparaissent après.
/// </summary>
public abstract class DossierEssai : IDisposable
{
    protected readonly string _rep = Path.Combine(Path.GetTempPath(), "zalritix-" + Guid.NewGuid().ToString("N"));

    // The engine's lock files stay beside the tests: a Firebird process stuck elsewhere on the
    // machine, holding the shared lock directory, would otherwise hang them.
    static DossierEssai() => Environment.SetEnvironmentVariable("FIREBIRD_LOCK",
        Path.Combine(Path.GetDirectoryName(typeof(DossierEssai).Assembly.Location)!, "firebird"));

    protected DossierEssai()
    {
        Globales.ModeFonctionnement = "MN";
        Globales.RepDossier = _rep;
        Globales.gsNomBase = "Essai";
        Globales.gbActivé = false;
        Bdd.MetAJourBase();
        Procedures.CreationBases();
        Dossiers.EcritVersion();
    }

    public virtual void Dispose()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        Bdd.FermeLecture();
        try { Directory.Delete(_rep, true); } catch (IOException) { }
    }

    /// <summary>Le contrôle et tous ceux qu'il contient, à toute profondeur.</summary>
    internal static IEnumerable<Control> Tous(Control c) => c.Controls.Cast<Control>().SelectMany(e => new[] { e }.Concat(Tous(e)));

    /// <summary>Un champ privé de l'objet, déclaré par sa classe même.</summary>
    protected static T Champ<T>(object o, string nom) =>
        (T)o.GetType().GetField(nom, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(o);

    /// <summary>Laisse tourner la boucle des messages pendant le délai.</summary>
    protected static void Attend(int millisecondes)
    {
        var fin = DateTime.Now.AddMilliseconds(millisecondes);
        while (DateTime.Now < fin) { Application.DoEvents(); Thread.Sleep(20); }
    }

    protected static long Ajoute(string table, string id, params (string, object)[] champs) =>
        Bdd.AjouteId(table, champs.ToDictionary(c => c.Item1, c => c.Item2), id);
}

/// <summary>
/// Répond aux fenêtres modales comme l'utilisateur : les messages sont notés et reçoivent la réponse donnée (Oui) ; toute autre
/// fenêtre est confiée, une seule fois, à l'action donnée, ou sans action notée par son titre et validée (OK).
/// </summary>
internal sealed class Messages : IDisposable
{
    private readonly System.Windows.Forms.Timer _minuterie = new() { Interval = 50 };
    private readonly HashSet<Form> _vues = new();
    public readonly List<string> Vus = new();
    /// <summary>Titres des autres fenêtres modales.</summary>
    public readonly List<string> Fenetres = new();

    public Messages(Action<Form>? autre = null, DialogResult reponse = DialogResult.Yes)
    {
        _minuterie.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && _vues.Add(f)).ToList())
            {
                // Mono's message box keeps its text in a private field; other dialogs (colour picker) have none.
                if (f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f) is string texte)
                {
                    Vus.Add(texte);
                    f.DialogResult = reponse;
                }
                // Run later, outside this tick: the message boxes the action opens are answered by the next ticks.
                else if (autre != null) f.BeginInvoke(new Action(() => autre(f)));
                else
                {
                    Fenetres.Add(f.Text);
                    f.DialogResult = DialogResult.OK;
                }
            }
        };
        _minuterie.Start();
    }

    public void Dispose() => _minuterie.Dispose();
}
