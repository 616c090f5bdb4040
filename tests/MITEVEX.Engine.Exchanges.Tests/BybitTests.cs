/*
 * Runs Bybit tests against BybitExchangeApp, hosted in-process on a free local port. BybitStandIn
 * starts and stops the app once for the test class, and each BybitTests constructor points the
 * engine's Bybit REST and WebSocket base addresses at it through the shared settings service.
 * Accounts are created on the server's BybitState, and their keys are added to the fixture's key
 * store and loaded through SubWay. The tests then trade through the loaded exchange or read the
 * bob's book and trade feeds, and compare what arrives with BybitState.
 */
using BybitExchange;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Engine.Exchanges.Bybit;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Tests;

/// <summary>
/// The Bybit stand-in on a free port of this machine, with one account and its key.
/// </summary>
public sealed class BybitStandIn : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync; null until xUnit has run that method.
    /// </summary>
    public WebApplication App { get; private set; } = null!;
    /// <summary>
    /// Resolved from the running app's services each time it is read.
    /// </summary>
    public BybitState State => App.Services.GetRequiredService<BybitState>();
    /// <summary>
    /// The first URL the started app reports, which carries the port it was actually given.
    /// </summary>
    public string Address => App.Urls.First();

    public async Task InitializeAsync()
    {
        // Asks for port 0, so the system picks a free port; Address reads back the real one.
        App = BybitExchangeApp.Build(["--port", "0"]);
        await App.StartAsync();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();
}

/// <summary>
/// Bybit through SubWay, its bob and a loaded key, with the engine's Bybit base addresses set to
/// the stand-in.
/// </summary>
[Collection(SubWayCollection.Name)]
public class BybitTests : IClassFixture<BybitStandIn>
{
    private readonly SubWayFixture _fixture;
    private readonly BybitStandIn _bybit;

    public BybitTests(SubWayFixture fixture, BybitStandIn bybit)
    {
        _fixture = fixture;
        _bybit = bybit;
        // The settings are read as a clone, changed and written back with UpdateTo; this runs
        // before every test, since xUnit builds a new test class instance for each test.
        var settingsService = fixture.Get<IEngineSettingsService>();
        var settings = settingsService.GetEngineSettingsClone();
        settings.BybitRestBaseAddress = bybit.Address;
        // The same host and port under the ws scheme, for the socket.
        settings.BybitWebSocketBaseAddress = bybit.Address.Replace("http://", "ws://");
        settingsService.UpdateTo(settings);
    }

    /// <summary>
    /// A new account on the stand-in, its key added to the key file and loaded through SubWay.
    /// </summary>
    private async Task<(BybitState.Account Account, BybitSWExchange Exchange)> LoadAccount()
    {
        // Adds an account on the server and returns its key and secret together with the account
        // itself.
        var apiKey = _bybit.State.AddAccount("job");
        var key = await _fixture.Keys.AddKey(new ApiKeyFullDTO { ExchangeName = ExchangeName.Bybit, Site = SubWayFixture.Site, AccountName = "Bybit", Id = apiKey.Key, Secret = apiKey.Secret });
        await _fixture.SubWay.LoadKey(key);
        // Loading the key registers the exchange under the key's UniqueId; the test fails here if
        // it did not.
        Assert.True(_fixture.SubWay.TryGetSWExchangeInternal(key.UniqueId, out var exchange), "The Bybit key did not load.");
        return (apiKey.Account, (BybitSWExchange)exchange);
    }

    [Fact]
    public async Task The_dev_tools_functional_tester_rests_out_of_the_money_orders_on_each_market()
    {
        var (standInAccount, account) = await LoadAccount();
        var tester = await _fixture.Get<IFunctionalTesterFactory>().GetFunctionalTester(_fixture.Get<ILogger>(), account, _fixture.Get<IExecutionAlgoHelper>(), _fixture.Get<ITheCurrencyConverter>());

        await tester.OpenOutTheMoneyOrders();

        // Read from the server's own account rather than from the engine.
        var open = standInAccount.Orders.Where(o => o.IsOpen).ToList();
        Assert.Equal(6, open.Count);
        // A buy must rest below its instrument's reference price and a sell above it.
        Assert.All(open, o => Assert.True(o.IsBuy ? o.Price < o.Instrument.ReferencePrice : o.Price > o.Instrument.ReferencePrice, $"{o.Instrument.Key} {o.Side} at {o.Price} is not out of the money."));
        // The open orders span exactly the inverse, linear and spot categories.
        Assert.Equal(["inverse", "linear", "spot"], open.Select(o => o.Instrument.Category).Distinct().Order());
    }

