// Remplaçant (stubs/) de la vue des données de la grille.
namespace Syncfusion.WinForms.DataGrid;

/// <summary>Vue des données telles que la grille les affiche.</summary>
public sealed class RecordView
{
    internal RecordView(SfDataGrid grille) => Records = new RecordList(grille);

    public RecordList Records { get; }
}
