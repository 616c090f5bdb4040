/*
 * Sets up the full-page completed-orders tab around an OrdersGridViewModel. The grid offers every
 * column with the default visible set, shows the newest orders first by creation time and filters
 * rows through OrdersGridViewModel.ShowInCompletedOrders. A CompletedOrdersTableHeaderViewModel is
 * attached as the grid header, and the base document receives the static header text and icon key.
 */
using System.ComponentModel;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.Models.DTO.Private;

namespace MITEVEX.ViewModels.ViewModels.Orders;

public class CompletedOrdersDocumentViewModel : CanTradeDocumentViewModel<OrdersGridViewModel>
{
    public CompletedOrdersDocumentViewModel(OrdersGridViewModel content, DashboardManager dashboardManager, ITabManager tabManager) : base(dashboardManager, content, tabManager, CompletedOrdersHeader, CompletedOrdersIconKey)
    {
    }

    protected override async Task OnInitialized()
    {
        Content.DataGrid
            .WithColumns(SWOrderGridMetadata.Columns.All, SWOrderGridMetadata.Columns.Visible)
            .WithSort((SWOrderGridMetadata.Columns.CreationTime, ListSortDirection.Descending))
            .WithFilter(OrdersGridViewModel.ShowInCompletedOrders);

        Content.DataGrid.HeaderContent = new CompletedOrdersTableHeaderViewModel(Content);

        // Columns, sort, filter and header are all set on the grid before the base initialization
        // runs.
        await base.OnInitialized();
    }

    public static string CompletedOrdersHeader { get; } = "Completed Orders";
    public static string CompletedOrdersIconKey { get; } = "iconCompletedOrders";
}
