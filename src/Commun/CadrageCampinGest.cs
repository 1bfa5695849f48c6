using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;

namespace ZalriTix.Commun;

/// <summary>
/// Cadrage d'une table de liste dans sa fenêtre.
/// </summary>
public static class CadrageCampinGest
{
    /// <summary>
    /// La liste occupe toute la largeur de la table : si aucune colonne ne prend la place restante, la dernière la prend.
    /// </summary>
    public static void Applique(SfDataGrid table)
    {
        if (table.Columns.Count > 0 && !table.Columns.Any(c => c.AutoSizeColumnsMode == AutoSizeColumnsMode.Fill))
            table.Columns[table.Columns.Count - 1].AutoSizeColumnsMode = AutoSizeColumnsMode.Fill;
    }
}
