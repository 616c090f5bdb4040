/*
 * Contract of the simulated matching engine. It exposes the order book, the market price, current
 * orders and good-till-date orders, and it can track accepted order IDs when that is enabled.
 * Orders enter through AddOrder and leave through CancelOrder or CancelExpiredOrder.
 */
namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;
public interface IMatchingEngine
{
    IEnumerable<OrderId> AcceptedOrders { get; }

    bool AcceptedOrderTrackingEnabled { get; set; }
    IEnumerable<SimExchangeOrder> CurrentOrders { get; }
    IEnumerable<KeyValuePair<int, HashSet<OrderId>>> GoodTillDateOrders { get; }
    Price MarketPrice { get; }
    OrderBook OrderBook { get; }

    /// <summary>
    /// isOrderTriggered defaults to false for ordinary submissions.
    /// </summary>
    Task<SimExchangeOrderMatchingResult> AddOrder(SimExchangeOrder incomingOrder, bool isOrderTriggered = false);

    /// <summary>
    /// The int timestamp has the same type as the int keys of GoodTillDateOrders.
    /// </summary>
    void CancelExpiredOrder(int timestamp);

    Task<SimExchangeOrderMatchingResultStatus> CancelOrder(OrderId orderId);

    void InitializeMarketPrice(Price marketPrice);
}
