/*
 * Places a good-till-cancelled limit order of 0.01 at 1000 on the spot symbol and follows it in
 * the OrdersDTOSource cache by its exchange order id. Amend and cancel go through the source,
 * which asks for confirmation through the desk's dialogs. One test answers Cancel and puts Yes
 * back in a finally block, because the desk is shared across the collection. Changes reach the
 * cache over time and are awaited with TradingDesk.Eventually.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The open orders the program lists and the amend and cancel commands its order grids and chart
/// run, through the orders source the program registers, on a simulated exchange account.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class OpenOrdersTests
{
    private readonly TradingDesk _desk;

    public OpenOrdersTests(TradingDesk desk)
    {
        _desk = desk;
    }

    [Fact]
    public async Task A_resting_order_is_listed_amended_after_confirmation_and_cancelled()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        var orders = _desk.Get<OrdersDTOSource>();
        var placed = await account.PlaceOrder(new SWPlaceLimitOrder { SymbolSW = spot.SymbolSW, Quantity = 0.01m, Price = 1000m, TimeInForce = TimeInForce.GoodTillCancel });
        // Returns null until the order is listed, and throws if the id appears twice.
        SWOrderDTO? Listed() => orders.Cache.Items.SingleOrDefault(o => o.Id == placed.ExchangeOrderId);
        await TradingDesk.Eventually(() => Listed() is { IsActive: true }, "The open order was not listed.");

        // Counting the dialogs first lets the test pick out the one the amend opens.
        var shownBefore = _desk.Dialogs.Shown.Count;
        Assert.True(await orders.AmendOrderPrice(Listed()!, 1100m, OrderCreationSource.DMA));
        var confirmation = Assert.IsType<AmendOrderConfirmationViewModel>(_desk.Dialogs.Shown.Skip(shownBefore).Single().Content);
        // The confirmation shows the old price and the new one.
        Assert.Equal((1000m, 1100m), (confirmation.Price, confirmation.PriceEdit));
        await TradingDesk.Eventually(() => Listed()?.Price == 1100m, "The listed order did not take the amended price.");

        Assert.True(await orders.CancelOrders([Listed()!], OrderCreationSource.DMA));
        // A cancelled order stays in the cache, marked inactive with state Cancelled.
        await TradingDesk.Eventually(() => Listed() is { IsActive: false, OrderState: OrderState.Cancelled }, "The listed order was not cancelled.");
    }

    [Fact]
    public async Task The_orders_tabs_global_cancel_all_cancels_a_resting_order()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        var orders = _desk.Get<OrdersDTOSource>();
        var placed = await account.PlaceOrder(new SWPlaceLimitOrder { SymbolSW = spot.SymbolSW, Quantity = 0.01m, Price = 1000m, TimeInForce = TimeInForce.GoodTillCancel });
        SWOrderDTO? Listed() => orders.Cache.Items.SingleOrDefault(o => o.Id == placed.ExchangeOrderId);
        await TradingDesk.Eventually(() => Listed() is { IsActive: true }, "The open order was not listed.");

        // The orders tab as the program opens it, and its header's Cancel Orders › Global All.
        var grid = new OrdersGridViewModel(orders, _desk.Get<VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration.DataGridConfigurationManager>(),
            _desk.Get<ApiKeyWithExchangeSource>(), _desk.Get<IClassificationHelper>());
        var tab = new OrdersDocumentViewModel(grid, null!, null!, _desk.Get<ISWFunnel>());
        TradingDesk.Open(tab);
        // The grid's header must be the orders header, whose CancelOrders offers the global
        // cancel-all.
        var header = Assert.IsType<OrdersTableHeaderViewModel>(grid.DataGrid.HeaderContent);
        await header.CancelOrders!.GlobalCancelAllCommand.ExecuteAsync(null);
        // The cancellation is checked on the account itself rather than in the cache.
        await TradingDesk.Eventually(() => account.GetOrders().Single(o => o.Id == placed.ExchangeOrderId).OrderState == OrderState.Cancelled, "The order was not cancelled.");
    }

    [Fact]
    public async Task Declining_the_confirmation_leaves_the_order_as_it_was()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        var orders = _desk.Get<OrdersDTOSource>();
        var placed = await account.PlaceOrder(new SWPlaceLimitOrder { SymbolSW = spot.SymbolSW, Quantity = 0.01m, Price = 1000m, TimeInForce = TimeInForce.GoodTillCancel });
        SWOrderDTO? Listed() => orders.Cache.Items.SingleOrDefault(o => o.Id == placed.ExchangeOrderId);
        await TradingDesk.Eventually(() => Listed() is { IsActive: true }, "The open order was not listed.");

        // Every confirmation is answered Cancel for the two calls below.
        _desk.Dialogs.Answer = _ => Task.FromResult<Core.ViewModels.ViewModels.Dialogs.DialogResult?>(Core.ViewModels.ViewModels.Dialogs.DialogResult.Cancel);
        try
        {
            // Both calls return false when the confirmation is declined.
            Assert.False(await orders.AmendOrderPrice(Listed()!, 1100m, OrderCreationSource.DMA));
            Assert.False(await orders.CancelOrders([Listed()!], OrderCreationSource.DMA));
        }
        finally
        {
            // Restores Yes for the other tests that share the desk.
            _desk.Dialogs.Answer = _ => Task.FromResult<Core.ViewModels.ViewModels.Dialogs.DialogResult?>(Core.ViewModels.ViewModels.Dialogs.DialogResult.Yes);
        }
        var order = account.GetOrders().Single(o => o.Id == placed.ExchangeOrderId);
        // The account still holds the order open at its original price of 1000.
        Assert.Equal((1000m, OrderState.Open), (order.Price, order.OrderState));
    }
}
