// Remplaçant (stubs/) d'un enregistrement affiché par la grille.
namespace Syncfusion.WinForms.DataGrid;

/// <summary>Objet affiché sur une ligne (DataRowView pour une table).</summary>
public sealed class Record(object data)
{
    public object Data { get; } = data;
}
