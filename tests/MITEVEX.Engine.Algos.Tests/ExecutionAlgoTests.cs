/*
 * Tests for execution algos made through the registered algo helper and tracked by the algo
 * manager, on accounts from the shared SubWayFixture. CreateAlgo instantiates a session algo for
 * an account's key and creates it from parameters. BestBid reads one full book snapshot so that
 * price assertions can be written as fractions of the bid. The tests cover: a wick catcher's
 * resting order, its log, a stop, and an edit made by cloning its parameters into a new algo; the
 * helper's scale split; a scale rebuilt from its persisted form; and an adaptive chase closing a
 * short perpetual position. Orders, fills and states arrive asynchronously, so most checks poll
 * with SubWayFixture.Eventually.
 */
using System.Collections.Concurrent;
using MITEVEX.Engine.Algos.Execution;
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Engine.Exchanges.Tests;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities.PositionUtilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Tests;

/// <summary>
/// Execution algos made, started, edited and stopped through the algo helper and manager the
/// program registers, on accounts of the simulated exchange's test site.
/// </summary>
[Collection(SubWayCollection.Name)]
public class ExecutionAlgoTests
{
    private readonly SubWayFixture _fixture;

    public ExecutionAlgoTests(SubWayFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Both services are resolved from the fixture's provider on every access.
    /// </summary>
    private IExecutionAlgoHelper Helper => _fixture.Get<IExecutionAlgoHelper>();
    private IExecutionAlgoManager Manager => _fixture.Get<IExecutionAlgoManager>();

    /// <summary>
    /// Two steps are needed, instantiation by algo name and key id and then Create with the
    /// parameters; each is asserted, with the returned error message shown on failure. Source
    /// defaults to Manual; the edit and position tests pass StopEditing and Positions.
    /// </summary>
    private async Task<ISessionAlgo> CreateAlgo(ExecutionAlgoName name, ExecutionAlgoParameters parameters, OrderCreationSource source = OrderCreationSource.Manual)
    {
        var (instantiated, algo, _) = await Helper.InstantiateSessionAlgo(name, parameters.ApiKeyDTO.UniqueId);
        Assert.True(instantiated);
        var created = await algo!.Create(parameters, source);
        Assert.True(created.Success, created.ErrorMessage);
        return algo;
    }

    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting test from running inline inside the book
    /// callback. TrySetResult keeps only the first snapshot, since later ones keep arriving until
    /// the unsubscribe, which uses the same subscription object. A missing snapshot throws after
    /// five seconds.
    /// </summary>
    private static async Task<decimal> BestBid(SimExchangeSWExchange account, string symbolSW)
    {
        var received = new TaskCompletionSource<OrderBookSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        var instrument = account.Bob.GetSWInstruments().Single(i => i.SymbolSW == symbolSW);
        var subscription = new SWOrderBookSubscription(book => { received.TrySetResult(book); return Task.CompletedTask; }, instrument, CurrencyType.Base);
        await account.Bob.SubscribeToSWFullOrderBook(SWSubscribeType.Subscribe, symbolSW, subscription);
        var book = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await account.Bob.SubscribeToSWFullOrderBook(SWSubscribeType.Unsubscribe, symbolSW, subscription);
        return book.Bids[0].Price!.Value;
    }

    [Fact]
    public async Task A_wick_catcher_rests_its_order_logs_it_is_edited_through_a_clone_and_stops()
    {
        var account = await _fixture.LoadAccount();
        string spot = account.Bob.GetSWInstruments().Single(i => i.SymbolExchange == "BTCUSDT").SymbolSW;
        decimal bid = await BestBid(account, spot);
        // With StalkDistance 0.01 the buy is expected between 0.985 and 0.99 of the bid: a bid of
        // 60,000 allows a price from 59,100 to 59,400.
        var parameters = new WickCatcherParams
        {
            ApiKeyDTO = account.SWExchangeInfo.KeyDTO, SymbolSW = spot, OrderSide = OrderSide.Buy, TotalOrderQuantity = 0.01m,
            StalkDistance = 0.01m, PriceSensitivity = 0.001m, TimeIntervalSeconds = 3,
        };
        var algo = await CreateAlgo(ExecutionAlgoName.WickCatcher, parameters);
        var logs = new ConcurrentQueue<AlgoLogEntryDTO>();
        await algo.SubscribeToLogNotifications(SWSubscribeType.Subscribe, log => { logs.Enqueue(log); return Task.CompletedTask; });
        // The manager already knows the algo after Create, before Start.
        Assert.True(Manager.TryGetSessionAlgo(algo.GetAlgoGuid(), out _));

        await algo.Start();

        await SubWayFixture.Eventually(() => algo.GetOrders().Any(o => o.IsActive), "The algo placed no order.");
        // Child orders are linked to their algo by SourceGuid; Single asserts that exactly one was
        // placed.
        var child = account.GetOrders().Single(o => o.SourceGuid == algo.GetAlgoGuid());
        Assert.Equal((0.01m, OrderState.Open), (child.QuantityExchange, child.OrderState));
        Assert.InRange(child.Price!.Value, bid * 0.985m, bid * 0.99m);
        await SubWayFixture.Eventually(() => algo.GetExchangeOrderIds().Contains(child.Id), "The algo does not list its order.");
        await SubWayFixture.Eventually(() => logs.Any(l => l.AlgoEventType == AlgoEventType.TradeNotification), "No placement reached the log.");

        // Editing is stopping the algo and starting a clone of what is outstanding with the new
        // settings.
        await algo.Stop(AlgorithmStopReason.StoppedByManual);
        Assert.Equal(AlgorithmState.Stopped, algo.GetAlgoInfo().State);
        // Stop sets the state at once, but the exchange cancels the order later, hence the wait.
        await SubWayFixture.Eventually(() => !account.GetOrders().Single(o => o.Id == child.Id).IsActive, "Stopping left the order open.");
        // The helper returns base parameters, cast back to the wick catcher's type;
        // outstandingVolumeOnly asks for only what the stopped algo left unfilled.
        var edited = (WickCatcherParams)await Helper.CloneAlgoParameters(algo, outstandingVolumeOnly: true);
        edited.StalkDistance = 0.02m;
        var editedAlgo = await CreateAlgo(ExecutionAlgoName.WickCatcher, edited, OrderCreationSource.StopEditing);
        await editedAlgo.Start();
        await SubWayFixture.Eventually(() => editedAlgo.GetOrders().Any(o => o.IsActive), "The edited algo placed no order.");
        // Doubling StalkDistance to 0.02 moves the range to 0.975 to 0.98 of the same bid: 58,500
        // to 58,800 for a bid of 60,000.
        Assert.InRange(editedAlgo.GetOrders().Single(o => o.IsActive).Price!.Value, bid * 0.975m, bid * 0.98m);

        await editedAlgo.Stop(AlgorithmStopReason.StoppedByManual);
        await SubWayFixture.Eventually(() => account.GetOrders().Where(o => o.SourceGuid == editedAlgo.GetAlgoGuid()).All(o => !o.IsActive), "Stopping left the edited algo's order open.");
        // Stopped algos are kept for their history in the background.
        await SubWayFixture.Eventually(() => Manager.GetCachedHistoricalAlgos().Result is var cached
            && cached.Any(c => c.Info.AlgoGuid == algo.GetAlgoGuid() && c.Info.State == AlgorithmState.Stopped)
            && cached.Any(c => c.Info.AlgoGuid == editedAlgo.GetAlgoGuid()), "The stopped algos were not kept.");
    }

    [Fact]
    public async Task A_scale_split_prices_every_order_even_when_the_minimum_runs_out()
    {
        // The split needs only the instrument, so no account is loaded.
        var bob = await _fixture.GetSimExchangeBob();
        var spot = bob.GetSWInstruments().Single(i => i.SymbolExchange == "BTCUSDT");

        // Ten orders out of 0.005 with a minimum of 0.001: only five can take the minimum, yet all
        // ten keep their place between the bounds.
        var split = Helper.GetScaleAlgoTradeQuantitiesAndPrices(spot, 0.005m, 0.0005m, 100m, 109m);

        // The quantities must add back to the 0.005 total, and the ten prices must run from 100 to
        // 109 in steps of 1.
        Assert.Equal(0.005m, split[0].Sum());
        Assert.Equal(Enumerable.Range(100, 10).Select(p => (decimal)p), split[1]);
    }

    [Fact]
    public async Task A_scale_reloaded_from_its_saved_form_lists_the_same_orders_still_to_place()
    {
        var account = await _fixture.LoadAccount();
        string spot = account.Bob.GetSWInstruments().Single(i => i.SymbolExchange == "BTCUSDT").SymbolSW;
        // A buy lists from its top order down, a sell from its bottom order up with negative
        // quantities.
        foreach (var (side, total) in new[] { (OrderSide.Buy, 0.005m), (OrderSide.Sell, -0.005m) })
        {
            // A total of 0.005 in orders of 0.001 gives five orders spread over 100 to 104;
            // OffBook lets them be read through GetOffBookScaleOrders without starting the algo.
            var parameters = new ScaleParams
            {
                ApiKeyDTO = account.SWExchangeInfo.KeyDTO, SymbolSW = spot, OrderSide = side, TotalOrderQuantity = total,
                IndividualOrderQuantity = 0.001m, LowerPrice = 100m, UpperPrice = 104m, OffBook = true,
            };
            var algo = (Scale)await CreateAlgo(ExecutionAlgoName.Scale, parameters);

            // Saved and read back as the manager writes its cache file and loads it from there.
            var manager = (ExecutionAlgoManager)Manager;
            // The cast to the concrete manager reaches its ExecutionAlgoHelper; the rebuilt Scale
            // gets the same services but a new clock.
            var reloaded = new Scale(_fixture.Get<ILogger>(), new SWClock(), algo.GetSerialisedAlgoToPersist(), _fixture.Get<AlgosServicePackage>(), manager, manager.ExecutionAlgoHelper);

            // The price and quantity pairs are compared in order, so the sort direction of each
            // side must survive the reload too.
            Assert.Equal(algo.GetOffBookScaleOrders().Select(o => (o.Price, o.QuantityExchange)), reloaded.GetOffBookScaleOrders().Select(o => (o.Price, o.QuantityExchange)));
            Assert.Equal(5, reloaded.GetOffBookScaleOrders().Count);
            algo.Dispose();
        }
    }

    [Fact]
    public async Task An_adaptive_chase_closes_a_short_perpetual_position()
    {
        var account = await _fixture.LoadAccount();
        var perpetual = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP");
        // Selling 0.1 at market opens the short position that the chase is to close.
        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = perpetual.SymbolSW, Quantity = -0.1m });
        var position = account.GetPositions().Single(p => p.SymbolSW == perpetual.SymbolSW);
        decimal bid = await BestBid(account, perpetual.SymbolSW);

