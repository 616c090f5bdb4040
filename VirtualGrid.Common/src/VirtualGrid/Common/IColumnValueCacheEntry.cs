/*
 * Cached column value, readable untyped or typed, stamped with a viewport version.
 */
using System.Diagnostics.CodeAnalysis;

namespace VirtualGrid.Common;

internal interface IColumnValueCacheEntry
{
    long ViewportVersion { get; }
    object ValueObject { get; }
    bool TryGetValue<TValue>([MaybeNullWhen(false)] out TValue value);
}
