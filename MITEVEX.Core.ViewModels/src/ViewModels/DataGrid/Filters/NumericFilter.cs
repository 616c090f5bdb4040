namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Filters;

using DynamicData;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Interface for generic filters
/// </summary>
public interface INumericFilter<T> : IFilter<T> where T : struct, IComparable<T>
{
    /// <summary>
    /// Adds anew filter that returns items where the property equals the provided value.
    /// </summary>
    void AddEqualFilter(T value);

    /// <summary>
    /// Adds a new filter that returns items where the property is greater than, or equal, the provided value.
    /// </summary>
    void AddGreaterThanOrEqualFilter(T value);

    /// <summary>
    /// Adds a new filter that returns items where the property is less than, or equal, the provided value.
    /// </summary>
    void AddLessThanOrEqualFilter(T value);

    /// <summary>
    /// Adds a new filter that returns items where the property is greater than the provided value.
    /// </summary>
    void AddGreaterThanFilter(T value);

    /// <summary>
    /// Adds a new filter that returns items where the property is less than the provided value.
    /// </summary>
    void AddLessThanFilter(T value);

    /// <summary>
    /// Adds a new custom filter
    /// </summary>
    /// <param name="comparison">The custom comparison to apply. Ensure it does not mutate the source items</param>
    void AddCustomFilter(Func<T, bool> comparison);
}

/// <summary>
/// A generic numeric filter that aggregates multiple filters
/// </summary>
public class NumericFilter<TModel, T> : FilterBase, INumericFilter<T>
    where T : struct, IComparable<T>
{
    /// <summary>
    /// All comparisons must pass, so they are combined with AND; an empty list lets every item
    /// through. For example, &gt;= 10 together with &lt; 20 keeps the int values 10 to 19.
    /// </summary>
    private readonly List<Func<T, bool>> _comparisons;
    private Func<TModel, T> _selector;

    /// <summary>
    /// Creates a new instance of the <see cref="NumericFilter{TModel,T}"/> class.
    /// </summary>
    public NumericFilter(Func<TModel, T> selector)
    {
        // Each item's value is read through the selector every time the filter is evaluated.
        _selector = selector;
        _comparisons = new List<Func<T, bool>>();
    }

    /// <summary>
    /// Gets a value indicating whether a filter has been applied.
    /// </summary>
    public override bool IsFilterApplied => _comparisons.Any();

    /// <summary>
    /// The Add methods are explicit interface implementations, so they can only be called through
    /// INumericFilter&lt;T&gt;.
    /// </summary>
    void INumericFilter<T>.AddEqualFilter(T value)
    {
        _comparisons.Add(x => x.CompareTo(value) == 0);
        // Every Add notifies the grid on its own; wrap several in Edit to refresh once.
        NotifyFilterChanged();
    }

    void INumericFilter<T>.AddGreaterThanOrEqualFilter(T value)
    {
        _comparisons.Add(x => x.CompareTo(value) >= 0);
        NotifyFilterChanged();
    }

    void INumericFilter<T>.AddLessThanOrEqualFilter(T value)
    {
        _comparisons.Add(x => x.CompareTo(value) <= 0);
        NotifyFilterChanged();
    }

    void INumericFilter<T>.AddGreaterThanFilter(T value)
    {
        _comparisons.Add(x => x.CompareTo(value) > 0);
        NotifyFilterChanged();
    }

    void INumericFilter<T>.AddLessThanFilter(T value)
    {
        _comparisons.Add(x => x.CompareTo(value) < 0);
        NotifyFilterChanged();
    }

    void INumericFilter<T>.AddCustomFilter(Func<T, bool> comparison)
    {
        _comparisons.Add(comparison);
        NotifyFilterChanged();
    }

    /// <summary>
    /// An optional action that's called with the selected value when an item is added to the stream.
    /// </summary>
    public Action<T>? OnAdded { get; set; }

    /// <summary>
    /// An optional action that's called with the selected value when an item is removed from the stream.
    /// </summary>
    public Action<T>? OnRemoved { get; set; }


    /// <summary>
    /// Reset the filter.
    /// </summary>
    public override void Reset()
    {
        // After a reset every item passes again.
        _comparisons.Clear();
        NotifyFilterChanged();
    }

    /// <inheritdoc />
    public override IObservable<IChangeSet<TViewModel, TKey>> Listen<TViewModel, TKey>(
        IObservable<IChangeSet<TViewModel, TKey>> unfilteredStream)
    {
        // Only reports values to OnAdded and OnRemoved; it lets every change through unfiltered.
        return unfilteredStream
            .OnItemAdded(viewModel =>
            {
                // TViewModel must be TModel or derive from it, or this cast throws
                // InvalidCastException.
                var value = _selector((TModel)(object)viewModel!);
                OnAdded?.Invoke(value);
            })
            .OnItemRemoved(viewModel =>
            {
                var value = _selector((TModel)(object)viewModel!);
                OnRemoved?.Invoke(value);
            });
    }

    /// <inheritdoc />
    public override IObservable<IChangeSet<TViewModel, TKey>> Filter<TViewModel, TKey>(IObservable<IChangeSet<TViewModel, TKey>> unfilteredStream)
    {
        // Every FilterChanged signal re-evaluates all items, and Match reads the comparison list
        // as it is at that moment.
        return unfilteredStream.Filter(FilterChanged, (_, vm) => Match((TModel)(object)vm!));
    }

    private bool Match(TModel vm)
    {
        var value = _selector(vm);
        foreach (var c in _comparisons)
        {
            if (!c(value))
            {
                return false;
            }
        }
        return true;
    }
}
