/*
 * Presents a BosSocketSubscriptionDTOViewModel row as a single grid cell whose value is the row
 * itself. Cells are built only by Create, which asks the column header for sentiment before
 * calling the private constructor.
 */
using MITEVEX.ViewModels.ViewModels.SocketSummary;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class BosSocketSubscriptionDTOAutoCellViewModel
    : CellViewModel<BosSocketSubscriptionDTOViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private BosSocketSubscriptionDTOAutoCellViewModel(
        BosSocketSubscriptionDTOViewModel value,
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
        // The header computes sentiment from the row here, on each call, ahead of construction.
        var sentiment = columnHeader.CalculateSentiment(row);
        // A row of any other type makes this cast throw InvalidCastException, so the factory suits
        // only BosSocketSubscriptionDTOViewModel grids.
        return new BosSocketSubscriptionDTOAutoCellViewModel(
            (BosSocketSubscriptionDTOViewModel)row,
            settings,
            sentiment);
    }
}
