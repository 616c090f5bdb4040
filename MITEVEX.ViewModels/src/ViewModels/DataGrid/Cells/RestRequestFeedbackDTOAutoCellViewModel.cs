/*
 * Presents a RestRequestFeedbackDTOViewModel row as a single grid cell whose value is the row
 * itself. Every instance is built by Create, which first has the column header compute the row's
 * sentiment and then calls the private constructor.
 */
using MITEVEX.ViewModels.ViewModels.RestRequestDetails;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class RestRequestFeedbackDTOAutoCellViewModel
    : CellViewModel<RestRequestFeedbackDTOViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private RestRequestFeedbackDTOAutoCellViewModel(
        RestRequestFeedbackDTOViewModel value,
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
        // The column header evaluates this row for sentiment on each call, before the cell exists.
        var sentiment = columnHeader.CalculateSentiment(row);
        // Rows of another type make this direct cast throw InvalidCastException, so the factory
        // suits only RestRequestFeedbackDTOViewModel grids.
        return new RestRequestFeedbackDTOAutoCellViewModel(
            (RestRequestFeedbackDTOViewModel)row,
            settings,
            sentiment);
    }
}
