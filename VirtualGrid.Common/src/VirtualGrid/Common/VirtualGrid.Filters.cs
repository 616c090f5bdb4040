using System;
using System.Reactive;
using System.Reactive.Linq;

namespace VirtualGrid.Common;

/// <summary>
/// Each method checks the grid for null before changing it and returns the same instance, so calls
/// can be chained.
/// </summary>
public static class VirtualGridFilterExtensions
{
    /// <summary>
    /// Adds (or replaces) a single client-side filter predicate.
    /// </summary>

    public static VirtualGrid<T, TKey,TRow> WithFilter<T, TKey,TRow>(
        this VirtualGrid<T, TKey,TRow> grid,
        Func<T, bool> predicate,
        IObservable<Unit>? reapplySignals = null)
        where T:class
        where TRow : VirtualizedRowViewModel<T, TKey>
    {
        if (grid == null)
            throw new ArgumentNullException(nameof(grid));

        if (predicate == null)
            throw new ArgumentNullException(nameof(predicate));

        // Replace any existing filters with this single filter.
        grid.AddFilters(new[] { new VirtualGrid<T, TKey,TRow>.FilterDefinition(predicate, reapplySignals) });
        return grid;
    }

    /// <summary>
    /// Adds (or replaces) multiple client-side filter predicates.
    /// All predicates must pass for a row to be visible (AND semantics).
    /// </summary>
    public static VirtualGrid<T, TKey, TRow> WithFilters<T, TKey, TRow>(
        this VirtualGrid<T, TKey, TRow> grid,
        params Func<T, bool>[] predicates)
        where T:class
        where TRow : VirtualizedRowViewModel<T, TKey>
    {
        if (grid == null)
            throw new ArgumentNullException(nameof(grid));

        // An explicit null array is treated like an empty one. Both clear the filters through
        // AddFilters with an empty set rather than through ClearFilters.
        if (predicates == null || predicates.Length == 0)
        {
            // Convenience: calling with no predicates clears filters.
            grid.AddFilters(Array.Empty<VirtualGrid<T, TKey,TRow>.FilterDefinition>());
            return grid;
        }

        // The whole array is built before AddFilters runs. A null predicate at any index throws
        // while the grid's existing filters are still untouched, so a partial set is never
        // applied.
        var filterDefs = new VirtualGrid<T, TKey,TRow>.FilterDefinition[predicates.Length];
        for (var i = 0; i < predicates.Length; i++)
        {
            var predicate = predicates[i]
                ?? throw new ArgumentNullException(nameof(predicates), "Predicate cannot be null.");
            // No reapply signal is attached here. To pass signals, use the FilterDefinition
            // overload.
            filterDefs[i] = new VirtualGrid<T, TKey,TRow>.FilterDefinition(predicate, null);
        }

        grid.AddFilters(filterDefs);
        return grid;
    }

    /// <summary>
    /// Adds (or replaces) multiple client-side filter definitions.
    /// All filters must pass for a row to be visible (AND semantics).
    /// </summary>
    public static VirtualGrid<T, TKey,TRow> WithFilters<T, TKey,TRow>(
        this VirtualGrid<T, TKey,TRow> grid,
        params VirtualGrid<T, TKey,TRow>.FilterDefinition[] filters)
        where T:class
        where TRow : VirtualizedRowViewModel<T, TKey>
    {
        if (grid == null)
            throw new ArgumentNullException(nameof(grid));

        // Unlike the predicate overload, this passes the array straight through without checking
        // it. Null, empty or null-element input is whatever AddFilters makes of it.
        grid.AddFilters(filters);
        return grid;
    }

    /// <summary>
    /// Clears all client-side filters and returns the grid to the unfiltered state.
    /// </summary>
    
    public static VirtualGrid<T, TKey,TRow> WithoutFilters<T, TKey,TRow>(
        this VirtualGrid<T, TKey,TRow> grid)
        where T:class
        where TRow : VirtualizedRowViewModel<T, TKey>
    {
        if (grid == null)
            throw new ArgumentNullException(nameof(grid));

        // This goes through ClearFilters, not through AddFilters with an empty array as
        // WithFilters does.
        grid.ClearFilters();
        return grid;
    }

    /// <summary>
    /// Sets prefilter predicates, replacing any existing prefilters.
    /// </summary>
    

    public static VirtualGrid<T, TKey,TRow> WithPrefilters<T, TKey,TRow>(
        this VirtualGrid<T, TKey,TRow> grid,
        params Func<T, bool>[] prefilters)
        where T:class
        where TRow : VirtualizedRowViewModel<T, TKey>
    {
        if (grid == null)
            throw new ArgumentNullException(nameof(grid));
        // The array is passed unchecked, so null or empty input reaches SetPrefilters as is.
        grid.SetPrefilters(prefilters);
        return grid;
    }

    /// <summary>
    /// Sets a single prefilter predicate, replacing any existing prefilter.
    /// </summary>
    
    public static VirtualGrid<T, TKey,TRow> WithPrefilter<T, TKey,TRow>(
        this VirtualGrid<T, TKey,TRow> grid,
        Func<T, bool> prefilter)
        where T:class
        where TRow : VirtualizedRowViewModel<T, TKey>
    {
        if (grid == null)
            throw new ArgumentNullException(nameof(grid));

        if (prefilter == null)
            throw new ArgumentNullException(nameof(prefilter));

        // Wrapping the predicate in a one-element array replaces the whole prefilter set rather
        // than adding to it.
        grid.SetPrefilters(new[] { prefilter });
        return grid;
    }

    /// <summary>
    /// Clears any configured prefilters.
    /// </summary>
    
    public static VirtualGrid<T, TKey,TRow> WithoutPrefilters<T, TKey,TRow>(
        this VirtualGrid<T, TKey,TRow> grid)
        where T:class
        where TRow : VirtualizedRowViewModel<T, TKey>
    {
        if (grid == null)
            throw new ArgumentNullException(nameof(grid));

        grid.ClearPrefilters();
        return grid;
    }
}
