using Syncfusion.WinForms.DataGrid;

namespace ZalriTix.Commun;

/// <summary>
/// Cadrage d'une table de liste dans sa fenêtre.
/// </summary>
public static class CadrageCampinGest
{
    /// <summary>
    /// Les colonnes sans largeur propre se partagent la place laissée par les autres, de sorte que la table occupe
    /// toute sa largeur sans barre de défilement horizontale.
    /// </summary>
    public static void Applique(SfDataGrid table)
    {
        foreach (var c in table.Columns)
            if (c.Width <= 0)
                c.AutoSizeColumnsMode = Syncfusion.WinForms.DataGrid.Enums.AutoSizeColumnsMode.Fill;
    }
}
