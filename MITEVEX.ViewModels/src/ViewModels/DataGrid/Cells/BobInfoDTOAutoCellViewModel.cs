/*
 * Presents a BobInfoDTOViewModel row as a single grid cell whose value is the row itself.
 * Construction is private, so cells come from Create, which computes the row's sentiment first.
 */
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class BobInfoDTOAutoCellViewModel
    : CellViewModel<BobInfoDTOViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private BobInfoDTOAutoCellViewModel(
        BobInfoDTOViewModel value,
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
        // The column header derives the sentiment from this row on every call, before the cell
        // exists.
        var sentiment = columnHeader.CalculateSentiment(row);
        // The row is cast directly; a row of another type throws InvalidCastException, so use this
        // only where rows are BobInfoDTOViewModel.
        return new BobInfoDTOAutoCellViewModel(
            (BobInfoDTOViewModel)row,
            settings,
            sentiment);
    }
}
