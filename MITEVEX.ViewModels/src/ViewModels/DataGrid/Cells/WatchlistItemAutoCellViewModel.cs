/*
 * Presents a WatchlistItemViewModel row as a single grid cell whose value is the row itself.
 * Instances come only from Create, which asks the column header for the row's sentiment before
 * calling the private constructor.
 */
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;
using MITEVEX.ViewModels.ViewModels.Watchlist;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class WatchlistItemAutoCellViewModel
    : CellViewModel<WatchlistItemViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private WatchlistItemAutoCellViewModel(
        WatchlistItemViewModel value,
        StandardColumnSettingsViewModel settings,
        Sentiment sentiment)
        : base(value, settings, sentiment)
    {
    }

    public static CellViewModelBase Create(
        object value,
        StandardColumnSettingsViewModel settings,
        ColumnHeaderViewModel columnHeader,
        IRowViewModel row)
    {
        // Sentiment is worked out from the header and this row once for each call.
        var sentiment = columnHeader.CalculateSentiment(row);
        // Casting throws InvalidCastException for any other row type, so this factory fits only
        // grids of WatchlistItemViewModel rows.
        return new WatchlistItemAutoCellViewModel(
            (WatchlistItemViewModel)row,
            settings,
            sentiment);
    }
}
