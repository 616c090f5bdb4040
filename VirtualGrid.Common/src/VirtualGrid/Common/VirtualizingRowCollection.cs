/*
 * Holds the public stats record, an internal viewport descriptor and the option types for the
 * virtualizing row collection. The options carry paging and concurrency settings plus delegate
 * hooks. By default, hydration hands back the same rows, placeholders come from AsPlaceholder, and
 * row view models are built only for the default row type. The two-parameter subclasses fix the
 * row type to VirtualizedRowViewModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;

namespace VirtualGrid.Common;

/// <summary>
/// Snapshot of materialization stats.
/// </summary>
public readonly record struct VirtualizingRowCollectionMaterializationStats(
    int MaterializedRowCount,
    int HydratedRowCount,
    int TrackedPageCount,
    int LoadingPageCount,
    int LoadedPageCount,
    int TotalPageCount,
    int LogicalCount,
    int FocusPageIndex);

internal readonly record struct MaterializedViewportInfo(
    int LogicalCount,
    IReadOnlyList<(int Start, int Count)> MaterializedRanges,
    int PageSize)
{
    /// <summary>
    /// Whether the index lies within one of the materialized ranges
    /// </summary>
    public bool IsRowMaterialized(int index)
    {
        foreach (var (start, count) in MaterializedRanges)
        {
            // Ranges are half-open: start 10 with count 5 covers indexes 10 through 14, so index
            // 15 is not materialized.
            if (index >= start && index < start + count)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Get the highest materialized index
    /// </summary>
    public int GetMaxMaterializedIndex()
    {
        // With no ranges the result is 0.
        if (MaterializedRanges.Count == 0) return 0;
        int max = 0;
        foreach (var (start, count) in MaterializedRanges)
        {
            // Yields the exclusive end rather than the last index: ranges (0,20) and (40,20) give
            // 60, one past the highest materialized row, 59.
            max = Math.Max(max, start + count);
        }
        return max;
    }
}

/// <summary>
/// Fixes TRow to VirtualizedRowViewModel so callers supply only T and TKey; options, including
/// null, go straight to the base constructor.
/// </summary>
public sealed class VirtualizingRowCollection<T, TKey> : VirtualizingRowCollection<T, TKey, VirtualizedRowViewModel<T, TKey>>
        where T : class
    {
        public VirtualizingRowCollection(VirtualizingRowCollectionOptions<T, TKey>? options = null)
            : base(options)
        {
        }
    }

public sealed class VirtualizingRowCollectionOptions<T, TKey>
    : VirtualizingRowCollectionOptions<T, TKey, VirtualizedRowViewModel<T, TKey>>
    where T : class
{
}

/// <summary>
/// Configuration options for the virtualizing row collection.
/// </summary>
public class VirtualizingRowCollectionOptions<T, TKey, TRow> where T : class where TRow : VirtualizedRowViewModel<T, TKey>
{
    private static RowPresentation<T, TKey> DefaultPlaceholderFactory(RowPresentation<T, TKey> source) => source.AsPlaceholder();

    /// <summary>
    /// Completes synchronously and returns the input list unchanged, ignoring the cancellation
    /// token.
    /// </summary>
    private static Task<IReadOnlyList<RowPresentation<T, TKey>>> DefaultPageHydrator(
        IReadOnlyList<RowPresentation<T, TKey>> rows,
        CancellationToken ct) => Task.FromResult(rows);

    private static TRow DefaultRowViewModelFactory(RowPresentation<T, TKey> presentation)
    {
        // The exact-type test means any subclass used as TRow falls through to the exception, so
        // such callers must set RowViewModelFactory; the cast goes through object because the
        // concrete type cannot convert to TRow directly.
        if (typeof(TRow) == typeof(VirtualizedRowViewModel<T, TKey>))
        {
            return (TRow)(object)new DefaultVirtualizedRowViewModel<T, TKey>();
        }

        throw new InvalidOperationException(
            $"RowViewModelFactory must be provided for row type {typeof(TRow)}.");
    }

    /// <summary>
    /// Defaults are 20 rows per page, a focus radius of 1, two concurrent page loads and a
    /// 30-second inactivity timeout.
    /// </summary>
    public int PageSize { get; init; } = 20;
    public int FocusPageRadius { get; init; } = 1;
    public int MaxConcurrentPageLoads { get; init; } = 2;
    public IScheduler NotificationScheduler { get; init; } = Scheduler.Default;
    public TimeSpan PageInactivityTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public Func<RowPresentation<T, TKey>, RowPresentation<T, TKey>> PlaceholderFactory { get; init; } = DefaultPlaceholderFactory;

    public Func<IReadOnlyList<RowPresentation<T, TKey>>, CancellationToken, Task<IReadOnlyList<RowPresentation<T, TKey>>>> PageHydrator
    {
        get;
        init;
    } = DefaultPageHydrator;

    public Func<RowPresentation<T, TKey>, TRow> RowViewModelFactory { get; init; } = DefaultRowViewModelFactory;

    public int MaxTrackedPages { get; init; } = 0;

    /// <summary>
    /// Both sinks are optional and stay null unless set.
    /// </summary>
    public Action<VirtualizingRowCollection<T, TKey, TRow>.DiagnosticsSnapshot>? DiagnosticsSink { get; init; }
    public Action<string>? TraceSink { get; init; }
}
