/*
 * Feeds fixed orders and positions for one account to TradingViewTradingProjector.CreateState and
 * checks which ones the chart gets. Ids are built as key|order|id and key|position|id.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.DMA.Chart;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// What the DMA window's chart shows for the selected account and instrument.
/// </summary>
public class DmaChartTests
{
    /// <summary>
    /// The account context for key-1 and symbol BTC-USDT that orders and positions are matched
    /// against.
    /// </summary>
    private static readonly TradingViewAccountContext Account = new("key-1", "Main", "BINANCE:BTCUSDT", "BTC-USDT", 0,
        ExchangeName.Binance, ExchangeSite.Global, true, null, 0.1m, 0.001m, 0.001m, null, "BTC", "BTC", "USDT");

    /// <summary>
    /// Builds a buy limit of 2 at 100, which counts as active only when Accepted or Routed.
    /// </summary>
    private static SWOrderDTO Order(int id, OrderState state, string key = "key-1", string symbol = "BTC-USDT") => new()
    {
        UniqueId = id, ApiKeyUniqueId = key, SymbolSW = symbol, ExchangeName = ExchangeName.Binance, ExchangeSite = ExchangeSite.Global,
        OrderType = OrderType.Limit, BuySell = BuySell.Buy, Price = 100m, QuantityExchange = 2m, CanAmendOrder = true,
        IsActive = state is OrderState.Accepted or OrderState.Routed, OrderState = state,
    };

    [Fact]
    public void ChartShowsTheSelectedAccountsWorkingOrdersAndOpenPositions()
    {
        SWOrderDTO[] orders =
        [
            Order(1, OrderState.Accepted),
            Order(2, OrderState.Routed),
            Order(3, OrderState.Filled),
            Order(4, OrderState.Cancelled),
            Order(5, OrderState.Accepted, key: "key-2"),
            Order(6, OrderState.Accepted, symbol: "ETH-USDT"),
        ];
        SWPositionDTO[] positions =
        [
            new() { UniqueId = 7, ApiKeyUniqueId = "key-1", SymbolSW = "BTC-USDT", ExchangeName = ExchangeName.Binance, ExchangeSite = ExchangeSite.Global,
                PositionSide = PositionSide.Short, QuantityExchange = -3m, EntryPriceQuoteCurrency = 101m },
            new() { UniqueId = 8, ApiKeyUniqueId = "key-1", SymbolSW = "BTC-USDT", ExchangeName = ExchangeName.Binance, ExchangeSite = ExchangeSite.Global,
                QuantityExchange = 0m },
        ];

        // Order 4 was on the chart before it was cancelled, so its final state is shown; order 3
        // was not, so its fill is left to the history.
        var state = TradingViewTradingProjector.CreateState(Account, orders, positions, new HashSet<string> { "key-1|order|4" });

        // Orders 5 and 6 drop out for their other key and other symbol, and filled order 3 is not
        // in the set. Order 1 is working and movable. Routed order 2 is placing and not movable,
        // though CanAmendOrder is true.
        Assert.Equal(
            [("key-1|order|1", "working", true), ("key-1|order|2", "placing", false), ("key-1|order|4", "canceled", false)],
            state.Orders.Select(x => (x.Id, x.Status, x.CanModifyPrice)));
        var position = Assert.Single(state.Positions);
        // Position 7's quantity of -3 becomes a sell of 3 at 101, and position 8, with quantity 0,
        // is left off.
        Assert.Equal(("key-1|position|7", "sell", 3m, 101m), (position.Id, position.Side, position.Quantity, position.AveragePrice));
        Assert.Equal("Main", state.Account.Name);
    }
}
