using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.Orderbook;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The order book widget's content as the program creates it, showing the simulated exchange's
/// book for the selected instrument.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class OrderbookJobTests
{
    private readonly TradingDesk _desk;

    public OrderbookJobTests(TradingDesk desk)
    {
        _desk = desk;
    }

    [Fact]
    public async Task Shows_the_exchanges_bids_below_its_offers_for_the_selected_instrument()
    {
        var (bob, spot) = await _desk.GetSpot();
        var received = new TaskCompletionSource<OrderBookSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        var subscription = new SWOrderBookSubscription(book => { received.TrySetResult(book); return Task.CompletedTask; }, spot, CurrencyType.Base);
        await bob.SubscribeToSWFullOrderBook(SWSubscribeType.Subscribe, spot.SymbolSW, subscription);
        var book = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await bob.SubscribeToSWFullOrderBook(SWSubscribeType.Unsubscribe, spot.SymbolSW, subscription);

        var orderbook = _desk.Get<OrderbookViewModel>();
        // As the dashboard does when its tab is selected, then the instrument is picked.
        await ((Core.ViewModels.ViewModels.Docking.IDockableContent)orderbook).ResumeAsync();
        await orderbook.SelectNewInstrumentAsync(spot);
        // The view shows as many levels as fit its height.
        var data = orderbook.Data!;
        data.Buy.DisplayDepth = data.Sell.DisplayDepth = 10;

        // The book keeps updating its levels on the feed's thread: read them between two updates.
        decimal bestBid = 0, bestOffer = 0;
        await TradingDesk.Eventually(() =>
        {
            try { bestBid = data.Buy.Entries.Max(x => x.Price); bestOffer = data.Sell.Entries.Min(x => x.Price); return true; }
            catch (InvalidOperationException) { return false; }
        }, "The book was not shown.");
        Assert.Equal(spot.SymbolSW, data.SelectedInstrument?.SymbolSW);
        Assert.True(bestBid < bestOffer);
        // Grouped levels round bids down and offers up; with no grouping the levels are the book's.
        decimal grouping = data.PriceGrouping ?? 0m;
        Assert.InRange(bestBid, book.Bids[0].Price!.Value - grouping, book.Bids[0].Price!.Value);
        Assert.InRange(bestOffer, book.Offers[0].Price!.Value, book.Offers[0].Price!.Value + grouping);
    }

    [Fact]
    public async Task A_row_dropped_when_the_quantity_unit_changes_no_longer_follows_the_book()
    {
        var (_, spot) = await _desk.GetSpot();
        var orderbook = _desk.Get<OrderbookViewModel>();
        await ((Core.ViewModels.ViewModels.Docking.IDockableContent)orderbook).ResumeAsync();
        await orderbook.SelectNewInstrumentAsync(spot);
        var data = orderbook.Data!;
        data.Buy.DisplayDepth = data.Sell.DisplayDepth = 10;
        await TradingDesk.Eventually(() => data.Buy.Entries.Count > 0, "The book was not shown.");
        var dropped = data.Buy.Entries[0];

        // Another unit clears the rows and the book builds new ones.
        data.SelectedQuantityUnit = data.QuantityUnitOptions.First(x => !x.IsDefault);
        await TradingDesk.Eventually(() => data.Buy.Entries.Count > 0 && data.Buy.Entries[0] != dropped, "The book was not shown in the other unit.");
        bool shaded = dropped.IsShaded;
        data.IsShaded = !shaded;

        Assert.Equal(shaded, dropped.IsShaded);
    }
}
