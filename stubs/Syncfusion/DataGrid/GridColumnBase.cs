// Remplaçant (stubs/) de la colonne de la grille : liaison, en-tête, largeur, format et style.
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Styles;

namespace Syncfusion.WinForms.DataGrid;

/// <summary>
/// Colonne de la grille, liée par <see cref="MappingName"/> à une colonne ou une propriété des
/// données affichées.
/// </summary>
public abstract class GridColumnBase
{
    /// <summary>Column shown by the grid while this column belongs to one.</summary>
    internal DataGridViewColumn Colonne;
    internal SfDataGrid Grille;

    public string MappingName { get; set { field = value; Applique(); } }
    public string HeaderText { get; set { field = value; Applique(); } }
    /// <summary>Largeur en pixels ; 0 ou moins cache la colonne.</summary>
    public double Width { get; set { field = value; Applique(); } } = 100;
    public bool Visible { get; set { field = value; Applique(); } } = true;
    public bool AllowEditing { get; set { field = value; Applique(); } } = true;
    public AutoSizeColumnsMode AutoSizeColumnsMode { get; set { field = value; Applique(); } }
    /// <summary>Format .NET des valeurs (« N2 », « dd/MM/yyyy »...), lu à chaque affichage.</summary>
    public string Format { get; set; }
    /// <summary>Style de base des cases de la colonne, lu à chaque affichage.</summary>
    public GridCellStyle CellStyle { get; } = new();

    /// <summary>Colonne affichée : une colonne de texte, sauf pour les cases à cocher et les listes.</summary>
    internal virtual DataGridViewColumn Cree() => new DataGridViewTextBoxColumn { CellTemplate = new CaseTexte() };

    /// <summary>Reporte les réglages sur la colonne affichée.</summary>
    internal void Applique()
    {
        if (Colonne == null) return;
        bool remplit = AutoSizeColumnsMode == AutoSizeColumnsMode.Fill;
        Colonne.Name = MappingName;
        Colonne.DataPropertyName = MappingName;
        Colonne.HeaderText = HeaderText ?? MappingName;
        Colonne.AutoSizeMode = remplit ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.NotSet;
        // The shown grid refuses widths under its minimum, so a zero width hides the column.
        if (!remplit && Width >= Colonne.MinimumWidth) Colonne.Width = (int)Math.Round(Width);
        Colonne.Visible = Visible && (remplit || Width >= Colonne.MinimumWidth);
        Colonne.ReadOnly = !AllowEditing;
        Colonne.SortMode = Grille.AllowSorting ? DataGridViewColumnSortMode.Automatic : DataGridViewColumnSortMode.NotSortable;
    }
}
