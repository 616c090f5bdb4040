/*
 * Checks the rules beneath the grid jobs on the seed trades: a prefilter sits under the filters,
 * and filters add up. A level's collapsed state reaches new groups and survives a pipeline
 * rebuild, and emptied groups disappear. AggregationHelpers falls back to defaults, and
 * unsupported setups throw.
 */
using System.ComponentModel;
using System.Reactive.Concurrency;
using DynamicData;
using VirtualGrid.Common;
using static VirtualGrid.Common.Tests.Trades;

namespace VirtualGrid.Common.Tests;

/// <summary>
/// The rules the jobs rest on.
/// </summary>
public class GridRuleTests
{
    [Fact]
    public void Prefilters_bound_the_source_and_filters_add_up_on_top()
    {
        var (_, grid) = Create();
        grid.SetSortDescriptors([(Qty, ListSortDirection.Ascending)]);
        // The prefilter drops trade 2 (Qty 1). Both filters then apply, leaving the venue A trade
        // under 5, which is trade 3.
        grid.WithPrefilter(t => t.Qty > 1m);
        grid.SetFilter(t => t.Venue == "A");
        grid.SetFilter(t => t.Qty < 5m);
        WaitForRows(grid, "3");

        // ClearFilters removes only the filters, so trades 3, 1 and 4 remain in ascending Qty.
        // ClearPrefilters then brings back trade 2.
        grid.ClearFilters();
        WaitForRows(grid, "3 1 4");

        grid.ClearPrefilters();
        WaitForRows(grid, "2 3 1 4");
    }

    [Fact]
    public void Level_state_collapses_its_groups_until_a_toggle_lifts_it()
    {
        var (cache, grid) = Create();
        var levelEvents = new List<GroupLevelStateChangedEventArgs>();
        grid.GroupLevelStateChanged += (_, e) => { lock (levelEvents) levelEvents.Add(e); };
        grid.SetGrouping([Venue]);
        WaitForRows(grid, "[A] 1 3 [B] 2 4");

        // Collapsing level 0 also covers groups that appear later, such as C for the new trade 5.
        grid.SetGroupLevelState(0, isExpanded: false);
        WaitForRows(grid, "[A] [B]");
        cache.AddOrUpdate(new Trade(5, "C", 1m));
        WaitForRows(grid, "[A] [B] [C]");

        // Toggling A expands only that group, while a path with no group returns false.
        Assert.True(grid.ToggleGroup(GroupPathKey.FromPath("A")));
        WaitForRows(grid, "[A] 1 3 [B] [C]");
        Assert.False(grid.ToggleGroup(GroupPathKey.FromPath("D")));

        // A pipeline rebuild keeps each group's state.
        grid.SetSortDescriptors([(Qty, ListSortDirection.Descending)]);
        WaitForRows(grid, "[A] 1 3 [B] [C]");

        // The two level events come from the collapse and from the toggle of A; the list is locked
        // because events may arrive on another thread.
        WaitFor(() => levelEvents.Count == 2);
        Assert.Equal([new(0, false), new(0, true, false)], levelEvents);
    }

    [Fact]
    public void Emptied_groups_leave_and_empty_values_aggregate_to_default()
    {
        var (cache, grid) = Create();
        grid.SetGrouping([Venue]);
        WaitForRows(grid, "[A] 1 3 [B] 2 4");

        // Removing both venue B trades empties group B, which then leaves the published rows.
        cache.Remove([2, 4]);
        WaitForRows(grid, "[A] 1 3");

        // Empty inputs and all-null values aggregate to the type's default, which is 0 for
        // decimal. Differing strings give an empty string, and differing bools give null.
        Assert.Equal(0m, AggregationHelpers.Aggregate(Enumerable.Empty<decimal>()));
        Assert.Equal(0m, AggregationHelpers.Aggregate(new decimal?[] { null, null }));
        Assert.Equal(default, AggregationHelpers.Aggregate(Enumerable.Empty<DateTime>()));
        Assert.Equal("", AggregationHelpers.Aggregate(new[] { "a", "b" }));
        Assert.Null(AggregationHelpers.Aggregate(new bool?[] { true, false }));
    }

    /// <summary>
    /// A row view model type with no members of its own, used by the custom grid below.
    /// </summary>
    public sealed class TradeRow : VirtualizedRowViewModel<Trade, int>;

    [Fact]
    public void Invalid_setups_are_refused()
    {
        var (_, grid) = Create();
        // Both columns yield collections, an array and a List. Grouping by the pair is refused
        // with NotSupportedException.
        var tags = new DisplayColumn<Trade, int, string[]>("Tags", t => [t.Venue]) { AllowGroupBy = true };
        var books = new DisplayColumn<Trade, int, List<string>>("Books", t => [t.Venue]) { AllowGroupBy = true };
        grid.SetDisplayColumns([Venue, tags, books]);
        Assert.Throws<NotSupportedException>(() => grid.SetGrouping([tags, books]));

        // A null predicate among the filters is refused with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => grid.WithFilters(t => false, null!));

        var cache = new SourceCache<Trade, int>(t => t.Id);
        cache.AddOrUpdate(new Trade(1, "A", 1m));
        // These options set no RowViewModelFactory for TradeRow. The row count still reaches 1,
        // but reading the row throws InvalidOperationException.
        using var custom = new VirtualGrid<Trade, int, TradeRow>(
            cache,
            t => t.Id,
            virtualizingOptions: new VirtualizingRowCollectionOptions<Trade, int, TradeRow> { NotificationScheduler = Scheduler.Immediate });
        custom.Connect();
        WaitFor(() => custom.Rows.Count == 1);
        Assert.Throws<InvalidOperationException>(() => custom.Rows[0]);
    }
}
