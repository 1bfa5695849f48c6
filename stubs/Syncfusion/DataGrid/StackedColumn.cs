// Remplaçant (stubs/) d'un titre commun à plusieurs colonnes de la grille.
namespace Syncfusion.WinForms.DataGrid;

/// <summary>Titre posé au-dessus des colonnes nommées dans <see cref="ChildColumns"/>.</summary>
public sealed class StackedColumn
{
    /// <summary>Noms de liaison des colonnes couvertes, séparés par des virgules (« B1,R1,P1 »).</summary>
    public string ChildColumns { get; set; }
    public string HeaderText { get; set; }

    internal bool Couvre(string mappingName)
        => (ChildColumns ?? "").Split(',').Any(n => n.Trim() == mappingName);
}