        // The quantity is the negated position, so a short of -0.1 becomes a buy of 0.1; the
        // assertion below checks that, together with ReduceOnly.
        var close = await PositionUtils.ConstructAdaptiveChaseAlgoParameters(Helper, new ClosePositionWithAdaptiveChaseParameters
        {
            Position = position, ApiKey = account.SWExchangeInfo.KeyDTO, AccountInstrument = perpetual, Quantity = -position.QuantityExchange,
            MinOrderSize = 0.01m, MaxOrderSize = 0.05m, ChaseDistance = 1m,
        });
        Assert.False(close.HasError, close.ErrorMessage);
        var parameters = (AdaptiveChaseParams)close.AlgoParameters!;
        Assert.Equal((0.1m, true), (parameters.TotalOrderQuantity, parameters.ReduceOnly));
        // The remainder is taken at once when it can be swept within 2% of the bid.
        parameters.WouldFillPrice = bid * 1.02m;

        var algo = await CreateAlgo(ExecutionAlgoName.AdaptiveChase, parameters, OrderCreationSource.Positions);
        await algo.Start();

        // Up to 30 seconds; a position row may be gone or left with zero quantity.
        await SubWayFixture.Eventually(() => account.GetPositions().All(p => p.SymbolSW != perpetual.SymbolSW || p.QuantityExchange == 0), "The position is still open.", 30);
        // Once the position is closed the algo ends: complete, or stopped as a reduce-only algo
        // with no position left, whichever of its checks comes first.
        await SubWayFixture.Eventually(() => algo.GetAlgoInfo().State is AlgorithmState.Completed or AlgorithmState.Stopped, "The algo did not end.", seconds: 12);
        Assert.True(algo.GetAlgoInfo().State == AlgorithmState.Completed || algo.GetAlgoInfo().AlgoStopReason == AlgorithmStopReason.ReduceOnlyStop);
        // The fill count is checked separately because it may update after the position does.
        await SubWayFixture.Eventually(() => algo.GetFeedbackBase().FilledVolume == 0.1m, "The algo did not count its fill.");
        // No order the algo placed may remain active once it has ended.
        Assert.All(account.GetOrders().Where(o => o.SourceGuid == algo.GetAlgoGuid()), o => Assert.False(o.IsActive));
    }
}
