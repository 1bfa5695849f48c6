namespace ZalriTix.Commun;

/// <summary>Liste déroulante simple de la maison : choix dans la liste seulement, police commune.</summary>
public class ComboTelralor : ComboBox
{
    public ComboTelralor()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        Font = Theme.Police;
        ForeColor = Theme.Texte;
    }
}
