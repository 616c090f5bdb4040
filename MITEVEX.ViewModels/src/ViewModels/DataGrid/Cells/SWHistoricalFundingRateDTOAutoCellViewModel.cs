/*
 * Presents a SWHistoricalFundingRateDTOViewModel row as a single grid cell whose value is the row
 * itself. The private constructor routes every instance through Create, which computes the row's
 * sentiment from the column header before building the cell.
 */
using MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class SWHistoricalFundingRateDTOAutoCellViewModel
    : CellViewModel<SWHistoricalFundingRateDTOViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private SWHistoricalFundingRateDTOAutoCellViewModel(
        SWHistoricalFundingRateDTOViewModel value,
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
        // The column header produces sentiment from this row on each call, ahead of construction.
        var sentiment = columnHeader.CalculateSentiment(row);
        // Casting throws InvalidCastException when the row has another type, so this factory
        // applies only to SWHistoricalFundingRateDTOViewModel grids.
        return new SWHistoricalFundingRateDTOAutoCellViewModel(
            (SWHistoricalFundingRateDTOViewModel)row,
            settings,
            sentiment);
    }
}
