/*
 * A typed display column that reads a TValue from each row through a getter delegate and turns it
 * into group keys, group values, sort order and sentiment. Data rows use the getter directly.
 * Group nodes either fold their flattened child rows through Aggregation or AggregationHelpers, or
 * show the group key when they are grouped on this column. Projected values and comparisons go
 * through per-version cache entries on ProjectionNode, and Compare throws if an entry does not
 * hold a TValue. Sentiment calls wrap the node in a RowPresentation, so the calculator sees the
 * same projected value a cell would.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VirtualGrid.Common;

public class DisplayColumn<T, TKey, TValue> : DisplayColumn<T, TKey>
    where T : class
{
    /// <summary>
    /// Used only when _supportsDefaultComparison is true; otherwise CompareValues falls back to
    /// EnumComparer or to string ordering.
    /// </summary>
    private static readonly Comparer<TValue> DefaultComparer = Comparer<TValue>.Default;
    private readonly Func<T, TValue> _valueGetter;
    /// <summary>
    /// Taken from the constructor argument, or inferred from whether TValue implements IComparable;
    /// when false and no EnumComparer is set, values are compared as ordinal invariant-culture
    /// strings.
    /// </summary>
    private readonly bool _supportsDefaultComparison;

    public override Type ValueType => typeof(TValue);
    /// <summary>
    /// When this is false and Aggregation is null, group rows get default instead of an aggregated
    /// value.
    /// </summary>
    public bool Aggregate { get; set; } = true;

    public Func<IEnumerable<TValue>, TValue>? Aggregation { get; set; }
    public Func<T, string>? GroupKeySelector { get; set; }
    public bool IsEnum { get; init; }
    public Comparison<TValue>? EnumComparer { get; init; }
    /// <summary>
    /// True for collection values such as List&lt;string&gt; or string[], so one row can land in
    /// several groups through GetGroupKeysCore; an int or string column is single-keyed.
    /// </summary>
    public override bool SupportsMultipleGroupKeys =>
        typeof(TValue) != typeof(string) &&
        typeof(IEnumerable<string>).IsAssignableFrom(typeof(TValue));

    public Func<DisplayColumn<T, TKey, TValue>, RowPresentation<T, TKey>, TValue, Sentiment>? SentimentCalculator { get; set; }

    public DisplayColumn(string memberPath, Func<T, TValue> valueGetter, bool? supportsDefaultComparison = null)
        : base(memberPath)
    {
        _valueGetter = valueGetter ?? throw new ArgumentNullException(nameof(valueGetter));
        // A null argument means the comparison capability is inferred from TValue itself.
        _supportsDefaultComparison = supportsDefaultComparison ?? GetDefaultSupportsDefaultComparison();
    }

    public TValue GetValue(T row) => _valueGetter(row);

    public TValue GetValue(RowPresentation<T, TKey> row) =>
        row.GetProjectedValue(this);

    internal TValue GetValue(ProjectionNode<T, TKey> projection) =>
        GetValue(projection, viewportVersion: 0);

    /// <summary>
    /// Data rows read the getter directly. Groups run the getter over every row from
    /// FlattenChildren and fold the results with the custom Aggregation, or with
    /// AggregationHelpers.Aggregate if none is set. Any other node kind yields default.
    /// </summary>
    internal TValue GetValue(ProjectionNode<T, TKey> projection, long viewportVersion)
    {
        if (projection.IsDataRow)
        {
            return _valueGetter(projection.Row!);
        }

        if (projection.IsGroup)
        {
            // Only when no custom aggregation exists and default aggregation is switched off does
            // a group carry no value.
            if (Aggregation is null && !Aggregate)
            {
                return default!;
            }

            var values = projection
                .FlattenChildren()
                .Select(_valueGetter);
            return Aggregation is not null
                ? Aggregation(values)
                : AggregationHelpers.Aggregate(values);
        }

        return default!;
    }

    /// <summary>
    /// A group keyed on this column shows its key, not an aggregate of its rows. Multi-key columns
    /// show the GroupValue text, because a TValue collection cannot stand for a single key. A
    /// failed key lookup gives null. Every other case goes through the cached projected value.
    /// </summary>
    internal override object? GetProjectedValueObject(
        ProjectionNode<T, TKey> projection,
        long viewportVersion)
    {
        ArgumentNullException.ThrowIfNull(projection);

        if (projection.IsGroup)
        {
            if (ReferenceEquals(projection.GroupedOn, this))
            {
                if (SupportsMultipleGroupKeys &&
                    typeof(TValue) != typeof(string))
                {
                    return projection.GroupValue ?? string.Empty;
                }

                return projection.TryGetGroupKeyValue<TValue>(
                    this,
                    out var groupKeyValue)
                    ? groupKeyValue
                    : null;
            }

            return projection.GetValue<TValue>(this, viewportVersion);
        }

        return projection.GetValue<TValue>(this, viewportVersion);
    }

    public override Sentiment GetSentiment(T row)
    {
        if (SentimentCalculator is null)
        {
            return Sentiment.Neutral;
        }

        // Sentiment on a bare row needs a presentation, so the row is wrapped in a throwaway node
        // with placeholder key and group selectors, no columns and version 0.
        var projection = new ProjectionNode<T, TKey>(_ => default!, _ => string.Empty)
        {
            Row = row
        };
        var presentation = new RowPresentation<T, TKey>(
            projection,
            Array.Empty<DisplayColumn<T, TKey>>(),
            0);
        var accessor = _valueGetter(row);

        return SentimentCalculator(this, presentation, accessor);
    }

    /// <summary>
    /// Data rows pass the raw getter value. Groups build a presentation whose only column is this
    /// one, so the calculator receives the aggregated or group-key value. Nodes that are neither
    /// data rows nor groups are Neutral.
    /// </summary>
    internal override Sentiment GetSentiment(ProjectionNode<T, TKey> projection)
    {
        if (SentimentCalculator is null)
        {
            return Sentiment.Neutral;
        }

        if (projection.IsDataRow)
        {
            var presentation = new RowPresentation<T, TKey>(
                projection,
                Array.Empty<DisplayColumn<T, TKey>>(),
                projection.MutationVersion);
            var value = _valueGetter(projection.Row!);
            return SentimentCalculator(this, presentation, value);
        }

        if (!projection.IsGroup)
        {
            return Sentiment.Neutral;
        }

        var columnsAccessor = new DisplayColumn<T, TKey>[] { this };
        var groupPresentation = new RowPresentation<T, TKey>(
            projection,
            columnsAccessor,
            projection.MutationVersion);
        var groupedValue = groupPresentation.GetProjectedValue(this);
        return SentimentCalculator(this, groupPresentation, groupedValue);
    }

    internal override Sentiment GetSentiment(RowPresentation<T, TKey> presentation)
    {
        if (SentimentCalculator is null)
        {
            return Sentiment.Neutral;
        }

        var accessor = presentation.GetProjectedValue(this);
        return SentimentCalculator(this, presentation, accessor);
    }

    /// <summary>
    /// Mirrors GetProjectedValueObject but returns a cache entry tagged with generation. A
    /// multi-key grouping stores a string entry rather than a TValue entry, and a failed key lookup
    /// stores default instead of null.
    /// </summary>
    internal override IColumnValueCacheEntry CaptureProjectedValue(
        ProjectionNode<T, TKey> projection,
        long generation)
    {
        if (!ReferenceEquals(projection.GroupedOn, this))
        {
            return projection.GetValueEntry<TValue>(this, generation);
        }

        if (SupportsMultipleGroupKeys &&
            typeof(TValue) != typeof(string))
        {
            return new ColumnValueCacheEntry<string>(projection.GroupValue ?? string.Empty, generation);
        }

        if (!projection.TryGetGroupKeyValue<TValue>(this, out var groupKeyValue))
        {
            groupKeyValue = default!;
        }

        return new ColumnValueCacheEntry<TValue>(groupKeyValue, generation);
    }

    /// <summary>
    /// A non-blank GroupKeySelector result wins. Otherwise null becomes "Other", and a non-blank
    /// string is used as is. IFormattable values use the invariant culture, so 1234.5 gives
    /// "1234.5" on any machine. A blank string is not IFormattable, so it falls through to ToString
    /// and stays blank.
    /// </summary>
    protected override string GetGroupKeyCore(T row)
    {
        var selected = GroupKeySelector?.Invoke(row);
        if (!string.IsNullOrWhiteSpace(selected))
        {
            return selected;
        }

        var value = GetValue(row);
        return value switch
        {
            null => "Other",
            string s when !string.IsNullOrWhiteSpace(s) => s,
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "Other"
        };
    }

    /// <summary>
    /// A collection value yields each element as its own key. A null or non-collection value falls
    /// back to the base single-key behaviour.
    /// </summary>
    protected override IEnumerable<string> GetGroupKeysCore(T row)
    {
        if (typeof(TValue) != typeof(string) &&
            GetValue(row) is IEnumerable<string> keys)
        {
            return keys;
        }

        return base.GetGroupKeysCore(row);
    }

    internal override int Compare(
        ProjectionNode<T, TKey> left,
        ProjectionNode<T, TKey> right,
        long viewportVersion)
    {
        // Two groups both keyed on this column sort by ordinal key text, so "B" sorts before "a".
        if (left.IsGroup &&
            right.IsGroup &&
            ReferenceEquals(left.GroupedOn, this) &&
            ReferenceEquals(right.GroupedOn, this))
        {
            return string.CompareOrdinal(
                left.GroupValue ?? string.Empty,
                right.GroupValue ?? string.Empty);
        }

        var leftCache = left.GetValueEntry<TValue>(this, viewportVersion);
        var rightCache = right.GetValueEntry<TValue>(this, viewportVersion);
        // Both cache entries must yield a TValue; a mismatched entry type is an error, not a
        // silent misorder.
        if (!leftCache.TryGetValue(out TValue? leftValue) ||
            !rightCache.TryGetValue(out TValue? rightValue))
        {
            throw new InvalidOperationException(
                $"Cached sort value for column '{ColumnHeader}' is incompatible with '{typeof(TValue)}'.");
        }

        return CompareValues(leftValue!, rightValue!);
    }

    /// <summary>
    /// Nulls sort first, then EnumComparer, then the default comparer, and last ordinal invariant
    /// strings. Under the string fallback, 10 sorts before 9 because "10" &lt; "9".
    /// </summary>
    private int CompareValues(TValue? left, TValue? right)
    {
        if (left is null)
        {
            return right is null ? 0 : -1;
        }

        if (right is null)
        {
            return 1;
        }

        if (EnumComparer is not null)
        {
            return EnumComparer(left, right);
        }

        if (_supportsDefaultComparison)
        {
            return DefaultComparer.Compare(left, right);
        }

        var leftString = Convert.ToString(left, CultureInfo.InvariantCulture) ?? string.Empty;
        var rightString = Convert.ToString(right, CultureInfo.InvariantCulture) ?? string.Empty;
        return string.CompareOrdinal(leftString, rightString);
    }

    private static bool GetDefaultSupportsDefaultComparison()
    {
        var valueType = typeof(TValue);
        // Nullable types are unwrapped, so int? counts as comparable just like int.
        var underlyingType = Nullable.GetUnderlyingType(valueType);
        if (underlyingType is not null)
        {
            valueType = underlyingType;
        }

        return typeof(IComparable).IsAssignableFrom(valueType) ||
               typeof(IComparable<>).MakeGenericType(valueType).IsAssignableFrom(valueType);
    }

    public override object? GetValueObject(T row) => GetValue(row);

    public override TResult Accept<TResult>(IDisplayColumnVisitor<T, TKey, TResult> visitor)
    {
        ArgumentNullException.ThrowIfNull(visitor);

        return visitor.Visit(this);
    }

    /// <summary>
    /// Returns the registered accessor when it has either accepted shape, and null when none is
    /// registered. Any other delegate type throws ArgumentException naming both accepted types.
    /// </summary>
    public System.Func<TRowViewModel, TValue>? GetViewModelAccessorDelegate<TRowViewModel>()
    {
        if (ViewModelAccessorDelegate is System.Func<TRowViewModel, TValue> exact)
        {
            return exact;
        }

        if (ViewModelAccessorDelegate is System.Func<TRowViewModel, TValue?> nonNullable)
        {
            return vm => nonNullable(vm)!;
        }

        if (ViewModelAccessorDelegate is null)
        {
            return null;
        }

        throw new ArgumentException(
            $"The registered delegate for column '{ColumnHeader}' has type '{ViewModelAccessorDelegate.GetType()}', " +
            $"but expected '{typeof(System.Func<TRowViewModel, TValue>)}' or '{typeof(System.Func<TRowViewModel, TValue?>)}'.",
            nameof(ViewModelAccessorDelegate));
    }
}
