namespace ZalriTix.Commun;

/// <summary>
/// Contrôle des textes d'une fenêtre après un changement de police : un libellé trop court pour son texte est élargi.
/// </summary>
public static class ControleTextes
{
    /// <summary>
    /// Élargit les libellés, cases et boutons radio d'une ligne dont le texte dépasse, sans sortir de leur conteneur.
    /// </summary>
    public static void Elargit(Form f) => Parcourt(f);

    private static void Parcourt(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            if (c is Label or CheckBox or RadioButton && !c.AutoSize && !c.Text.Contains('\n'))
            {
                int voulu = TextRenderer.MeasureText(c.Text, c.Font).Width + (c is Label ? 4 : 24);
                // Growing stops at the container's edge, so the text is never pushed out of sight.
                int place = parent.ClientSize.Width - c.Left;
                if (voulu > c.Width && place > c.Width)
                    c.Width = Math.Min(voulu, place);
            }
            Parcourt(c);
        }
    }
}
