// Remplaçant (stubs/) : liste remise à la grille affichée, qui retarde le déplacement des lignes triées.
using System.Collections;
using System.ComponentModel;

namespace Syncfusion.WinForms.DataGrid;

/// <summary>
/// Passe tout à la liste des données, sauf l'avis « ligne déplacée » (un tri qui replace une
/// ligne modifiée), transformé en relecture complète une fois la saisie en cours terminée.
/// </summary>
/// <remarks>
/// Some WinForms runtimes rebuild every row on that notice even in the middle of committing a
/// cell, then commit the same text again into other rows or fail on the vanished row.
/// </remarks>
internal sealed class ListeGrille : IBindingList, ITypedList
{
    private readonly IBindingList _liste;
    private bool _relecture;

    internal ListeGrille(IBindingList liste)
    {
        _liste = liste;
        _liste.ListChanged += Change;
    }

    public event ListChangedEventHandler ListChanged;

    /// <summary>Stops forwarding once the grid shows another source.</summary>
    internal void Detache() => _liste.ListChanged -= Change;

    private void Change(object sender, ListChangedEventArgs e)
    {
        if (e.ListChangedType != ListChangedType.ItemMoved)
        {
            ListChanged?.Invoke(this, e);
            return;
        }
        if (_relecture) return;
        _relecture = true;
        EventHandler fin = null;
        fin = (s, a) =>
        {
            Application.Idle -= fin;
            _relecture = false;
            ListChanged?.Invoke(this, new ListChangedEventArgs(ListChangedType.Reset, -1));
        };
        Application.Idle += fin;
    }

    public object this[int index] { get => _liste[index]; set => _liste[index] = value; }
    public int Count => _liste.Count;
    public bool IsReadOnly => _liste.IsReadOnly;
    public bool IsFixedSize => _liste.IsFixedSize;
    public object SyncRoot => _liste.SyncRoot;
    public bool IsSynchronized => _liste.IsSynchronized;
    public int Add(object value) => _liste.Add(value);
    public void Clear() => _liste.Clear();
    public bool Contains(object value) => _liste.Contains(value);
    public int IndexOf(object value) => _liste.IndexOf(value);
    public void Insert(int index, object value) => _liste.Insert(index, value);
    public void Remove(object value) => _liste.Remove(value);
    public void RemoveAt(int index) => _liste.RemoveAt(index);
    public void CopyTo(Array array, int index) => _liste.CopyTo(array, index);
    public IEnumerator GetEnumerator() => _liste.GetEnumerator();

    public bool AllowNew => _liste.AllowNew;
    public bool AllowEdit => _liste.AllowEdit;
    public bool AllowRemove => _liste.AllowRemove;
    public bool SupportsChangeNotification => _liste.SupportsChangeNotification;
    public bool SupportsSearching => _liste.SupportsSearching;
    public bool SupportsSorting => _liste.SupportsSorting;
    public bool IsSorted => _liste.IsSorted;
    public PropertyDescriptor SortProperty => _liste.SortProperty;
    public ListSortDirection SortDirection => _liste.SortDirection;
    public object AddNew() => _liste.AddNew();
    public void AddIndex(PropertyDescriptor property) => _liste.AddIndex(property);
    public void RemoveIndex(PropertyDescriptor property) => _liste.RemoveIndex(property);
    public void ApplySort(PropertyDescriptor property, ListSortDirection direction) => _liste.ApplySort(property, direction);
    public int Find(PropertyDescriptor property, object key) => _liste.Find(property, key);
    public void RemoveSort() => _liste.RemoveSort();

    public string GetListName(PropertyDescriptor[] listAccessors) => ListBindingHelper.GetListName(_liste, listAccessors);
    public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors) => ListBindingHelper.GetListItemProperties(_liste, listAccessors);
}
