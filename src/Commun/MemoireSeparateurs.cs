using Microsoft.Win32;
using System.Globalization;

namespace ZalriTix.Commun;

/// <summary>
/// Mémorise la position des séparateurs (SplitContainer) par écran du programme, pour les retrouver
/// telle qu'on les a laissés lors de la prochaine ouverture. Chaque position est enregistrée sous
/// Software\BELVIDEX\PRIDATOR\Separateurs\&lt;nomFenêtre&gt;, dans une valeur portant le nom du SplitContainer.
/// </summary>
public static class MemoireSeparateurs
{
    ///    <summary>
    /// Active la mémoire sur un SplitContainer : la valeur mémorisée est rétablie à l'affichage de
    /// son écran, puis enregistrée à sa fermeture. Sans effet si le SplitContainer n'a pas de nom
    /// ou n'appartient à aucune fenêtre.
    /// </summary>
    public static void Active(SplitContainer s)
    {
        // The flag wires the handlers only once, because HandleCreated fires again each time the
        // handle is recreated.
        bool branche = false;
        s.HandleCreated += (o, e) =>
        {
            if (branche)
                return;
            Form? f = s.FindForm();
            if (f == null || string.IsNullOrEmpty(s.Name))
                return;
            branche = true;
            string cle = @"Software\BELVIDEX\PRIDATOR\Separateurs\" + Procedures.NomFenetre(f);
            // An already visible form never raises Shown again, so the restore is queued right
            // away instead.
            if (f.Visible)
                s.BeginInvoke(new Action(() => Restaure(cle, s)));
            else
                f.Shown += (os, es) => Restaure(cle, s);
            f.FormClosing += (os, es) =>
            {
                try
                {
                    using RegistryKey k = Registry.CurrentUser.CreateSubKey(cle);
                    // The value is stored as an invariant-culture string so Restaure parses it
                    // back the same way under any regional settings.
                    k.SetValue(s.Name, s.SplitterDistance.ToString(CultureInfo.InvariantCulture));
                }
                catch { }
            };
        };
    }

    /// <summary>Rétablit la position mémorisée, bornée aux bornes actuelles du SplitContainer.</summary>
    private static void Restaure(string cle, SplitContainer s)
    {
        try
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(cle);
            if (k?.GetValue(s.Name) is string v && int.TryParse(v, out int d))
            {
                // This is the largest distance that still leaves room for the splitter and
                // Panel2MinSize. For example, width 500, splitter 4 and minimum 25 give 471.
                int bas = (s.Orientation == Orientation.Vertical ? s.Width : s.Height) - s.SplitterWidth - s.Panel2MinSize;
                // Nothing is restored when the container is too small to honour both minimum
                // sizes.
                if (bas > s.Panel1MinSize)
                    s.SplitterDistance = Math.Max(s.Panel1MinSize, Math.Min(bas, d));
            }
        }
        catch { }
    }
}
