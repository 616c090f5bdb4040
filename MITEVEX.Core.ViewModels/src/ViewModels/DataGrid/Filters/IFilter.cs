/*
 * Contract for data grid filters that work on DynamicData keyed change sets. A filter reports
 * whether it is applied and signals changes through FilterChanged. Edit returns a disposable, and
 * Reset clears the filter. Listen, Filter and Append each take a change stream, generic over the
 * row and key types, with keys that must not be null.
 */
using System;
using DynamicData;

namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Filters;

public interface IFilter : IDisposable
{
    bool IsFilterApplied { get; }

    IObservable<System.Reactive.Unit> FilterChanged { get; }

    IDisposable Edit();

    void Reset();

    IObservable<IChangeSet<TViewModel, TKey>> Listen<TViewModel, TKey>(
        IObservable<IChangeSet<TViewModel, TKey>> stream)
        where TKey : notnull;

    IObservable<IChangeSet<TViewModel, TKey>> Filter<TViewModel, TKey>(
        IObservable<IChangeSet<TViewModel, TKey>> stream)
        where TKey : notnull;

    void Append<TViewModel, TKey>(IObservable<IChangeSet<TViewModel, TKey>> stream)
        where TKey : notnull;
}

/// <summary>
/// Typed filter with optional callbacks for values added and removed.
/// </summary>
public interface IFilter<T> : IFilter where T : notnull
{
    Action<T>? OnAdded { get; set; }
    Action<T>? OnRemoved { get; set; }
}