    [Fact]
    public async Task Loads_instruments_and_the_book_trades_and_reads_the_account()
    {
        var bob = await _fixture.SubWay.GetBob(ExchangeName.Bybit, SubWayFixture.Site);
        var instruments = bob.GetSWInstruments();
        var spot = instruments.Single(i => i.SymbolExchange == "BTCUSDT" && i.InstrumentKind == InstrumentKind.Spot);
        var perpetual = instruments.Single(i => i.SymbolExchange == "BTCUSDT" && i.InstrumentKind == InstrumentKind.Perpetual);

        // Continuations run asynchronously, so the awaiting test does not resume inside the bob's
        // book callback.
        var received = new TaskCompletionSource<OrderBookSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Books with no bids are ignored; the first book with bids completes the task, and
        // TrySetResult turns later ones into no-ops.
        var subscription = new SWOrderBookSubscription(b => { if (b.Bids.Count > 0) received.TrySetResult(b); return Task.CompletedTask; }, spot, CurrencyType.Base);
        await bob.SubscribeToSWFullOrderBook(SWSubscribeType.Subscribe, spot.SymbolSW, subscription);
        var book = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Unsubscribed with the same subscription object used to subscribe.
        await bob.SubscribeToSWFullOrderBook(SWSubscribeType.Unsubscribe, spot.SymbolSW, subscription);
        var standInSpot = _bybit.State.FindInstrument("spot", "BTCUSDT")!;
        // BybitState's best bid and ask, taken through Read, must match the first level on each
        // side of the received book.
        Assert.Equal(_bybit.State.Read(() => (_bybit.State.BestBid(standInSpot), _bybit.State.BestAsk(standInSpot))), (book.Bids[0].Price, book.Offers[0].Price));

        var (_, account) = await LoadAccount();

        // A 0.01 limit buy on the perpetual at 59,000, which the test expects to rest as Open.
        var placed = await account.PlaceOrder(new SWPlaceLimitOrder { SymbolSW = perpetual.SymbolSW, Quantity = 0.01m, Price = 59000m, TimeInForce = TimeInForce.GoodTillCancel });
        Assert.NotEqual(TradeState.Failed, placed.TradeState);
        // Order updates reach the account asynchronously, so each change is polled for instead of
        // read straight after the call.
        await SubWayFixture.Eventually(() => account.GetOrders().Any(o => o.Id == placed.ExchangeOrderId && o.OrderState == OrderState.Open), "The order did not rest.");

        var amended = await account.AmendOrder(new SWAmendOrder { OrderId = placed.ExchangeOrderId!, Price = 59100m, Quantity = 0.02m });
        Assert.NotEqual(TradeState.Failed, amended.TradeState);
        await SubWayFixture.Eventually(() => account.GetOrders().Any(o => o.Id == placed.ExchangeOrderId && o.Price == 59100m && o.QuantityExchange == 0.02m), "The order was not amended.");

        var order = account.GetOrders().Single(o => o.Id == placed.ExchangeOrderId);
        var cancelled = await account.CancelOrder(new SWCancelOrder { ApiKeyUniqueId = order.ApiKeyUniqueId, OrderId = order.Id });
        Assert.NotEqual(TradeState.Failed, cancelled.TradeState);
        await SubWayFixture.Eventually(() => account.GetOrders().Single(o => o.Id == placed.ExchangeOrderId).OrderState == OrderState.Cancelled, "The order was not cancelled.");

        // A market sell of 0.1 should leave a short position of −0.1.
        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = perpetual.SymbolSW, Quantity = -0.1m });
        await SubWayFixture.Eventually(() => account.GetPositions().Any(p => p.SymbolSW == perpetual.SymbolSW && p.QuantityExchange == -0.1m), "The position did not arrive.");
        await SubWayFixture.Eventually(() => account.GetBalances().Any(b => b.BaseCurrency == "BTC" && b.BaseCurrency_WalletBalance == 1m), "The balances did not arrive.");
    }

    [Fact]
    public async Task A_trade_made_before_the_subscription_gives_the_last_price_at_once()
    {
        var bob = await _fixture.SubWay.GetBob(ExchangeName.Bybit, SubWayFixture.Site);
        var perpetual = bob.GetSWInstruments().Single(i => i.SymbolExchange == "ETHUSDT" && i.InstrumentKind == InstrumentKind.Perpetual);
        // The trade is made directly on BybitState by another account, before any subscription
        // exists.
        var order = _bybit.State.PlaceOrder(_bybit.State.AddAccount("taker").Account, new BybitState.PlaceRequest("linear", "ETHUSDT", "Buy", "Market", 0.1m, null, null, null, 0, false));

        var received = new TaskCompletionSource<SWTradeDTO>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task OnTrade(SWTradeDTO trade) { received.TrySetResult(trade); return Task.CompletedTask; }
        await bob.SubscribeToSWTrades(SWSubscribeType.Subscribe, perpetual.SymbolSW, OnTrade);
        var last = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await bob.SubscribeToSWTrades(SWSubscribeType.Unsubscribe, perpetual.SymbolSW, OnTrade);
        // The first trade delivered after subscribing must carry that earlier order's average
        // price.
        Assert.Equal(order.AvgPrice, last.Price);
    }

    [Fact]
    public async Task A_trade_that_takes_the_best_ask_level_leaves_only_priced_levels_in_the_book()
    {
        var bob = await _fixture.SubWay.GetBob(ExchangeName.Bybit, SubWayFixture.Site);
        var perpetual = bob.GetSWInstruments().Single(i => i.SymbolExchange == "ETHUSDT" && i.InstrumentKind == InstrumentKind.Perpetual);
        var standInPerpetual = _bybit.State.FindInstrument("linear", "ETHUSDT")!;
        // The best ask before the sweep; a book whose best offer is above it shows that level
        // gone.
        var bestAsk = _bybit.State.Read(() => _bybit.State.BestAsk(standInPerpetual));

        var received = new TaskCompletionSource<OrderBookSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        var subscription = new SWOrderBookSubscription(b => { if (b.Offers.FirstOrDefault()?.Price > bestAsk) received.TrySetResult(b); return Task.CompletedTask; }, perpetual, CurrencyType.Base);
        await bob.SubscribeToSWFullOrderBook(SWSubscribeType.Subscribe, perpetual.SymbolSW, subscription);
        // A level's whole size (1,000 steps): the best ask goes, so the asks are one level fewer than the bids.
        _bybit.State.PlaceOrder(_bybit.State.AddAccount("sweeper").Account, new BybitState.PlaceRequest("linear", "ETHUSDT", "Buy", "Market", 10m, null, null, null, 0, false));
        var book = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await bob.SubscribeToSWFullOrderBook(SWSubscribeType.Unsubscribe, perpetual.SymbolSW, subscription);
        // Every remaining level on both sides must carry a price.
        Assert.All(book.Bids.Concat(book.Offers), level => Assert.NotNull(level.Price));
    }

    [Fact]
    public async Task The_Bybit_address_wins_over_the_address_set_for_every_exchange()
    {
        var settingsService = _fixture.Get<IEngineSettingsService>();
        var settings = settingsService.GetEngineSettingsClone();
        // Nothing on this machine listens on the discard port.
        settings.ExchangeRestBaseAddress = "http://127.0.0.1:9";
        // The general REST address points at port 9; had the engine used it, the key could not
        // validate.
        settingsService.UpdateTo(settings);
        try
        {
            var (_, account) = await LoadAccount();
            // KeyValid turning true shows the key was checked against the Bybit address set in the
            // constructor.
            await SubWayFixture.Eventually(() => account.SWExchangeInfo.KeyValid, "The key was not validated on the stand-in.");
        }
        finally
        {
            // Cleared in finally so later tests in the shared collection do not see the port-9
            // address; this clone was taken after the constructor ran, so the Bybit addresses are
            // written back unchanged.
            settings.ExchangeRestBaseAddress = string.Empty;
            settingsService.UpdateTo(settings);
        }
    }
}
