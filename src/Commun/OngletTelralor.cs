namespace ZalriTix.Commun;

/// <summary>Onglets de la maison : titres en police commune, l'onglet actif en gras et bordeaux.</summary>
public class OngletTelralor : TabControl
{
    private static readonly Font PoliceActive = new(Theme.Police, FontStyle.Bold);

    public OngletTelralor()
    {
        Font = Theme.Police;
        DrawMode = TabDrawMode.OwnerDrawFixed;
        SizeMode = TabSizeMode.Fixed;
        ItemSize = new Size(150, 26);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        bool actif = e.Index == SelectedIndex;
        using var fond = new SolidBrush(actif ? Color.White : Look.FondTitre);
        e.Graphics.FillRectangle(fond, e.Bounds);
        TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, actif ? PoliceActive : Font, e.Bounds,
            actif ? Theme.Bordeaux : Look.TexteTitre, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
