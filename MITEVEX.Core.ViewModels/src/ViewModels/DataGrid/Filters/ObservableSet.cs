namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Filters;

using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

/// <summary>
/// A set of distinct values that counts repeated additions and notifies when a value first appears or last disappears.
/// </summary>
public sealed class ObservableSet<T>
    : IReadOnlyList<T>, INotifyCollectionChanged, INotifyPropertyChanged
{
    /// <summary>
    /// Occurs when the collection changes, either by adding or removing items.
    /// </summary>
    /// <remarks>
    /// Subscribe to this event to receive notifications whenever the collection is modified. The
    /// CollectionChangedEventArgs provide details about the specific changes, such as which items were added or
    /// removed. This event is only raised if the collection has been modified.
    /// </remarks>
    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    /// <remarks>
    /// Subscribe to this event to be notified whenever a property value changes on the object.
    /// The event provides the name of the property that changed, allowing you to respond to changes
    /// in a generic way. This is commonly used for data binding and user interface updates.
    /// </remarks>
    public event PropertyChangedEventHandler? PropertyChanged;


    /// <summary>
    /// Maps each distinct value to the number of times it has been added.
    /// </summary>
    private readonly Dictionary<T, int> _values = new();

    /// <summary>
    /// Adds the specified item to the collection.
    /// </summary>
    public void Add(T x)
    {
        // A repeat addition only raises the count, with no event. For example, Add(5) twice gives
        // one Add event and a count of 2.
        if (!_values.TryAdd(x, 1))
        {
            _values[x] += 1;
            return;
        }
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, x));
        return;
    }

    /// <summary>
    /// Removes the specified item from the collection. If the item does not exist, the call has no effect.
    /// </summary>
    public void Remove(T x)
    {
        // The count is read before the decrement, so a count of 1 means this was the last copy.
        // After Add(5) twice, the first Remove(5) changes nothing visible and the second raises
        // Remove.
        if (_values.TryGetValue(x, out var count))
        {
            _values[x] -= 1;
            if (count == 1)
            {
                _values.Remove(x);
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, x));
                OnPropertyChanged(nameof(Count));
            }
        }
    }

    void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        CollectionChanged?.Invoke(this, e);
    }

    void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Linear time; the index follows the dictionary's key order, which may change after removals.
    /// </summary>
    T IReadOnlyList<T>.this[int index] => _values.Keys.ElementAt(index);

    /// <summary>
    /// Gets the number of elements contained in the collection.
    /// </summary>
    public int Count => _values.Count;

    /// <summary>
    /// Returns an enumerator that iterates through the collection of key elements.
    /// </summary>
    public IEnumerator<T> GetEnumerator()
    {
        return _values.Keys.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
