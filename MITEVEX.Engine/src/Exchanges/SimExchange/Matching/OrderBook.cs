namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;

/// <summary>
/// The resting orders of one instrument: bids best (highest) first, asks best (lowest) first.
/// </summary>
public class OrderBook
{
    private readonly SortedDictionary<Price, PriceLevel> _bids = new(Comparer<Price>.Create((a, b) => b.CompareTo(a)));
    private readonly SortedDictionary<Price, PriceLevel> _asks = new();
    private readonly Dictionary<OrderId, SimExchangeOrder> _orders = new();

    public int Symbol { get; }

    public OrderBook(int symbol)
    {
        Symbol = symbol;
    }

    public Price? BestBid => _bids.Count > 0 ? _bids.First().Key : null;
    public Price? BestAsk => _asks.Count > 0 ? _asks.First().Key : null;

    public IEnumerable<SimExchangeOrder> Orders => _orders.Values;

    public bool TryGetOrder(OrderId orderId, out SimExchangeOrder order) => _orders.TryGetValue(orderId, out order!);

    /// <summary>
    /// Levels as price and total open quantity, best first, at most depth of them.
    /// </summary>
    public List<(Price Price, Quantity Quantity)> GetBids(int depth) => _bids.Values.Take(depth).Select(l => (l.Price, l.Quantity)).ToList();
    public List<(Price Price, Quantity Quantity)> GetAsks(int depth) => _asks.Values.Take(depth).Select(l => (l.Price, l.Quantity)).ToList();

    internal SortedDictionary<Price, PriceLevel> Side(bool isBuy) => isBuy ? _bids : _asks;
    internal SortedDictionary<Price, PriceLevel> OppositeSide(bool isBuy) => isBuy ? _asks : _bids;

    internal void AddOrder(SimExchangeOrder order)
    {
        var side = Side(order.IsBuy);
        if (!side.TryGetValue(order.Price, out var level))
        {
            level = new PriceLevel(order.Price);
            side.Add(order.Price, level);
        }
        level.AddOrder(order);
        _orders[order.Id] = order;
    }

    internal bool RemoveOrder(SimExchangeOrder order)
    {
        if (!_orders.Remove(order.Id))
        {
            return false;
        }
        var side = Side(order.IsBuy);
        if (side.TryGetValue(order.Price, out var level))
        {
            level.RemoveOrder(order);
            if (level.OrderCount == 0)
            {
                side.Remove(order.Price);
            }
        }
        return true;
    }

    /// <summary>
    /// Books a trade against a resting order; a filled order leaves the book, and so does an
    /// emptied level.
    /// </summary>
    internal void FillResting(PriceLevel level, SimExchangeOrder order, Quantity quantity)
    {
        if (level.Fill(order, quantity))
        {
            _orders.Remove(order.Id);
        }
        if (level.OrderCount == 0)
        {
            Side(order.IsBuy).Remove(level.Price);
        }
    }

    internal void DecrementQuantity(SimExchangeOrder order, Quantity quantity)
    {
        Side(order.IsBuy)[order.Price].DecrementQuantity(order, quantity);
    }
}
