/*
 * Presents a RateLimitSnapshotDTOViewModel row as a single grid cell whose value is the row
 * itself. Instances come only from Create, which asks the column header for sentiment before
 * calling the private constructor.
 */
using MITEVEX.ViewModels.ViewModels.RestRequestDetails;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class RateLimitSnapshotDTOAutoCellViewModel
    : CellViewModel<RateLimitSnapshotDTOViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private RateLimitSnapshotDTOAutoCellViewModel(
        RateLimitSnapshotDTOViewModel value,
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
        // The column header derives sentiment from this row on each call, ahead of construction.
        var sentiment = columnHeader.CalculateSentiment(row);
        // A row of any other type makes this cast throw InvalidCastException, so the factory
        // belongs only to grids of RateLimitSnapshotDTOViewModel rows.
        return new RateLimitSnapshotDTOAutoCellViewModel(
            (RateLimitSnapshotDTOViewModel)row,
            settings,
            sentiment);
    }
}
