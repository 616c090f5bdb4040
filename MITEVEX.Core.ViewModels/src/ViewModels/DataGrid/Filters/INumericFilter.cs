/*
 * Numeric conditions against a value of T: equality, inclusive and exclusive bounds, or a custom
 * predicate.
 */
using System;

namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Filters;

public interface INumericFilter<T>: IFilter<T> where T : notnull
{
    void AddEqualFilter(T value);
    void AddGreaterThanOrEqualFilter(T value);
    void AddLessThanOrEqualFilter(T value);
    void AddGreaterThanFilter(T value);
    void AddLessThanFilter(T value);
    void AddCustomFilter(Func<T, bool> filter);
}
