namespace ZalriTix.Commun;

/// <summary>
/// Bouton plat des fiches et des listes d'écritures : gris-bleu clair, ou foncé quand il est le bouton principal.
/// </summary>
public class BoutonValriLin : BoutonCampinGest
{
    protected override void Couleurs()
    {
        BackColor = Principal ? Look.TexteTitre : Look.FondTitre;
        ForeColor = Principal ? Color.White : _textePerso ?? Look.TexteTitre;
        FlatAppearance.BorderColor = Principal ? Look.TexteTitre : Look.Cadre;
        FlatAppearance.MouseOverBackColor = Principal ? ControlPaint.Light(Look.TexteTitre, 0.4f) : Look.Cadre;
    }
}
