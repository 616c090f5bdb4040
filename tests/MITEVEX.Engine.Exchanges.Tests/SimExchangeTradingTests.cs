/*
 * Trades on the simulated exchange through SubWay. GetInstruments returns the fixture's
 * SimExchangeBob with its BTCUSDT spot and BTCUSDT-PERP perpetual, and GetBook subscribes to the
 * bob's full book and returns the first snapshot before unsubscribing. Each test loads a fresh
 * account through the fixture. The tests check instrument loading, the book and trade feeds,
 * resting and filling limit orders, amend and cancel, balances, margin and positions after fills,
 * the mark price following the book, and leverage changes.
 */
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Tests;

/// <summary>
/// Trading on the simulated exchange through SubWay, its bob and a loaded account.
/// </summary>
[Collection(SubWayCollection.Name)]
public class SimExchangeTradingTests
{
    private readonly SubWayFixture _fixture;

    public SimExchangeTradingTests(SubWayFixture fixture)
    {
        _fixture = fixture;
    }

    private async Task<(SimExchangeBob Bob, SWInstrumentDTO Spot, SWInstrumentDTO Perpetual)> GetInstruments()
    {
        var bob = await _fixture.GetSimExchangeBob();
        var instruments = bob.GetSWInstruments();
        // Single fails the test if either symbol is missing or listed twice.
        return (bob, instruments.Single(i => i.SymbolExchange == "BTCUSDT"), instruments.Single(i => i.SymbolExchange == "BTCUSDT-PERP"));
    }

    private static async Task<OrderBookSnapshot> GetBook(SimExchangeBob bob, SWInstrumentDTO instrument)
    {
        // Continuations run asynchronously so the test resumes outside the bob's callback; only
        // the first snapshot is kept, as TrySetResult ignores the rest.
        var received = new TaskCompletionSource<OrderBookSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        var subscription = new SWOrderBookSubscription(book => { received.TrySetResult(book); return Task.CompletedTask; }, instrument, CurrencyType.Base);
        await bob.SubscribeToSWFullOrderBook(SWSubscribeType.Subscribe, instrument.SymbolSW, subscription);
        // Fails after five seconds if no book arrives.
        var snapshot = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await bob.SubscribeToSWFullOrderBook(SWSubscribeType.Unsubscribe, instrument.SymbolSW, subscription);
        return snapshot;
    }

    [Fact]
    public async Task Loads_the_exchanges_instruments_into_the_bob_and_the_account()
    {
        var (bob, spot, perpetual) = await GetInstruments();

        Assert.Equal((InstrumentKind.Spot, "BTC", "USDT"), (spot.InstrumentKind, spot.BaseCurrency, spot.QuoteCurrency));
        Assert.Equal((InstrumentKind.Perpetual, "USDT"), (perpetual.InstrumentKind, perpetual.SettlementCurrency));
        Assert.Equal("BTCUSDT-Perp(USDT)", perpetual.SymbolSW);
        Assert.True(spot.SWInstrumentTradeable);

        var account = await _fixture.LoadAccount();
        // A loaded account sees the same set of instruments as the bob, compared as sorted lists.
        Assert.Equal(bob.GetSWInstruments().Select(i => i.SymbolSW).OrderBy(s => s), account.GetAccountInstruments().Select(i => i.SymbolSW).OrderBy(s => s));
    }

