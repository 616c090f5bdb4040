/*
 * Presents a HttpsConnectivityTargetRowViewModel row as a single grid cell whose value is the row
 * itself. The private constructor means every instance comes from Create, which first asks the
 * column header for this row's sentiment.
 */
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class HttpsConnectivityTargetRowAutoCellViewModel
    : CellViewModel<HttpsConnectivityTargetRowViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private HttpsConnectivityTargetRowAutoCellViewModel(
        HttpsConnectivityTargetRowViewModel value,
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
        // Sentiment is derived from the column header and the row on each call and fixed into the
        // new cell.
        var sentiment = columnHeader.CalculateSentiment(row);
        // This cast throws InvalidCastException for any row that is not a
        // HttpsConnectivityTargetRowViewModel, so the factory fits only those grids.
        return new HttpsConnectivityTargetRowAutoCellViewModel(
            (HttpsConnectivityTargetRowViewModel)row,
            settings,
            sentiment);
    }
}
