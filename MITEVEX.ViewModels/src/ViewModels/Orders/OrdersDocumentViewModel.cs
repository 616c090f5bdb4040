/*
 * Sets up the main orders tab around an OrdersGridViewModel. The grid offers every column, sorts
 * newest first and hides any order whose UniqueId is in OrdersDTOSource.ClearedFromOrders. An
 * OrdersTableHeaderViewModel, built with the injected ISWFunnel, becomes the grid header. The
 * tab's Count tracks the active orders in the source cache, which is not the same set as the rows
 * the grid filter shows.
 */
using System.ComponentModel;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.Models;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using System.Reactive.Linq;
using MITEVEX.ViewModels.Services;
using DynamicData;
using DynamicData.Aggregation;

namespace MITEVEX.ViewModels.ViewModels.Orders;

public class OrdersDocumentViewModel : CanTradeDocumentViewModel<OrdersGridViewModel>
{
    private ISWFunnel _swFunnel;

    public OrdersDocumentViewModel(OrdersGridViewModel content, DashboardManager dashboardManager, ITabManager tabManager, ISWFunnel swFunnel)
        : base(dashboardManager, content, tabManager, Header, IconKey)
    {
        _swFunnel = swFunnel;
    }

    protected override async Task OnInitialized()
    {
        Content.DataGrid
            .WithColumns(SWOrderGridMetadata.Columns.All, SWOrderGridMetadata.Columns.Visible)
            .WithSort((SWOrderGridMetadata.Columns.CreationTime, ListSortDirection.Descending))
            .WithFilter(x => !OrdersDTOSource.ClearedFromOrders.Contains(x.UniqueId));

        var headerViewModel = new OrdersTableHeaderViewModel(Content, _swFunnel);

        Content.DataGrid.HeaderContent = headerViewModel;
      
        // AutoRefreshOnObservable re-runs the filter on each cached order whenever ShowAlgoOrders
        // changes, so the count follows that toggle. With the toggle off, an active order whose
        // ExecutionAlgoOrder is true is left out, while a null value counts as false.
        _headerCountSubscription = Content.Source
            .Cache
            .Connect()
            .AutoRefreshOnObservable(_ => Content.WhenAnyValue(x => x.ShowAlgoOrders))
            .Filter(x => x.IsActive && (!x.ExecutionAlgoOrder.GetValueOrDefault() || Content.ShowAlgoOrders), true)
            .Count()
            .Do(x => Count = x)
            .Subscribe();

        await base.OnInitialized();
    }

    protected override Task OnClosed()
    {
        _headerCountSubscription?.Dispose();

        return base.OnClosed();
    }

    private IDisposable? _headerCountSubscription;
    public static string Header { get; } = "Orders";
    public static string IconKey { get; } = "iconOrders";
}
