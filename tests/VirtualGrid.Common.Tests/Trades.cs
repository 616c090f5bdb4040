/*
 * Shared fixture for the engine tests: a Trade record, three columns over it, and Create, which
 * seeds a source cache with four trades and connects a grid to it. It also provides helpers that
 * poll the published rows for up to ten seconds. Create must run before any helper, because the
 * helpers read a connected grid.
 */
using System.Reactive.Concurrency;
using DynamicData;
using VirtualGrid.Common;

namespace VirtualGrid.Common.Tests;

public sealed record Trade(int Id, string Venue, decimal Qty, bool? Open = null);

/// <summary>
/// A grid over a source cache of trades, joined as the program joins it: projection on the task
/// pool, rows published on the notification scheduler.
/// </summary>
public static class Trades
{
    /// <summary>
    /// The columns are static and shared by every test. Venue is the one that allows grouping, and
    /// Venue and Qty allow sorting.
    /// </summary>
    public static readonly DisplayColumn<Trade, int, string> Venue =
        new("Venue", t => t.Venue) { AllowGroupBy = true, AllowSortBy = true };

    public static readonly DisplayColumn<Trade, int, decimal> Qty =
        new("Qty", t => t.Qty) { AllowSortBy = true };

    public static readonly DisplayColumn<Trade, int, bool?> Open = new("Open", t => t.Open);

    public static (SourceCache<Trade, int> Cache, VirtualGrid<Trade, int> Grid) Create(
        VirtualizingRowCollectionOptions<Trade, int>? options = null)
    {
        var cache = new SourceCache<Trade, int>(t => t.Id);
        // Seed rows are venues A, B, A, B with Qty 5, 1, 3, 7; only trade 1 is open.
        cache.AddOrUpdate(
        [
            new Trade(1, "A", 5m, true),
            new Trade(2, "B", 1m, false),
            new Trade(3, "A", 3m, false),
            new Trade(4, "B", 7m, false),
        ]);

        var grid = new VirtualGrid<Trade, int>(
            cache,
            t => t.Id,
            virtualizingOptions: options ?? new VirtualizingRowCollectionOptions<Trade, int> { NotificationScheduler = Scheduler.Immediate });
        grid.SetDisplayColumns([Venue, Qty, Open]);
        grid.Connect();
        return (cache, grid);
    }

    /// <summary>
    /// The published rows, groups as "[value]" and leaves as their key.
    /// </summary>
    public static string Visible(VirtualGrid<Trade, int> grid) =>
        grid.ReadRows(rows => string.Join(" ", rows.Select(r => r.IsGroup ? $"[{r.GroupValue}]" : r.Row!.Id.ToString())));

    public static void WaitFor(Func<bool> condition, Func<string>? actual = null)
    {
        // Polls the condition for up to ten seconds. On timeout it fails, appending the actual
        // value when a describer is given.
        if (!SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)))
            Assert.Fail("Condition not reached" + (actual is null ? "" : ": " + actual()));
    }

    public static void WaitForRows(VirtualGrid<Trade, int> grid, string expected)
    {
        // Flush is called before polling starts. The comparison uses Visible's text form, for
        // example "[A] 1 3 [B] 2 4".
        grid.Flush();
        WaitFor(() => Visible(grid) == expected, () => Visible(grid));
    }
}
