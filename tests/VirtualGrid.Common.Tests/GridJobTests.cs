/*
 * Exercises each job of VirtualGrid<Trade, int> on the four seed trades from Trades.Create:
 * filtering, sorting, grouping with aggregates, paged row creation with hydration, selection and
 * export. Each test changes the grid or its source cache. It then waits, through WaitForRows or
 * WaitFor, until the published rows match. Each test gets its own cache and grid, so no state
 * carries over between them.
 */
using System.ComponentModel;
using System.Reactive.Concurrency;
using DynamicData;
using VirtualGrid.Common;
using static VirtualGrid.Common.Tests.Trades;

namespace VirtualGrid.Common.Tests;

/// <summary>
/// One test per job of the grid engine.
/// </summary>
public class GridJobTests
{
    [Fact]
    public void Filter_shows_only_matching_rows_and_counts_them()
    {
        var (cache, grid) = Create();
        WaitForRows(grid, "1 2 3 4");

        // Trades 1 and 3 are the venue A rows of the seed data, so two leaves remain.
        grid.SetFilter(t => t.Venue == "A");
        WaitForRows(grid, "1 3");
        Assert.Equal(2, grid.LeafCount);

        // New rows pass through the same filter: trade 5 (venue A) joins, and trade 6 (venue B)
        // stays hidden.
        cache.AddOrUpdate(new Trade(5, "A", 2m));
        cache.AddOrUpdate(new Trade(6, "B", 2m));
        WaitForRows(grid, "1 3 5");
    }

    [Fact]
    public void Sort_orders_rows_by_column_and_follows_updates()
    {
        var (cache, grid) = Create();
        // Descending by Qty orders the seed quantities 7, 5, 3, 1, which are trades 4, 1, 3 and 2.
        grid.SetSortDescriptors([(Qty, ListSortDirection.Descending)]);
        WaitForRows(grid, "4 1 3 2");

        // Raising trade 2 to Qty 9 moves it from last to first.
        cache.AddOrUpdate(new Trade(2, "B", 9m));
        WaitForRows(grid, "2 4 1 3");
    }

    [Fact]
    public void Group_rows_carry_the_aggregate_of_their_rows()
    {
        var (cache, grid) = Create();
        grid.SetGrouping([Venue]);
        WaitForRows(grid, "[A] 1 3 [B] 2 4");

        var groups = grid.ReadRows(rows => rows.Where(r => r.IsGroup).ToList());
        Assert.Equal(new[] { "A", "B" }, groups.Select(g => g.GetValue(Venue)));
        // Qty sums per group: A is 5 + 3 = 8, and B is 1 + 7 = 8.
        Assert.Equal(new[] { 8m, 8m }, groups.Select(g => g.GetValue(Qty)));
        // Open aggregates to null when a group mixes values (A has true and false), and to the
        // shared value when all agree (B has false twice).
        Assert.Equal(new bool?[] { null, false }, groups.Select(g => g.GetValue(Open)));

        // Trade 4 drops from 7 to 2, so group B's sum becomes 1 + 2 = 3.
        cache.AddOrUpdate(new Trade(4, "B", 2m));
        WaitFor(() => grid.ReadRows(rows => rows.Last(r => r.IsGroup).GetValue(Qty)) == 3m);
    }

