namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Filters;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;

/// <summary>
/// A generic value filter that filters based on a set of allowed values.
/// </summary>
public class ValueFilter<TModel, T> : FilterBase, IValueFilter<T> where T : notnull
{
    private readonly Func<TModel, T> _selector;
    private readonly bool _allowRemove;
    private readonly ObservableSet<T> _values;
    private readonly HashSet<T> _allowedValues;

    /// <summary>
    /// Creates a new instance of the <see cref="ValueFilter{TModel,TSelector}"/> class.
    /// </summary>
    public ValueFilter(Func<TModel, T> selector, bool allowRemove = true)
    {
        _selector = selector;
        _allowRemove = allowRemove;
        _values = new ObservableSet<T>();
        _allowedValues = new HashSet<T>();
        // Exposes the distinct values in _values as a DynamicData change-set stream.
        Values = _values.ToObservableChangeSet<ObservableSet<T>, T>();
        // The base constructor has already signalled; the replay subject keeps only the latest
        // signal, so subscribers still get one.
        NotifyFilterChanged();
    }

    
    public IObservable<IChangeSet<T>> Values { get; }

    /// <inheritdoc />
    public override bool IsFilterApplied => _allowedValues.Any();

    /// <summary>
    /// An optional action that's called with the selected value when an item is added to the stream.
    /// </summary>
    public Action<T>? OnAdded { get; set; }

    /// <summary>
    /// An optional action that's called with the selected value when an item is removed from the stream.
    /// </summary>
    public Action<T>? OnRemoved { get; set; }

    /// <inheritdoc />
    public override IObservable<IChangeSet<TViewModel, TKey>> Listen<TViewModel, TKey>(
        IObservable<IChangeSet<TViewModel, TKey>> stream)
    {
        // The values the rows hold are what the filter offers to choose from.
        return stream.OnItemAdded(viewModel =>
            {
                var value = _selector((TModel)(object)viewModel!);
                _values.Add(value);
                OnAdded?.Invoke(value);
            })
            .OnItemRemoved(viewModel =>
            {
                var value = _selector((TModel)(object)viewModel!);
                if (_allowRemove)
                {
                    _values.Remove(value);
                }

                OnRemoved?.Invoke(value);
            });
    }

    /// <inheritdoc />
    public override IObservable<IChangeSet<TViewModel, TKey>> Filter<TViewModel, TKey>(
        IObservable<IChangeSet<TViewModel, TKey>> stream)
    {
        // Each signal passes the same HashSet instance, so the predicate always sees the current
        // allowed values. An empty set applies no filter and lets every item through.
        return stream.Filter(FilterChanged.Select(_ => _allowedValues),
            (allowedValues, viewModel) => allowedValues.Count == 0 || allowedValues.Contains(_selector((TModel)(object)viewModel!)));
    }

    /// <inheritdoc />
    public override void Append<TViewModel, TKey>(IObservable<IChangeSet<TViewModel, TKey>> stream)
    {
        
    }

    /// <summary>
    /// Gets the number of values allowed by this filter.
    /// </summary>
    public int Count => _allowedValues.Count;

    /// <summary>
    /// Adds an additional allowed value to the filter.
    /// </summary>
    public void Add(T item)
    {
        // Adding a value that is already allowed leaves the set unchanged but still notifies the
        // grid.
        _allowedValues.Add(item);
        NotifyFilterChanged();
    }

    /// <summary>
    /// Removes an allowed value from the filter.
    /// </summary>
    public void Remove(T item)
    {
        // Removing a value that is not present has no effect on the set but still notifies the
        // grid.
        _allowedValues.Remove(item);
        NotifyFilterChanged();
    }

    /// <summary>
    /// Resets the filter by clearing all allowed values, so that every value is shown again.
    /// </summary>
    public override void Reset()
    {
        _allowedValues.Clear();
        NotifyFilterChanged();
    }
}
