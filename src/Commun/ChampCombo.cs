using System.Data;

namespace ZalriTix.Commun;

/// <summary>
/// Liste déroulante avec son libellé, remplie d'après une table : on y voit une colonne et on en retient une autre
/// (l'identifiant).
/// </summary>
public class ChampCombo : ChampLibelle
{

    /// <summary>La liste déroulante elle-même.</summary>
    public ComboBox Combo { get; } = new() { DropDownStyle = ComboBoxStyle.DropDownList, ForeColor = Theme.Texte, MaxDropDownItems = 16 };

    protected override Control Controle => Combo;

    /// <summary>L'utilisateur a choisi une ligne (pas quand le programme change la valeur).</summary>
    public event EventHandler? SelectionLigne;

    public ChampCombo()
    {
        Combo.SelectionChangeCommitted += (_, e) => SelectionLigne?.Invoke(this, e);
    }

    /// <summary>
    /// Remplit la liste avec les lignes de la table : <paramref name="affiche"/> est la colonne vue,
    /// <paramref name="memorise"/> celle que donne <see cref="Valeur"/>. Avec <paramref name="vide"/>, une première ligne
    /// de ce texte, sans valeur, permet de ne rien choisir. Rien n'est choisi ensuite, hormis cette ligne vide.
    /// </summary>
    public void Remplit(DataTable table, string affiche, string memorise, string? vide = null)
    {
        Combo.BeginUpdate();
        Combo.Items.Clear();
        if (vide != null)
            Combo.Items.Add(new Ligne(vide, null));
        foreach (DataRow r in table.Rows)
            Combo.Items.Add(new Ligne(Convert.ToString(r[affiche]).Trim(), r[memorise] is DBNull ? null : r[memorise]));
        Combo.EndUpdate();
        Combo.SelectedIndex = vide != null ? 0 : -1;
    }

    /// <summary>
    /// La valeur retenue de la ligne choisie (null si aucune). En écriture, choisit la ligne de cette valeur ; une
    /// valeur absente de la liste (0, null) ne choisit que la ligne vide, s'il y en a une.
    /// </summary>
    public object? Valeur
    {
        get => (Combo.SelectedItem as Ligne)?.Valeur;
        set
        {
            int i = Combo.Items.Cast<Ligne>().ToList().FindIndex(l => Egales(l.Valeur, value));
            if (i < 0 && Combo.Items.Count > 0 && ((Ligne)Combo.Items[0]).Valeur == null)
                i = 0;
            Combo.SelectedIndex = i;
        }
    }

    /// <summary>La valeur choisie comme identifiant ; 0 si rien n'est choisi.</summary>
    public long ValeurId => Valeur is null or DBNull ? 0 : Convert.ToInt64(Valeur);

    /// <summary>
    /// Les identifiants reviennent de la base en INTEGER ou BIGINT et les appelants passent des long : les nombres sont comparés par valeur.
    /// </summary>
    private static bool Egales(object? a, object? b)
    {
        if (a == null || b == null || b is DBNull)
            return false;
        if (Nombre(a) && Nombre(b))
            return Convert.ToDecimal(a) == Convert.ToDecimal(b);
        return string.Equals(Convert.ToString(a).Trim(), Convert.ToString(b).Trim(), StringComparison.Ordinal);
    }

    private static bool Nombre(object o) => Type.GetTypeCode(o.GetType()) is >= TypeCode.SByte and <= TypeCode.Decimal;

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int largeur = PlaceLibelle;
        int h = Combo.Height;
        Combo.SetBounds(largeur, Math.Max(0, (Height - h) / 2), Width - largeur, h);
    }

    /// <summary>Une ligne de la liste : le texte vu et la valeur retenue.</summary>
    private sealed class Ligne(string texte, object? valeur)
    {
        public object? Valeur { get; } = valeur;

        public override string ToString() => texte;
    }
}
