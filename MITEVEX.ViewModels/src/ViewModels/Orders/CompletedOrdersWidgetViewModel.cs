/*
 * Drives the compact completed-orders widget placed on a dashboard, titled with the same text as
 * the completed-orders document. The constructor turns on selection publishing, turns off the
 * link-state overlay and installs a visible header built from the grid's source and data grid. On
 * initialization the grid is switched to a dense layout with no header, toolbox or column
 * grouping. It shows a fixed set of ten columns, sorted newest first and filtered the same way as
 * the completed-orders document. The widget's Count is then kept equal to the grid's leaf count
 * until the widget is closed.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;

namespace MITEVEX.ViewModels.ViewModels.Orders;

public class CompletedOrdersWidgetViewModel : InstrumentAwareWidgetViewModel<OrdersGridViewModel>
{
    /// <summary>
    /// Live link from the grid's leaf count to Count. It is null before initialization and after
    /// close.
    /// </summary>
    private IDisposable? _titleCountSubscription;

    public CompletedOrdersWidgetViewModel(IServiceProvider provider, OrdersGridViewModel content, InstrumentSelectionService instrumentSelection)
        : base(provider, content, instrumentSelection, CompletedOrdersDocumentViewModel.CompletedOrdersHeader)
    {
        PublishSelection = true;
        EnableLinkStateOverlay = false;

        HeaderContent = new CompletedOrdersWidgetHeaderViewModel(content.Source, content.DataGrid);
        HeaderVisible = true;
    }

    protected override async Task OnInitialized()
    {
        Content.DataGrid
            .Configure(x =>
            {
                x.ShowHeader = false;
                x.ShowToolbox = false;
                x.HeaderSize = VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration.GridElementSize.Small;
                x.UserCanGroupColumns = false;
                x.IsRowSmall = true;
            })
            .WithColumns(SWOrderGridMetadata.Columns.All,
                [SWOrderGridMetadata.Columns.SymbolDisplay,
                SWOrderGridMetadata.Columns.AccountName,
                SWOrderGridMetadata.Columns.OrderSide,
                SWOrderGridMetadata.Columns.QuantityExchange,
                SWOrderGridMetadata.Columns.Price,
                SWOrderGridMetadata.Columns.AveragePrice,
                SWOrderGridMetadata.Columns.FilledQuantity,
                SWOrderGridMetadata.Columns.ExecutionAlgoOrder,
                SWOrderGridMetadata.Columns.BotOrder,
                SWOrderGridMetadata.Columns.FilledPercentage])
            .WithSort((SWOrderGridMetadata.Columns.CreationTime, global::System.ComponentModel.ListSortDirection.Descending))
            .WithFilter(OrdersGridViewModel.ShowInCompletedOrders);
                

        // Any earlier subscription is disposed first, so initializing again does not leave two
        // subscriptions writing Count.
        _titleCountSubscription?.Dispose();
        _titleCountSubscription = Content.DataGrid.ObserveLeafCount()
            .Do(x => Count = x)
            .Subscribe();

        await base.OnInitialized();
    }

    protected override Task OnClosed()
    {
        // Setting the field to null after disposal lets a later close or re-initialize skip the
        // already-disposed subscription.
        _titleCountSubscription?.Dispose();
        _titleCountSubscription = null;

        return base.OnClosed();
    }
}
