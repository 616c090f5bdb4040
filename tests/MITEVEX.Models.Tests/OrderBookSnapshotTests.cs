/*
 * Checks EstimateMarketFill on a two-level book, where a positive size buys from the offers and a
 * negative size sells into the bids.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.Tests;

public class OrderBookSnapshotTests
{
    private static OrderBookSnapshot Book() => new()
    {
        Bids = { new OrderBookEntry { Price = 99m, Size = 1m }, new OrderBookEntry { Price = 98m, Size = 5m } },
        Offers = { new OrderBookEntry { Price = 100m, Size = 1m }, new OrderBookEntry { Price = 102m, Size = 5m } },
    };

    [Fact]
    public void A_market_buy_sweeps_offers_and_a_sell_sweeps_bids()
    {
        var buy = Book().EstimateMarketFill(2m);
        // Two units take 1 at 100 and 1 at 102, an average of 101; 101 against the best offer of
        // 100 is a slippage of 0.01.
        Assert.Equal(101m, buy.AveragePrice);
        Assert.Equal(2m, buy.FilledSize);
        Assert.Equal(0.01m, buy.Slippage);

        var sell = Book().EstimateMarketFill(-10m);
        // Selling 10 uses up all 6 units of bids, so only -6 is filled, at (99 + 490) / 6.
        Assert.Equal(-6m, sell.FilledSize);
        Assert.Equal((99m + 5 * 98m) / 6m, sell.AveragePrice);
    }
}
