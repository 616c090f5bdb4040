namespace VirtualGrid.Common;

/// <summary>
/// Immutable; updates store a new entry instead of changing this one.
/// </summary>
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
}
