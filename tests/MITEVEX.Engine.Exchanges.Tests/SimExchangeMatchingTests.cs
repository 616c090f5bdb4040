/*
 * Runs a SimExchangeServer directly, with simulated trading halted on every default instrument,
 * and checks its matching. It covers price-time priority inside the spread, a market order walking
 * the ask levels, post-only rejection, refusal beyond the balance, and settlement of a closed
 * perpetual position into the USDT wallet. Each test gets its own server, built in the constructor
 * and disposed after the test.
 */
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.Tests;

/// <summary>
/// The simulated exchange's own rules, on an exchange whose simulated market is halted, so only
/// the market maker's resting quotes and the tests' accounts trade.
/// </summary>
public class SimExchangeMatchingTests : IDisposable
{
    private const string Spot = "BTCUSDT";
    private const string Perpetual = "BTCUSDT-PERP";
    /// <summary>
    /// One server per test, since xUnit creates a new instance for each test.
    /// </summary>
    private readonly SimExchangeServer _server;

    public SimExchangeMatchingTests()
    {
        var config = SimExchangeConfig.CreateDefault();
        foreach (var instrument in config.SimExchangeInstruments)
        {
            instrument.SimulationConfiguration.TradingHalted = true;
        }
        _server = new SimExchangeServer(config);
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Places a limit order for an account given by name; post-only is off unless asked for.
    /// </summary>
    private Task<SimExchangeOrderMessage> Limit(string account, string symbol, bool isBuy, decimal price, decimal quantity, bool postOnly = false)
        => _server.PlaceOrder(account, new SimExchangeOrderRequest { Symbol = symbol, IsBuy = isBuy, Price = price, Quantity = quantity, PostOnly = postOnly });

    [Fact]
    public async Task Orders_inside_the_spread_fill_in_price_time_order_and_a_remainder_rests()
    {
        var book = _server.GetOrderBook(Perpetual);
        // Ten below the best ask; the next line checks it is still above the best bid, so the
        // price crosses neither side.
        decimal price = book.Asks[0][0] - 10m;
        Assert.True(price > book.Bids[0][0]);

        var first = await Limit("seller-1", Perpetual, false, price, 0.3m);
        var second = await Limit("seller-2", Perpetual, false, price, 0.2m);
        // The buyer's 0.4 first takes seller-1's 0.3, which arrived first at the same price, then
        // 0.1 of seller-2's 0.2, leaving seller-2 part filled with 0.1.
        var taker = await Limit("buyer", Perpetual, true, price, 0.4m);

        Assert.Equal(OrderState.Filled, taker.State);
        Assert.Equal(price, taker.AverageFillPrice);
        Assert.Equal(OrderState.Filled, _server.GetOrders("seller-1").Single(o => o.OrderId == first.OrderId).State);
        var secondNow = _server.GetOrders("seller-2").Single(o => o.OrderId == second.OrderId);
        Assert.Equal(OrderState.PartFilled, secondNow.State);
        Assert.Equal(0.1m, secondNow.FilledQuantity);

        // This 0.5 takes seller-2's last 0.1 and rests the other 0.4 as the best bid at the same
        // price.
        var rest = await Limit("buyer", Perpetual, true, price, 0.5m);
        Assert.Equal(OrderState.PartFilled, rest.State);
        Assert.Equal(0.1m, rest.FilledQuantity);
        Assert.Equal(price, _server.GetOrderBook(Perpetual).Bids[0][0]);
        Assert.Equal(0.4m, _server.GetOrderBook(Perpetual).Bids[0][1]);
    }

    [Fact]
    public async Task A_market_order_walks_the_book_at_the_levels_prices()
    {
        var asks = _server.GetOrderBook(Spot).Asks;
        // All of the best ask level plus half of the next; for example, 1 at 100 and 2 at 101 give
        // 1 + 1 = 2.
        decimal quantity = asks[0][1] + asks[1][1] / 2;

        var order = await _server.PlaceOrder("taker", new SimExchangeOrderRequest { Symbol = Spot, IsBuy = true, OrderType = OrderType.Market, Quantity = quantity });

        Assert.Equal(OrderState.Filled, order.State);
        // Each level is weighted by the quantity taken from it: (100 × 1 + 101 × 1) / 2 = 100.5.
        decimal expected = (asks[0][0] * asks[0][1] + asks[1][0] * asks[1][1] / 2) / quantity;
        Assert.Equal(expected, order.AverageFillPrice, 8);
        Assert.Equal(2, _server.GetFills("taker").Count);
        // The first level is used up, so the old second level is now the best ask.
        Assert.Equal(asks[1][0], _server.GetOrderBook(Spot).Asks[0][0]);
    }

    [Fact]
    public async Task A_crossing_post_only_order_is_rejected_and_an_order_beyond_the_balance_is_refused()
    {
        decimal ask = _server.GetOrderBook(Spot).Asks[0][0];

        // A post-only buy at the best ask would take liquidity, so it is rejected without a fill.
        var postOnly = await Limit("account", Spot, true, ask, 0.01m, postOnly: true);
        Assert.Equal(OrderState.Rejected, postOnly.State);
        Assert.Empty(_server.GetFills("account"));

        // Relies on 2 BTC at the ask costing more than the starting balance; the refusal throws
        // and leaves the balance unchanged.
        var tooLarge = await Assert.ThrowsAsync<SimExchangeException>(() => Limit("account", Spot, true, ask, 2m));
        Assert.Contains("Insufficient", tooLarge.Message);
        Assert.Equal(SimExchangeServer.StartingBalance, _server.GetBalances("account").Single(b => b.Currency == "USDT").Available);
    }

    [Fact]
    public async Task Closing_a_perpetual_position_settles_its_result_in_the_wallet()
    {
        var book = _server.GetOrderBook(Perpetual);
        decimal entry = book.Asks[0][0] - 20m;
        // For example, an entry of 60,000 and an exit of 60,015 realise 0.2 × 15 = 3 USDT.
        decimal exit = entry + 15m;

        await Limit("maker", Perpetual, false, entry, 0.2m);
        // The trader buys the maker's resting sell, opening a long of 0.2 at the entry price.
        await Limit("trader", Perpetual, true, entry, 0.2m);
        var position = _server.GetPositions("trader").Single();
        Assert.Equal(0.2m, position.Quantity);
        Assert.Equal(entry, position.EntryPrice);

        await Limit("maker", Perpetual, true, exit, 0.2m);
        await Limit("trader", Perpetual, false, exit, 0.2m);

        var closed = _server.GetPositions("trader").Single();
        Assert.Equal(0m, closed.Quantity);
        Assert.Equal(0.2m * 15m, closed.RealisedPnl);
        decimal fees = _server.GetFills("trader").Sum(f => f.Fee);
        var wallet = _server.GetBalances("trader").Single(b => b.Currency == "USDT");
        Assert.Equal(SimExchangeServer.StartingBalance + 0.2m * 15m - fees, wallet.Total);
        // With the position closed, all of the wallet is expected to be available.
        Assert.Equal(wallet.Total, wallet.Available);
    }
}
