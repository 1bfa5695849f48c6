namespace ZalriTix.Commun;

/// <summary>Petite croix d'effacement au bout d'un champ de saisie.</summary>
public static class CroixEffacer
{
    /// <summary>
    /// Ajoute au bout du champ une croix qui le vide d'un clic ; elle n'est visible que s'il y a du texte.
    /// </summary>
    public static void Ajoute(ChampSaisie champ)
    {
        var croix = new Label
        {
            Text = "×", Bounds = new Rectangle(champ.Saisie.ClientSize.Width - 18, 0, 18, champ.Saisie.ClientSize.Height),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right, Cursor = Cursors.Hand, Visible = false,
            TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Gris, BackColor = Color.White,
        };
        new ToolTip().SetToolTip(croix, "Effacer");
        croix.Click += (_, _) => { champ.Valeur = ""; champ.Saisie.Focus(); };
        champ.Saisie.TextChanged += (_, _) => croix.Visible = champ.Valeur != "";
        champ.Saisie.Controls.Add(croix);
    }
}
