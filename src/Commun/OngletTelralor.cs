/*
 * A tab control that draws its own tabs. With OwnerDrawFixed, WinForms calls OnDrawItem for each
 * tab. It fills the tab, marks the selected one with a 2-pixel bordeaux bar on its bottom edge,
 * and centres the title on a single line.
 */
namespace ZalriTix.Commun;

/// <summary>Onglets de la maison : titres en police commune, l'onglet actif blanc, en bordeaux et souligné.</summary>
public class OngletTelralor : TabControl
{
    public OngletTelralor()
    {
        Font = Theme.Police;
        DrawMode = TabDrawMode.OwnerDrawFixed;
        // Padding widens each fixed-size tab around its title by 12 pixels horizontally and 5
        // vertically.
        Padding = new Point(12, 5);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        bool actif = e.Index == SelectedIndex;
        using (var fond = new SolidBrush(actif ? Color.White : Look.FondTitre))
            e.Graphics.FillRectangle(fond, e.Bounds);
        if (actif)
            using (var trait = new SolidBrush(Theme.Bordeaux))
                e.Graphics.FillRectangle(trait, e.Bounds.Left, e.Bounds.Bottom - 2, e.Bounds.Width, 2);
        TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, e.Bounds, actif ? Theme.Bordeaux : Look.TexteTitre,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
