/*
 * Presents an ApiKeyWithExchangeViewModel row as a single grid cell whose value is the row itself.
 * Instances come only from the static Create factory, which asks the column header for the row's
 * sentiment first.
 */
using MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;
using Sentiment = VirtualGrid.Avalonia.ViewModels.DataGrid.Cells.Sentiment;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Cells;

public sealed class ApiKeyWithExchangeAutoCellViewModel
    : CellViewModel<ApiKeyWithExchangeViewModel>
{
    public override bool SupportsRecycling => true;

    protected override bool UsesValuePropertyNotifications => true;

    private ApiKeyWithExchangeAutoCellViewModel(
        ApiKeyWithExchangeViewModel value,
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
        // Sentiment is worked out from the column header and this row on each Create call, then
        // handed to the base.
        var sentiment = columnHeader.CalculateSentiment(row);
        // The cast throws InvalidCastException for any other row type, so this factory fits only
        // grids of ApiKeyWithExchangeViewModel rows.
        return new ApiKeyWithExchangeAutoCellViewModel(
            (ApiKeyWithExchangeViewModel)row,
            settings,
            sentiment);
    }
}