    [Fact]
    public async Task Publishes_the_book_and_the_trades_on_the_bobs_subscriptions()
    {
        var (bob, spot, _) = await GetInstruments();
        var book = await GetBook(bob, spot);
        Assert.NotEmpty(book.Bids);
        Assert.True(book.Bids[0].Price < book.Offers[0].Price);

        var trades = new List<SWTradeDTO>();
        // The list is locked wherever it is written or read, since the callback and the polling
        // check can run at the same time.
        Task OnTrade(SWTradeDTO trade) { lock (trades) trades.Add(trade); return Task.CompletedTask; }
        await bob.SubscribeToSWTrades(SWSubscribeType.Subscribe, spot.SymbolSW, OnTrade);
        var account = await _fixture.LoadAccount();
        // A volume of 0.002 picks out this account's trade from any other trade on the feed.
        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = spot.SymbolSW, Quantity = 0.002m });

        await SubWayFixture.Eventually(() => { lock (trades) return trades.Any(t => t.Volume == 0.002m); }, "No trade arrived.");
        var trade = trades.First(t => t.Volume == 0.002m);
        // A market buy takes the best offer from the snapshot read before it.
        Assert.Equal((BuySell.Buy, book.Offers[0].Price), (trade.BuySell, (decimal?)trade.Price));
        await bob.SubscribeToSWTrades(SWSubscribeType.Unsubscribe, spot.SymbolSW, OnTrade);
    }

    [Fact]
    public async Task A_limit_order_below_the_bid_rests_and_one_at_the_offer_fills()
    {
        var (bob, spot, _) = await GetInstruments();
        var book = await GetBook(bob, spot);
        var account = await _fixture.LoadAccount();

        // 500 below the best bid, so it rests.
        var resting = await account.PlaceOrder(new SWPlaceLimitOrder { SymbolSW = spot.SymbolSW, Quantity = 0.01m, Price = book.Bids[0].Price!.Value - 500m, TimeInForce = TimeInForce.GoodTillCancel });
        // At the best offer it crosses and fills at once.
        var filling = await account.PlaceOrder(new SWPlaceLimitOrder { SymbolSW = spot.SymbolSW, Quantity = 0.01m, Price = book.Offers[0].Price!.Value, TimeInForce = TimeInForce.GoodTillCancel });

        // TradeState is Completed even for an order that only rests.
        Assert.Equal(TradeState.Completed, resting.TradeState);
        var rested = account.GetOrders().Single(o => o.Id == resting.ExchangeOrderId);
        Assert.Equal((OrderState.Open, true, 0m), (rested.OrderState, rested.IsActive, rested.FilledQuantity));
        var filled = account.GetOrders().Single(o => o.Id == filling.ExchangeOrderId);
        Assert.Equal((OrderState.Filled, false, 0.01m, book.Offers[0].Price), (filled.OrderState, filled.IsActive, filled.FilledQuantity, filled.AveragePrice));
        var fill = account.GetFills().Single();
        // The single fill belongs to the crossing order, at the offer price, as a taker.
        Assert.Equal((filling.ExchangeOrderId, 0.01m, book.Offers[0].Price!.Value, false), (fill.OrderId, fill.FilledQuantity, fill.Price, fill.IsMaker));
    }

    [Fact]
    public async Task Amends_a_resting_order_and_cancels_it()
    {
        var (bob, spot, _) = await GetInstruments();
        var book = await GetBook(bob, spot);
        var account = await _fixture.LoadAccount();
        // 800 below the bid, so even after the amend adds 100 the order stays below the bid and
        // rests.
        decimal price = book.Bids[0].Price!.Value - 800m;
        var placed = await account.PlaceOrder(new SWPlaceLimitOrder { SymbolSW = spot.SymbolSW, Quantity = 0.01m, Price = price, TimeInForce = TimeInForce.GoodTillCancel });

        var amended = await account.AmendOrder(new SWAmendOrder { OrderId = placed.ExchangeOrderId!, Price = price + 100m, Quantity = 0.02m });
        // An amend reports acknowledgment from the exchange rather than Completed.
        Assert.Equal(TradeState.TradeIssuedWithSuccessfulAcknowledgmentFromExchange, amended.TradeState);
        var order = account.GetOrders().Single(o => o.Id == placed.ExchangeOrderId);
        // The account's order shows the new price and quantity right after the call.
        Assert.Equal((price + 100m, 0.02m, OrderState.Open), (order.Price, order.QuantityExchange, order.OrderState));

        var cancelled = await account.CancelOrder(new SWCancelOrder { ApiKeyUniqueId = order.ApiKeyUniqueId, OrderId = order.Id });
        Assert.Equal(TradeState.Completed, cancelled.TradeState);
        order = account.GetOrders().Single(o => o.Id == placed.ExchangeOrderId);
        Assert.Equal((OrderState.Cancelled, false), (order.OrderState, order.IsActive));
        // Cancelling an order that is already cancelled fails.
        Assert.Equal(TradeState.Failed, (await account.CancelOrder(new SWCancelOrder { ApiKeyUniqueId = order.ApiKeyUniqueId, OrderId = order.Id })).TradeState);
    }

    [Fact]
    public async Task Balances_and_positions_follow_the_fills()
    {
        var (bob, spot, perpetual) = await GetInstruments();
        var account = await _fixture.LoadAccount();
        // The USDT wallet balance before any trade.
        decimal start = account.GetBalances().Single(b => b.BaseCurrency == "USDT").BaseCurrency_WalletBalance!.Value;

        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = spot.SymbolSW, Quantity = 0.01m });
        var buy = account.GetFills().Single();
        var balances = account.GetBalances();
        Assert.Equal(0.01m, balances.Single(b => b.BaseCurrency == "BTC").BaseCurrency_WalletBalance);
        var orderFees = account.GetOrders().Single().FeesQuoteCurrency ?? 0m;
        // For example, a start of 100,000, a price of 60,000 and fees of 0.6 give 100,000 − 600 −
        // 0.6 = 99,399.4.
        Assert.Equal(start - 0.01m * buy.Price - orderFees, balances.Single(b => b.BaseCurrency == "USDT").BaseCurrency_WalletBalance);

        // A negative quantity sells, opening a short of 0.1 on the perpetual.
        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = perpetual.SymbolSW, Quantity = -0.1m });
        var sell = account.GetOrders().Single(o => o.SymbolSW == perpetual.SymbolSW);
        var position = account.GetPositions().Single(p => p.SymbolSW == perpetual.SymbolSW);
        Assert.Equal((-0.1m, sell.AveragePrice), (position.QuantityExchange, position.EntryPriceQuoteCurrency));
        // The initial margin is a tenth of the notional: 0.1 × 60,000 / 10 = 600.
        Assert.Equal(0.1m * sell.AveragePrice / 10m, position.MarginInitialSettlementCurrency);
        var usdt = account.GetBalances().Single(b => b.BaseCurrency == "USDT");
        // Available USDT is the wallet balance less that margin.
        Assert.Equal(usdt.BaseCurrency_WalletBalance - position.MarginInitialSettlementCurrency, usdt.BaseCurrency_Available);
        // The position must also reach the fixture's funnel under the same key.
        await SubWayFixture.Eventually(() => _fixture.Funnel.GetPositions().Any(n => n.ApiKeyUniqueId == position.ApiKeyUniqueId && n.AddedOrUpdated.Any(p => p.QuantityExchange == -0.1m)), "The funnel did not receive the position.");
    }

    [Fact]
    public async Task A_positions_mark_and_unrealised_pnl_follow_the_market_without_an_order_of_its_own()
    {
        var (bob, _, perpetual) = await GetInstruments();
        var account = await _fixture.LoadAccount();
        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = perpetual.SymbolSW, Quantity = 0.1m });
        var book = await GetBook(bob, perpetual);

        // Another account's bid inside the spread moves the mid, the mark.
        decimal ask = book.Offers[0].Price!.Value, bid = ask - perpetual.PriceStepSize!.Value, mark = (bid + ask) / 2;
        await (await _fixture.LoadAccount()).PlaceOrder(new SWPlaceLimitOrder { SymbolSW = perpetual.SymbolSW, Quantity = 0.01m, Price = bid, TimeInForce = TimeInForce.GoodTillCancel });

        // Unrealised PnL is 0.1 × (mark − entry), so it moves with the mark with no further order
        // from the position's account.
        await SubWayFixture.Eventually(() => account.GetPositions().Single() is var p && p.MarkPriceQuoteCurrency == mark && p.UnrealisedPnLQuoteCurrency == 0.1m * (mark - p.EntryPriceQuoteCurrency), "The position's mark did not follow the market.");
    }

    [Fact]
    public async Task Changes_the_leverage_of_a_perpetual()
    {
        var (_, _, perpetual) = await GetInstruments();
        var account = await _fixture.LoadAccount();
        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = perpetual.SymbolSW, Quantity = 0.1m });

        // Sets leverage 4 on a perpetual that has an open position.
        var feedback = await account.AdjustAccountInstrumentLeverage(perpetual.SymbolSW, 4m);

        Assert.True(feedback.Success, feedback.ErrorMessage);
        var position = account.GetPositions().Single();
        Assert.Equal(4m, position.Leverage);
        // The initial margin is now a quarter of the notional: 0.1 × 60,000 / 4 = 1,500.
        Assert.Equal(0.1m * position.EntryPriceQuoteCurrency / 4m, position.MarginInitialSettlementCurrency);
        // The account's instrument also reports the new cross-margin leverage.
        Assert.Equal(4m, account.GetAccountInstruments().Single(i => i.SymbolSW == perpetual.SymbolSW).CrossMarginLeverage);
        // A leverage of 500 is refused.
        Assert.False((await account.AdjustAccountInstrumentLeverage(perpetual.SymbolSW, 500m)).Success);
    }
}
