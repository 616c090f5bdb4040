using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace VirtualGrid.Common;

/// <summary>
/// Groups hold child nodes and keep DescendentLeafCount in step with them, passing each change up
/// through ParentRow. Leaves carry Row.
/// </summary>
internal sealed class ProjectionNode<T, TKey>
    where T : class
{
    private readonly Func<T, TKey> _keyProvider;
    private readonly Func<T, string> _keyStringProvider;
    private readonly TypedColumnValueCache<T, TKey> _cachedValues = new();
    /// <summary>
    /// Guards only _cachedValues. The child lists, the flattened list and the sorted cache are not
    /// synchronized.
    /// </summary>
    private readonly object _cacheLock = new();
    private List<ProjectionNode<T, TKey>> _children = [];
    private List<ProjectionNode<T, TKey>>? _sortedChildren;
    private IComparer<ProjectionNode<T, TKey>>? _childrenSortComparer;
    private GroupPathKey _groupPathKey = GroupPathKey.Empty;
    private List<T>? _flattenedChildren;
    /// <summary>
    /// Survives ClearCaches, so a rebuilt flattened list starts at the largest size seen so far.
    /// </summary>
    private int _flattenedChildrenCapacityHint;
    private T? _row;
    private bool _groupIsCollapsed;
    private bool _selected;
    private long _mutationVersion;
    private string? _hashCache;
    private string? _hashOverride;
    private string? _leafQualifier;
    private ProjectionKey<TKey> _key;
    private ProjectionKey<TKey>? _keyOverride;

    public ProjectionNode(Func<T, TKey> keyProvider, Func<T, string> keyStringProvider)
    {
        _keyProvider = keyProvider ?? throw new ArgumentNullException(nameof(keyProvider));
        _keyStringProvider = keyStringProvider ?? throw new ArgumentNullException(nameof(keyStringProvider));
    }

    public T? Row
    {
        get => _row;
        set
        {
            // This is a reference check only. Assigning an equal but distinct object still re-keys
            // the node and bumps its version.
            if (ReferenceEquals(_row, value))
                return;

            // Row must be assigned before UpdateKey, which reads it through the key provider for
            // leaves.
            _row = value;
            InvalidateHashCache();
            UpdateKey();
            Touch(cascade: false);
        }
    }

    public bool IsGroup { get; init; }

    public string? GroupName { get; init; }

    public string? GroupValue { get; init; }

    public DisplayColumn<T, TKey>? GroupedOn { get; init; }

    /// <summary>
    /// Gets the group value preserved in the column's value type, taken from the first
    /// non-placeholder descendant that can supply it.
    /// </summary>
    public object? TypedGroupValue
    {
        get
        {
            if (!IsGroup || GroupedOn is null)
                return null;

            // Not cached. Each read walks the subtree depth-first until a non-placeholder leaf, or
            // a nested group on the same column, answers.
            return TryFindTypedValueForColumn(GroupedOn, out var value) ? value : null;
        }
    }

    public ProjectionNode<T, TKey>? ParentRow { get; set; }

    public bool GroupIsCollapsed
    {
        get => _groupIsCollapsed;
        set
        {
            if (_groupIsCollapsed == value)
                return;

            _groupIsCollapsed = value;
            Touch(cascade: false);
        }
    }

    public int GroupDepth { get; set; }

    public GroupPathKey GroupPathKey
    {
        get => _groupPathKey;
        set
        {
            // A null value is stored as GroupPathKey.Empty, so the getter never returns null.
            var normalized = value ?? GroupPathKey.Empty;
            if (_groupPathKey == normalized)
                return;

            _groupPathKey = normalized;

            // Only groups derive their key and hash from the path. Leaf keys are unaffected.
            if (IsGroup)
            {
                InvalidateHashCache();
                UpdateKey();
            }
        }
    }

    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value)
                return;

            _selected = value;
            Touch(cascade: false);
        }
    }

    public bool IsPlaceholder { get; set; }

    [MemberNotNullWhen(true, nameof(Row))]
    public bool IsDataRow => !IsGroup && !IsPlaceholder;

    public int DescendentLeafCount { get; private set; }

    public IReadOnlyList<ProjectionNode<T, TKey>> Children => _children;

    /// <summary>
    /// Returns the children list sorted according to the comparer set via
    /// <see cref="SetChildrenSortComparer"/>. When no comparer is set, returns
    /// <see cref="Children"/> unchanged. The result is cached per node and
    /// invalidated whenever the set of children changes.
    /// </summary>
    public IReadOnlyList<ProjectionNode<T, TKey>> GetSortedChildren()
    {
        if (_childrenSortComparer is null)
            return _children;

        if (_sortedChildren is not null)
            return _sortedChildren;

        // An empty list is returned without caching, so nothing is stored until children exist.
        if (_children.Count == 0)
            return _children;

        // Sorts a copy, so Children keeps insertion order. List.Sort is unstable, so children that
        // compare equal may come out in any order.
        var sorted = new List<ProjectionNode<T, TKey>>(_children);
        sorted.Sort(_childrenSortComparer);
        _sortedChildren = sorted;
        return sorted;
    }

    /// <summary>
    /// Sets the comparer used by <see cref="GetSortedChildren"/>. Passing <c>null</c>
    /// disables the sorted view and restores enumeration order.
    /// </summary>
    public void SetChildrenSortComparer(IComparer<ProjectionNode<T, TKey>>? comparer)
    {
        // Compared by reference, so a new comparer instance with the same ordering still drops the
        // cached list.
        if (ReferenceEquals(_childrenSortComparer, comparer))
            return;

        _childrenSortComparer = comparer;
        _sortedChildren = null;
    }

    /// <summary>
    /// Drops the cached sorted-children list without changing the comparer. Call this
    /// after a node's sort value changes in place so the next enumeration re-sorts.
    /// </summary>
    public void InvalidateSortedChildrenCache() => _sortedChildren = null;

    /// <summary>
    /// Incrementally re-positions a single child inside the cached sorted-children list
    /// without disturbing the rest. Returns <c>true</c> if the reposition kept the
    /// child at a different index (so observers should be notified), <c>false</c> if
    /// the cache was never materialized or the child did not need to move. If the child
    /// is no longer present in the cached list, the cache is dropped so the next
    /// enumeration rebuilds it.
    /// </summary>
    public bool ResortChild(ProjectionNode<T, TKey> child)
    {
        if (_sortedChildren is null || _childrenSortComparer is null)
            return false;

        // The lookup uses the comparer's current view of the child. If its sort value has already
        // moved, the search may miss it, and the cache is then dropped for a full rebuild.
        var previousIndex = FindChildIndexByReference(child);
        if (previousIndex < 0)
        {
            // With the cache dropped, the order may differ on the next enumeration, so a change is
            // reported.
            _sortedChildren = null;
            return true;
        }

        // The child is removed before searching, so the binary search cannot land on the child
        // itself.
        _sortedChildren.RemoveAt(previousIndex);
        var insertionIndex = _sortedChildren.BinarySearch(child, _childrenSortComparer);
        // A non-negative result means an equal-key sibling. Inserting at its index places the
        // child somewhere in that equal run.
        if (insertionIndex < 0)
            insertionIndex = ~insertionIndex;

        _sortedChildren.Insert(insertionIndex, child);
        // Example: keys [1,3,5,7] with the child at index 1 now keyed 6. After removal, the search
        // on [1,5,7] gives ~2, so the child goes to index 2 and true is returned.
        return insertionIndex != previousIndex;
    }

    /// <summary>
    /// Locates a child within the cached sorted list. <see cref="List{T}.BinarySearch"/>
    /// stops at the first index where the comparer equates the probe with an element,
    /// which may not be the exact node we care about when multiple children share a
    /// sort key. Linearly walks the equal run on either side of the binary-search hit
    /// to find the exact reference; falls back to <c>-1</c> if it really isn't there.
    /// </summary>
    private int FindChildIndexByReference(ProjectionNode<T, TKey> child)
    {
        if (_sortedChildren is null || _childrenSortComparer is null)
            return -1;

        var hit = _sortedChildren.BinarySearch(child, _childrenSortComparer);
        if (hit < 0)
            return -1;
        if (ReferenceEquals(_sortedChildren[hit], child))
            return hit;
        // Equal keys sit next to each other in a sorted list, so each walk stops at the first
        // neighbour that compares unequal.
        for (var i = hit - 1; i >= 0; i--)
        {
            if (_childrenSortComparer.Compare(_sortedChildren[i], child) != 0)
                break;
            if (ReferenceEquals(_sortedChildren[i], child))
                return i;
        }
        for (var i = hit + 1; i < _sortedChildren.Count; i++)
        {
            if (_childrenSortComparer.Compare(_sortedChildren[i], child) != 0)
                break;
            if (ReferenceEquals(_sortedChildren[i], child))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Overrides the <see cref="Hash"/> string returned for this node. Used by scroll
    /// placeholders so the viewport sees stable per-page hashes even though
    /// <c>Row</c> is null. Setting a non-null value on a group node also re-keys it
    /// through <see cref="KeyOverride"/> using the override as its group path.
    /// </summary>
    public string? HashOverride
    {
        get => _hashOverride;
        set
        {
            if (string.Equals(_hashOverride, value, StringComparison.Ordinal))
                return;

            _hashOverride = value;

            // Clearing the override drops the leaf hash cache so Hash is recomputed. Any key
            // override set earlier stays.
            if (value is null)
            {
                InvalidateHashCache();
                return;
            }

            // Leaves keep their existing key override. Only groups are re-keyed from the override
            // string.
            _keyOverride = IsGroup
                ? ProjectionKey<TKey>.ForGroup(GroupPathKey.FromPath(value))
                : _keyOverride;
        }
    }

    /// <summary>
    /// Adds a per-leaf qualifier to the <see cref="Hash"/> string and to the leaf
    /// <see cref="ProjectionKey{TKey}"/>. Group nodes ignore this and continue to use
    /// their <see cref="GroupPathKey"/>.
    /// </summary>
    public string? LeafQualifier
    {
        get => _leafQualifier;
        set
        {
            if (string.Equals(_leafQualifier, value, StringComparison.Ordinal))
                return;

            _leafQualifier = value;

            if (!IsGroup)
            {
                InvalidateHashCache();
                UpdateKey();
            }
        }
    }

    public string Hash
    {
        get
        {
            if (_hashOverride is not null)
                return _hashOverride;

            if (IsGroup)
                return _groupPathKey.ToString();

            // Only leaves cache the hash; groups rebuild it from the path on each read. Example:
            // key string "42" with qualifier "b" gives "42|b".
            return _hashCache ??= _leafQualifier is null
                ? _keyStringProvider(Row!)
                : _keyStringProvider(Row!) + "|" + _leafQualifier;
        }
    }

    /// <summary>
    /// Raw key materializers supplied at construction.
    /// </summary>
    internal Func<T, TKey> KeyProvider => _keyProvider;

    internal Func<T, string> KeyStringProvider => _keyStringProvider;

    public ProjectionKey<TKey> Key => _key;

    public ProjectionKey<TKey>? KeyOverride
    {
        get => _keyOverride;
        set
        {
            // Equal non-null values and two nulls are no-ops. Any other change, including to or
            // from null, bumps the version.
            if (_keyOverride.HasValue && value.HasValue && _keyOverride.Value.Equals(value.Value))
                return;

            if (!_keyOverride.HasValue && !value.HasValue)
                return;

            _keyOverride = value;
            Touch(cascade: false);
        }
    }

    /// <summary>
    /// An override wins over the derived key.
    /// </summary>
    public ProjectionKey<TKey> EffectiveKey => _keyOverride ?? _key;

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic on 32-bit platforms, matching the
    /// Interlocked.Increment in Touch.
    /// </summary>
    public long MutationVersion => Interlocked.Read(ref _mutationVersion);

    public void AddChild(ProjectionNode<T, TKey> child)
    {
        _children.Add(child);
        // ClearCaches also runs up through every ancestor, whose flattened lists and group values
        // include this child.
        _sortedChildren = null;
        ClearCaches();

        // Leaf counts are kept only on groups. A non-group parent still clears caches but counts
        // nothing.
        if (!IsGroup)
            return;

        var delta = GetLeafContribution(child);
        if (delta != 0)
            AdjustDescendentLeafCount(delta);
    }

    public void RemoveChild(ProjectionNode<T, TKey> child)
    {
        var contribution = GetLeafContribution(child);

        if (!_children.Remove(child))
            return;

        _sortedChildren = null;
        ClearCaches();

        if (!IsGroup)
            return;

        if (contribution != 0)
            AdjustDescendentLeafCount(-contribution);
    }

    public void SetChildren(List<ProjectionNode<T, TKey>> children)
    {
        var previous = _children;
        var oldContribution = IsGroup ? SumLeafContributions(previous) : 0;

        // The list is adopted, not copied. Later edits to it by the caller skip leaf counting and
        // cache invalidation.
        _children = children;
        _sortedChildren = null;
        ClearCaches();

        if (!IsGroup)
            return;

        var newContribution = SumLeafContributions(children);
        // Example: replacing 3 leaves with one subgroup holding 5 gives a delta of 2, applied here
        // and up the chain.
        var delta = newContribution - oldContribution;

        if (delta != 0)
            AdjustDescendentLeafCount(delta);
    }

    public TValue? GetValue<TValue>(DisplayColumn<T, TKey, TValue> column)
        => GetValue(column, 0);

    /// <summary>
    /// Materializes and caches a typed value for <paramref name="column"/> on this node.
    /// When <paramref name="viewportVersion"/> is non-zero, cached values are reused only
    /// while the version matches; when zero, any cached value of the right type is reused.
    /// </summary>
    public TValue? GetValue<TValue>(DisplayColumn<T, TKey, TValue> column, long viewportVersion)
    {
        if (column is null)
            throw new ArgumentNullException(nameof(column));

        // Only group values are cached on the node. Leaf values go straight to the column on every
        // call.
        if (IsGroup)
        {
            var entry = GetValueEntry(column, viewportVersion);
            if (!entry.TryGetValue<TValue>(out var value))
                throw new InvalidOperationException($"Cached group value for column '{column.ColumnHeader}' is incompatible with '{typeof(TValue)}'.");

            return value;
        }

        return column.GetValue(this, viewportVersion);
    }

    /// <summary>
    /// The entry is stamped with the requested version. Example: an entry stored for version 0 does
    /// not satisfy a later request for 7 and is replaced, while one stored for 7 satisfies a
    /// request for 0.
    /// </summary>
    internal IColumnValueCacheEntry GetValueEntry<TValue>(DisplayColumn<T, TKey, TValue> column, long viewportVersion)
    {
        // Fast path: return an existing entry without allocating when the cached version matches.
        lock (_cacheLock)
        {
            if (_cachedValues.TryGetEntry(column, viewportVersion, out var existing))
                return existing;
        }

        // Slow path: compute the value outside the lock to avoid holding it during user Func evaluation.
        // Under a rare double-compute race, the first-stored entry wins and the duplicate result is discarded.
        var computed = new ColumnValueCacheEntry<TValue>(column.GetValue(this, viewportVersion), viewportVersion);
        lock (_cacheLock)
        {
            if (_cachedValues.TryGetEntry(column, viewportVersion, out var raced))
                return raced;

            _cachedValues.SetEntry(column, computed);
        }

        return computed;
    }

    public Sentiment GetSentiment<TValue>(DisplayColumn<T, TKey, TValue> column)
    {
        if (column is null)
            throw new ArgumentNullException(nameof(column));

        return column.GetSentiment(this);
    }

    public Sentiment GetSentiment(DisplayColumn<T, TKey> column)
    {
        if (column is null)
            throw new ArgumentNullException(nameof(column));

        return column.GetSentiment(this);
    }

    public List<T> FlattenChildren()
    {
        // Returns the cached list itself, so callers must not modify it.
        if (_children.Count == 0)
            return _flattenedChildren ??= [];

        var existing = _flattenedChildren;
        // A cached empty list is not trusted while children exist, and is rebuilt.
        if (existing is { Count: > 0 })
            return existing;

        var flattened = new List<T>(_flattenedChildrenCapacityHint > 0
            ? _flattenedChildrenCapacityHint
            : Math.Max(4, _children.Count));

        foreach (var child in _children)
        {
            // Nested groups contribute their own cached flattened lists, copied in.
            if (child.IsGroup)
                flattened.AddRange(child.FlattenChildren());
            else
                flattened.Add(child.Row!);
        }

        _flattenedChildren = flattened;
        _flattenedChildrenCapacityHint = Math.Max(_flattenedChildrenCapacityHint, flattened.Count);

        return flattened;
    }

    public void ClearCaches()
    {
        lock (_cacheLock)
        {
            _cachedValues.Clear();
        }

        var flattened = _flattenedChildren;
        // The hint is taken before the list is dropped, so the next FlattenChildren can presize.
        if (flattened is not null)
            _flattenedChildrenCapacityHint = Math.Max(_flattenedChildrenCapacityHint, flattened.Count);

        _flattenedChildren = null;
        InvalidateHashCache();
        Touch(cascade: false);
        // Recurses to the root, bumping each ancestor's MutationVersion. The sorted-children cache
        // is not cleared here.
        ParentRow?.ClearCaches();
    }

    private void Touch(bool cascade)
    {
        // Interlocked, so MutationVersion readers on other threads see whole increments.
        Interlocked.Increment(ref _mutationVersion);

        if (cascade && ParentRow is not null)
            ParentRow.Touch(cascade: true);
    }

    private void InvalidateHashCache()
    {
        // Groups never fill _hashCache; their Hash comes from the path.
        if (IsGroup)
            return;

        _hashCache = null;
    }

    private void UpdateKey()
    {
        // Not recomputed lazily. This must run after Row, LeafQualifier or the group path changes.
        _key = IsGroup
            ? ProjectionKey<TKey>.ForGroup(_groupPathKey)
            : ProjectionKey<TKey>.ForLeaf(_keyProvider(Row!), _leafQualifier);
    }

    /// <summary>
    /// Returns the materialized group-key value for the requested column when it matches
    /// this group's grouping column.
    /// </summary>
    public bool TryGetGroupKeyValue<TValue>(DisplayColumn<T, TKey, TValue> column, out TValue? value)
    {
        if (column is null)
            throw new ArgumentNullException(nameof(column));

        if (!IsGroup || !ReferenceEquals(GroupedOn, column))
        {
            value = default;
            return false;
        }

        if (TypedGroupValue is TValue typed)
        {
            value = typed;
            return true;
        }

        // The grouping column matched, so true is returned even when no typed value was found,
        // with value left at default.
        value = default;
        return true;
    }

    /// <summary>
    /// Returns the display value for this node in the context of the active grouping level.
    /// </summary>
    public TValue? GetProjectedValue<TValue>(DisplayColumn<T, TKey, TValue> column)
    {
        if (column is null)
            throw new ArgumentNullException(nameof(column));

        if (!IsGroup)
            return GetValue(column);

        // The grouping column shows the group key. Other columns show the group's own cached
        // value.
        if (ReferenceEquals(GroupedOn, column))
        {
            if (TryGetGroupKeyValue(column, out var groupValue))
                return groupValue;

            return default;
        }

        return GetValue(column);
    }

    internal static object? GetGroupColumnValue(DisplayColumn<T, TKey> column, T? row)
    {
        if (column is null)
            throw new ArgumentNullException(nameof(column));

        // A null row yields null without calling the column.
        return row is null ? null : column.GetValueObject(row);
    }

    private static bool TryGetTypedGroupValueFromChild(ProjectionNode<T, TKey> group, ProjectionNode<T, TKey> child, out object? value)
    {
        value = null;

        if (group.GroupedOn is null)
            return false;

        if (child.IsPlaceholder)
            return false;

        var column = group.GroupedOn;

        if (!child.IsGroup)
        {
            value = GetGroupColumnValue(column, child.Row);
            return true;
        }

        if (ReferenceEquals(child.GroupedOn, column))
        {
            value = child.TypedGroupValue;
            return true;
        }

        return child.TryFindTypedValueForColumn(column, out value);
    }

    private static int SumLeafContributions(IEnumerable<ProjectionNode<T, TKey>> projections)
    {
        var total = 0;

        foreach (var projection in projections)
            total += GetLeafContribution(projection);

        return total;
    }

    private static int GetLeafContribution(ProjectionNode<T, TKey>? projection)
    {
        if (projection is null)
            return 0;

        // Anything that is not a group, placeholders included, counts as one leaf. A group counts
        // its descendants.
        return projection.IsGroup ? projection.DescendentLeafCount : 1;
    }

    private void AdjustDescendentLeafCount(int delta)
    {
        if (delta == 0 || !IsGroup)
            return;

        // Clamped at zero, and only the applied change travels up. Example: a count of 2 with
        // delta -5 becomes 0, and parents receive -2.
        var updated = Math.Max(0, DescendentLeafCount + delta);
        var actualDelta = updated - DescendentLeafCount;
        if (actualDelta == 0)
            return;

        DescendentLeafCount = updated;
        Touch(cascade: false);

        ParentRow?.AdjustDescendentLeafCount(actualDelta);
    }

    /// <summary>
    /// Depth-first. The first non-placeholder leaf answers, even if its value is null.
    /// </summary>
    private bool TryFindTypedValueForColumn(DisplayColumn<T, TKey> column, out object? value)
    {
        foreach (var child in _children)
        {
            if (child.IsPlaceholder)
                continue;

            if (!child.IsGroup)
            {
                value = GetGroupColumnValue(column, child.Row);
                return true;
            }

            if (ReferenceEquals(child.GroupedOn, column))
            {
                value = child.TypedGroupValue;
                return true;
            }

            if (child.TryFindTypedValueForColumn(column, out value))
                return true;
        }

        value = null;
        return false;
    }
}
