/*
 * Pairs one computed column value with the viewport version it was stored under; callers read it
 * back untyped through ValueObject or typed through TryGetValue, which reports a type mismatch as
 * false instead of throwing.
 */
using System.Diagnostics.CodeAnalysis;

namespace VirtualGrid.Common;

internal sealed class ColumnValueCacheEntry<TValue> : IColumnValueCacheEntry
{
    private readonly TValue _value;

    public ColumnValueCacheEntry(TValue value, long viewportVersion)
    {
        _value = value;
        ViewportVersion = viewportVersion;
    }

    public long ViewportVersion { get; }

    public object? ValueObject => _value;

    /// <summary>
    /// A stored null reads as any type that can hold null.
    /// </summary>
    public bool TryGetValue<TOut>([MaybeNullWhen(false)] out TOut value)
    {
        if (_value is TOut typed)
        {
            value = typed;
            return true;
        }

        // For TOut of int the default is 0, so a stored null fails; for int? or string it
        // succeeds.
        if (_value is null && default(TOut) is null)
        {
            value = default!;
            return true;
        }

        value = default;
        return false;
    }
}
