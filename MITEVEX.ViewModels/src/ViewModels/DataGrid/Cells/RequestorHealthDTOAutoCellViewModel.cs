/*
 * Presents a RequestorHealthDTOViewModel row as a single grid cell whose value is the row itself.
 * Construction is private, so Create is the entry point, and it computes the row's sentiment from
 * the column header first.
 */
using MITEVEX.ViewModels.ViewModels.RestRequestDetails;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class RequestorHealthDTOAutoCellViewModel
    : CellViewModel<RequestorHealthDTOViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private RequestorHealthDTOAutoCellViewModel(
        RequestorHealthDTOViewModel value,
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
        // Sentiment is worked out here from the header and this row every time Create runs.
        var sentiment = columnHeader.CalculateSentiment(row);
        // This cast throws InvalidCastException unless the row is a RequestorHealthDTOViewModel,
        // so register the factory only for grids of those rows.
        return new RequestorHealthDTOAutoCellViewModel(
            (RequestorHealthDTOViewModel)row,
            settings,
            sentiment);
    }
}
