/*
 * Maps each display column to one cache entry, so a store replaces any earlier version for that
 * column. Lookups accept an entry only when the requested viewport version is zero or equals the
 * stored one. The class takes no lock itself; ProjectionNode guards it with its own.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace VirtualGrid.Common;

internal sealed class TypedColumnValueCache<T, TKey>
    where T : class
{
    private readonly Dictionary<DisplayColumn<T, TKey>, IColumnValueCacheEntry> _cache = new();

    /// <summary>
    /// Reads a cached typed value. A <paramref name="viewportVersion"/> of zero accepts
    /// any cached version; otherwise the cached version must match.
    /// </summary>
    public bool TryGetValue<TValue>(DisplayColumn<T, TKey, TValue> column, long viewportVersion, [MaybeNullWhen(false)] out TValue value)
    {
        if (_cache.TryGetValue(column, out var entry)
            && (viewportVersion == 0 || entry.ViewportVersion == viewportVersion))
        {
            // A version hit whose stored value has the wrong type still returns false, which looks
            // the same to the caller as a miss.
            return entry.TryGetValue<TValue>(out value);
        }

        value = default;
        return false;
    }

    public bool TryGetEntry(DisplayColumn<T, TKey> column, long viewportVersion, [NotNullWhen(true)] out IColumnValueCacheEntry? entry)
    {
        // An entry stored at version 7 is returned for requests of 0 or 7 and missed for a request
        // of 8.
        if (_cache.TryGetValue(column, out entry)
            && (viewportVersion == 0 || entry.ViewportVersion == viewportVersion))
        {
            return true;
        }

        entry = null;
        return false;
    }

    public void SetValue<TValue>(DisplayColumn<T, TKey, TValue> column, TValue value, long viewportVersion)
    {
        _cache[column] = new ColumnValueCacheEntry<TValue>(value, viewportVersion);
    }

    public void SetEntry(DisplayColumn<T, TKey> column, IColumnValueCacheEntry entry)
    {
        _cache[column] = entry;
    }

    public void Clear()
    {
        _cache.Clear();
    }
}