    [Fact]
    public async Task Rows_are_made_a_page_at_a_time_and_hydrated()
    {
        var hydration = new TaskCompletionSource<IReadOnlyList<RowPresentation<Trade, int>>>();
        var hydrated = 0;
        // Each page holds two rows, no neighbouring pages load around the focused one, and only
        // one page is tracked. The four rows therefore span pages 0 and 1, and reading one page
        // drops the other.
        var options = new VirtualizingRowCollectionOptions<Trade, int>
        {
            NotificationScheduler = Scheduler.Immediate,
            PageSize = 2,
            FocusPageRadius = 0,
            MaxTrackedPages = 1,
            PageHydrator = async (rows, _) => Interlocked.Increment(ref hydrated) == 1 ? await hydration.Task : rows,
        };
        var (_, grid) = Create(options);
        var rows = grid.Rows;
        var access = (IVirtualizingRowCollectionTestAccess<Trade, int>)rows;
        WaitFor(() => rows.Count == 4);
        Assert.Equal(0, access.GetMaterializedRowCount());

        // Index 2 lies on page 1. Its row is handed out as a placeholder while that page's
        // hydration is still pending.
        var third = rows[2];
        Assert.True(third.IsPlaceholder);
        Assert.Equal([1], access.GetAllPages().Select(p => p.PageIndex));

        // Completing the first hydration with snapshot rows 2 and 3 fills page 1, and the row
        // already handed out stops being a placeholder.
        hydration.SetResult(access.GetSnapshot().Skip(2).Take(2).ToList());
        Assert.True(await access.WaitForPageHydrationAsync(1, TimeSpan.FromSeconds(10)));
        Assert.False(third.IsPlaceholder);
        Assert.Equal(3, third.Row.Id);

        // Reading index 0 loads page 0. Because MaxTrackedPages is 1, page 1 is no longer tracked,
        // yet the same object still comes back for index 2.
        Assert.Equal(1, rows[0].Row.Id);
        Assert.Equal([0], access.GetAllPages().Select(p => p.PageIndex));
        Assert.Same(third, rows[2]);
    }

    [Fact]
    public void Selection_marks_rows_and_ranges_follow_the_visible_order()
    {
        var (_, grid) = Create();
        var changes = 0;
        grid.SelectionChanged += (_, _) => Interlocked.Increment(ref changes);
        WaitForRows(grid, "1 2 3 4");

        // SelectSingle on key 2 and then SelectRange to key 4 take 2, 3 and 4 in visible order.
        // Toggling 3 removes it. The unknown key 99 returns false, and only the three successful
        // calls are counted as changes.
        Assert.True(grid.SelectSingle(2));
        Assert.True(grid.SelectRange(4));
        Assert.Equal([2, 3, 4], grid.SelectedRows.Select(r => r.Row!.Id).Order());
        Assert.True(grid.ToggleSelection(3));
        Assert.False(grid.SelectSingle(99));

        WaitFor(() => grid.ReadRows(rows => string.Join(" ", rows.Where(r => r.Selected).Select(r => r.Row!.Id))) == "2 4");
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task Export_writes_header_then_group_and_data_rows()
    {
        var (_, grid) = Create();
        grid.SetGrouping([Venue]);
        WaitForRows(grid, "[A] 1 3 [B] 2 4");

        var lines = new List<string>();
        // The builder turns the two delegates into a writer; each call appends one comma-joined
        // line.
        IVirtualGridExportWriter<Trade, int> writer = new ExportWriterBuilder<Trade, int>
        {
            WriteHeaderAsync = (columns, _) => { lines.Add(string.Join(",", columns.Select(c => c.ColumnHeader))); return Task.CompletedTask; },
            WriteRowAsync = (_, _, values, _) => { lines.Add(string.Join(",", values)); return Task.CompletedTask; },
        };

        await grid.ExportAsync(writer, [Venue, Qty]);
        // With grouping, each group line precedes its leaves and carries the group value and Qty
        // sum: A,8 is followed by trades 1 and 3, and B,8 by trades 2 and 4.
        Assert.Equal(["Venue,Qty", "A,8", "A,5", "A,3", "B,8", "B,1", "B,7"], lines);

        lines.Clear();
        // Ignoring grouping and sorting writes only the header and the four data rows. Their order
        // is not fixed here, so the lines are compared sorted.
        await grid.ExportAsync(writer, [Qty], ignoreGroupingAndSorting: true);
        Assert.Equal(["1", "3", "5", "7", "Qty"], lines.Order());
    }
}
