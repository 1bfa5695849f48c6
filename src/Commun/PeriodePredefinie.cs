using System;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// "Périodes" en complément des filtres des contrôles "Du"/"Au" : un
/// menu sous un bouton propose des périodes prédéfinies et transmet les bornes de
/// la période choisie.
/// </summary>
public static class PeriodePredefinie
{
    /// <summary>Numéro du jour de la semaine, 1 = lundi.</summary>
    private static int NumJour(DateTime d)
    {
        // DayOfWeek counts Sunday as 0, so shifting by 6 modulo 7 gives Monday 1 through Sunday 7:
        // Sunday (0+6)%7+1 = 7, Monday (1+6)%7+1 = 1.
        return ((int)d.DayOfWeek + 6) % 7 + 1;
    }

    private static DateTime FinDeMois(DateTime d)
    {
        return new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
    }

    /// <summary>
    /// Périodes du menu, dans l'ordre d'affichage (aujourd'hui, la semaine, le mois
    /// puis l'année).
    /// </summary>
    public static readonly (string Nom, Func<(DateTime, DateTime)> Calcul)[] Periodes =
    [
        ("Aujourd'hui", () => (DateTime.Today, DateTime.Today)),
        ("Hier", () => (DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1))),
        ("Semaine courante", () =>
        {
            // Going back NumJour-1 days always lands on Monday, so a week runs Monday to Sunday;
            // on a Sunday that is 6 days back.
            var lundi = DateTime.Today.AddDays(-(NumJour(DateTime.Today) - 1));
            return (lundi, lundi.AddDays(6));
        }),
        ("Semaine précédente", () =>
        {
            // Stepping back 7 days first lands inside the previous week whatever today is; its
            // Monday is then found as for the current week.
            var lundi = DateTime.Today.AddDays(-7);
            lundi = lundi.AddDays(-(NumJour(lundi) - 1));
            return (lundi, lundi.AddDays(6));
        }),
        ("Mois en cours", () =>
        {
            var d = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            return (d, FinDeMois(d));
        }),
        ("Mois précédent", () =>
        {
            // Starting from the 1st keeps the range start on day 1; January gives December 1 of
            // the previous year.
            var d = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
            return (d, FinDeMois(d));
        }),
        ("Année en cours", () => (new DateTime(DateTime.Today.Year, 1, 1), new DateTime(DateTime.Today.Year, 12, 31))),
        ("Année précédente", () => (new DateTime(DateTime.Today.Year - 1, 1, 1), new DateTime(DateTime.Today.Year - 1, 12, 31))),
    ];

    /// <summary>
    /// Entrées du futur, affichées à la suite de leur pendant du menu.
    /// </summary>
    private static readonly (string Nom, string Futur, Func<(DateTime, DateTime)> Calcul)[] PeriodesAVenir =
    [
        ("Aujourd'hui", "Demain", () => (DateTime.Today.AddDays(1), DateTime.Today.AddDays(1))),
        ("Semaine courante", "Semaine prochaine", () =>
        {
            // Adding 7 days lands inside next week, whose Monday is then found the same way.
            var lundi = DateTime.Today.AddDays(7);
            lundi = lundi.AddDays(-(NumJour(lundi) - 1));
            return (lundi, lundi.AddDays(6));
        }),
        ("Mois en cours", "Mois prochain", () =>
        {
            var d = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1);
            return (d, FinDeMois(d));
        }),
    ];

    /// <summary>Affiche le menu des périodes sous le bouton et applique la période choisie.</summary>
    /// <remarks>
    /// <paramref name="aVenir"/> ajoute les équivalents au futur à la suite de
    /// leur période d'origine.
    /// </remarks>
    public static void Ouvre(Control bouton, Action<DateTime, DateTime> choix, bool aVenir = false)
    {
        var menu = new ContextMenuStrip { Font = Theme.Police };
        foreach (var (nom, calcul) in Periodes)
        {
            // The bounds are computed at click time, not when the menu is built.
            menu.Items.Add(nom, null, (s, e) => { var p = calcul(); choix(p.Item1, p.Item2); });
            if (!aVenir)
            {
                continue;
            }
            // L'entrée du futur est rangée juste après son pendant plutôt qu'à la fin
            // de la liste.
            foreach (var (nomAvenir, futur, calculAvenir) in PeriodesAVenir)
            {
                // Entries are paired by display name: an entry of PeriodesAVenir whose Nom matches
                // no name in Periodes is never shown.
                if (nomAvenir != nom)
                {
                    continue;
                }
                menu.Items.Add(futur, null, (s, e) => { var p = calculAvenir(); choix(p.Item1, p.Item2); });
            }
        }
        // Released once closed, after the chosen item's click has run.
        menu.Closed += (s, e) => bouton.BeginInvoke(new Action(menu.Dispose));
        // The point is relative to the button, so the menu opens just under it.
        menu.Show(bouton, new System.Drawing.Point(0, bouton.Height));
    }
}
