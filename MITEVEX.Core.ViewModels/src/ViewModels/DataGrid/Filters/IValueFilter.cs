using System;
using DynamicData;

namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Filters;

public interface IValueFilter<T>: IFilter<T> where T : notnull
{
    void Add(T item);
    void Remove(T item);
    int Count { get; }

    /// <summary>
    /// Streams the values the rows hold, to choose from, as DynamicData list changes.
    /// </summary>
    IObservable<IChangeSet<T>> Values { get; }
}
