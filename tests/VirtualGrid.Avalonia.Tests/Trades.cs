/*
 * Builds the DataGridViewModel that the grid tests drive. It holds four trades in a DynamicData
 * SourceCache keyed by id, a Venue column that can group and sort, and a Qty column that can only
 * sort. Its grid factory makes TradeRow view models. Create sets the columns, lets a caller adjust
 * the model, then connects the cache and calls ResumeUpdates.
 */
using System.ComponentModel;
using DynamicData;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;

namespace VirtualGrid.Avalonia.Tests;

public sealed record Trade(int Id, string Venue, decimal Qty);

public sealed class TradeRow : VirtualizedRowViewModel<Trade, int>
{
    // A group row shows its group value in the grouped column, as the program's row view models do.
    public string? Venue => IsDataRow ? Row.Venue : GroupValue;

    /// <summary>
    /// A group row has no trade, so its Qty is 0.
    /// </summary>
    public decimal Qty => IsDataRow ? Row.Qty : 0m;
}

/// <summary>
/// A DataGridViewModel over four trades, set up the way the program's generated grid helpers
/// set one up: columns with row accessors, a grid factory, then Connect.
/// </summary>
public static class Trades
{
    /// <summary>
    /// ViewModelAccessorDelegate reads the property named by ViewModelPropertyName from the
    /// TradeRow rather than from the Trade.
    /// </summary>
    public static DisplayColumn<Trade, int, string> Venue() =>
        new("Venue", t => t.Venue)
        {
            AllowGroupBy = true,
            AllowSortBy = true,
            ViewModelPropertyName = nameof(TradeRow.Venue),
            ViewModelAccessorDelegate = (Func<TradeRow, string?>)(r => r.Venue),
        };

    public static DisplayColumn<Trade, int, decimal> Qty() =>
        new("Qty", t => t.Qty)
        {
            AllowSortBy = true,
            ViewModelPropertyName = nameof(TradeRow.Qty),
            ViewModelAccessorDelegate = (Func<TradeRow, decimal>)(r => r.Qty),
        };

    public static DataGridViewModel<Trade, int, TradeRow> Create(
        Action<DataGridViewModel<Trade, int, TradeRow>, DisplayColumn<Trade, int>[]>? configure = null)
    {
        var cache = new SourceCache<Trade, int>(t => t.Id);
        // Venues A, B, A, B and quantities 5, 1, 3, 7 give the sort orders and groups the view
        // tests expect.
        cache.AddOrUpdate([new Trade(1, "A", 5m), new Trade(2, "B", 1m), new Trade(3, "A", 3m), new Trade(4, "B", 7m)]);

        DisplayColumn<Trade, int>[] columns = [Venue(), Qty()];
        // The factory ignores four of its arguments and passes the toggle command it receives to
        // every TradeRow as its ToggleGroupCommand.
        var viewModel = new DataGridViewModel<Trade, int, TradeRow>
        {
            GridFactory = (source, toggle, _, _, _, _) => new VirtualGrid<Trade, int, TradeRow>(
                source,
                t => t.Id,
                virtualizingOptions: new VirtualizingRowCollectionOptions<Trade, int, TradeRow>
                {
                    NotificationScheduler = DataGridDefaults.NotificationScheduler,
                    RowViewModelFactory = _ => new TradeRow { ToggleGroupCommand = toggle },
                }),
        };
        viewModel.WithColumns(columns, columns);
        // The hook receives the model after its columns are set and before the cache is connected.
        configure?.Invoke(viewModel, columns);
        viewModel.Connect(cache);
        viewModel.ResumeUpdates();
        return viewModel;
    }
}
