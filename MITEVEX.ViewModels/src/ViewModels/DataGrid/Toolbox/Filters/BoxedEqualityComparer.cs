/*
 * Compares object-typed keys by TKey's default equality when both are TKey, and falls back to
 * reference equality and the object's own hash otherwise, so equal boxed values match.
 */
namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

using global::System;
using global::System.Collections.Generic;

public sealed class BoxedEqualityComparer<TKey> : IEqualityComparer<object>
{
    private static readonly IEqualityComparer<TKey> Comparer = EqualityComparer<TKey>.Default;

    public bool Equals(object? x, object? y)
    {
        if (x is TKey l && y is TKey r)
        {
            return Comparer.Equals(l, r);
        }

        return Object.ReferenceEquals(x, y);
    }

    public int GetHashCode(object obj)
    {
        return obj is TKey k ? Comparer.GetHashCode(k) : obj.GetHashCode();
    }
}
