using System;
using System.Collections.Generic;

namespace VirtualGrid.Common;

/// <summary>
/// Generation-stamped immutable snapshot of a projection node. Presentations never hold
/// a back-reference to the live <see cref="ProjectionNode{T,TKey}"/>; all data required
/// to render or drive selection is captured at build time.
/// </summary>
public sealed class RowPresentation<T, TKey>
    where T : class
{
    /// <summary>
    /// Filled only for groups with at least one column. It stays null for leaves and placeholders,
    /// whose reads fall back to the live Row or to default.
    /// </summary>
    private readonly IReadOnlyDictionary<DisplayColumn<T, TKey>, IColumnValueCacheEntry>? _groupValues;
    /// <summary>
    /// Stored as the parent's path and turned into a key on each ParentKey read.
    /// </summary>
    private readonly GroupPathKey? _parentGroupPathKey;

    internal RowPresentation(
        ProjectionNode<T, TKey> projection,
        IReadOnlyList<DisplayColumn<T, TKey>> columns,
        long generation)
    {
        Generation = generation;
        Row = projection.Row;
        IsGroup = projection.IsGroup;
        GroupName = projection.GroupName;
        GroupValue = projection.GroupValue;
        TypedGroupValue = projection.TypedGroupValue;
        GroupIsCollapsed = projection.GroupIsCollapsed;
        GroupDepth = projection.GroupDepth;
        GroupPathKey = projection.GroupPathKey;
        Selected = projection.Selected;
        IsPlaceholder = projection.IsPlaceholder;
        DescendentLeafCount = projection.DescendentLeafCount;
        EffectiveKey = projection.EffectiveKey;
        _parentGroupPathKey = projection.ParentRow?.GroupPathKey;

        // Leaves capture no column values; their reads go to Row at call time.
        if (!projection.IsGroup || columns.Count == 0)
            return;

        var groupValues = new Dictionary<DisplayColumn<T, TKey>, IColumnValueCacheEntry>(columns.Count);
        foreach (var column in columns)
            groupValues.Add(column, column.CaptureProjectedValue(projection, generation));

        _groupValues = groupValues;
    }

    private RowPresentation(RowPresentation<T, TKey> source, bool isPlaceholder)
    {
        Generation = source.Generation;
        Row = source.Row;
        IsGroup = source.IsGroup;
        GroupName = source.GroupName;
        GroupValue = source.GroupValue;
        TypedGroupValue = source.TypedGroupValue;
        GroupIsCollapsed = source.GroupIsCollapsed;
        GroupDepth = source.GroupDepth;
        GroupPathKey = source.GroupPathKey;
        Selected = source.Selected;
        // A group can never be a placeholder, whatever the caller asks.
        IsPlaceholder = isPlaceholder && !source.IsGroup;
        DescendentLeafCount = source.DescendentLeafCount;
        EffectiveKey = source.EffectiveKey;
        _parentGroupPathKey = source._parentGroupPathKey;
        // The captured dictionary is shared by clones, not copied.
        _groupValues = source._groupValues;
    }

    /// <summary>Returns a structural clone marked as a placeholder.</summary>
    internal RowPresentation<T, TKey> AsPlaceholder()
        => new(this, isPlaceholder: true);

    /// <summary>Returns a structural clone marked as a hydrated data row.</summary>
    internal RowPresentation<T, TKey> AsHydrated()
        => new(this, isPlaceholder: false);

    /// <summary>Cache generation this presentation was produced for.</summary>
    public long Generation { get; }

    /// <summary>The row payload, or <c>null</c> for group rows and scroll placeholders.</summary>
    public T? Row { get; }

    public bool IsGroup { get; }

    public bool IsPlaceholder { get; }

    /// <summary>
    /// A leaf with a null Row is not a data row here, unlike ProjectionNode.IsDataRow, which
    /// ignores Row.
    /// </summary>
    public bool IsDataRow => !IsGroup && !IsPlaceholder && Row is not null;

    public string? GroupName { get; }

    public string? GroupValue { get; }

    public object? TypedGroupValue { get; }

    public bool GroupIsCollapsed { get; }

    public int GroupDepth { get; }

    public GroupPathKey GroupPathKey { get; }

    public bool Selected { get; }

    public int DescendentLeafCount { get; }

    public ProjectionKey<TKey> EffectiveKey { get; }

    /// <summary>Canonical parent key captured at presentation-build time. <c>null</c> for root-level nodes.</summary>
    public ProjectionKey<TKey>? ParentKey
        => _parentGroupPathKey is null ? null : ProjectionKey<TKey>.ForGroup(_parentGroupPathKey);

    /// <summary>
    /// Row identity projection. Data rows read the live row; group presentations return the
    /// value captured at build time; placeholders and uncaptured columns return the default.
    /// </summary>
    public TValue? GetProjectedValue<TValue>(DisplayColumn<T, TKey, TValue> column)
    {
        if (column is null)
            throw new ArgumentNullException(nameof(column));

        if (IsDataRow)
            return column.GetValue(Row!);

        // A captured entry of another value type gives default rather than throwing.
        if (IsGroup && _groupValues is not null
            && _groupValues.TryGetValue(column, out var entry)
            && entry.TryGetValue<TValue>(out var value))
        {
            return value;
        }

        return default;
    }

    /// <summary>Column value read; same result as <see cref="GetProjectedValue{TValue}"/>.</summary>
    public TValue GetValue<TValue>(DisplayColumn<T, TKey, TValue> column)
        => GetProjectedValue(column)!;

    public Sentiment GetSentiment<TValue>(DisplayColumn<T, TKey, TValue> column) => column.GetSentiment(this);

    public Sentiment GetSentiment(DisplayColumn<T, TKey> column) => column.GetSentiment(this);

    internal object? GetProjectedValueObject(DisplayColumn<T, TKey> column)
    {
        if (IsDataRow)
            return column.GetValueObject(Row!);

        if (!IsGroup || _groupValues is null)
            return null;

        return _groupValues.TryGetValue(column, out var entry) ? entry.ValueObject : null;
    }
}
