/*
 * Wraps the history view in a widget titled "Cautionary Rate Limits" and, on initialization, sets
 * its grid to small rows with no header or toolbox, a fixed set of columns and an order by usage.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.RestRequestDetails;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits;

public class RateLimitNannyHistoryWidgetViewModel(RateLimitNannyHistoryViewModel content)
    : WidgetViewModel<RateLimitNannyHistoryViewModel>(content, Header)
{
    public const string Header = "Cautionary Rate Limits";

    /// <inheritdoc />
    protected override Task OnInitialized()
    {
        // The chained calls set display options, then the columns shown, then a descending sort on
        // UsedPercentage so the most heavily used limits are listed first.
        Content.DataGrid
            .Configure(x =>
            {
                // Callback to apply changes made by the callback on top of the
                // harded coded internal config of the Grid
                x.ShowHeader = false;
                x.ShowToolbox = false;
                x.IsRowSmall = true;
            })
            .WithColumns(
                SWRateLimitGridMetaData.Columns.All,
                SWRateLimitGridMetaData.Columns.ExchangeName,
                SWRateLimitGridMetaData.Columns.Topic,
                SWRateLimitGridMetaData.Columns.Scope,
                SWRateLimitGridMetaData.Columns.UsedPercentage,
                SWRateLimitGridMetaData.Columns.Used,
                SWRateLimitGridMetaData.Columns.Limit,
                SWRateLimitGridMetaData.Columns.NumberOfMessagesInQueue,
                SWRateLimitGridMetaData.Columns.TimeStampUTC
            )
            .WithSort((SWRateLimitGridMetaData.Columns.UsedPercentage, global::System.ComponentModel.ListSortDirection.Descending));

        // Base initialization runs only after the grid has been configured.
        return base.OnInitialized();
    }

}
