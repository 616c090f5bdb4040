/*
 * Keeps one instrument's order book and matches orders against it under a single SemaphoreSlim.
 * AddOrder, CancelOrder, DecrementOrderQuantity and CancelExpiredOrder each hold that lock for the
 * whole operation, and the read properties take it too and hand back copies. AddOrder runs Match,
 * which checks the order, walks the opposite side through OrderBook and PriceLevel, books fills
 * with fees from the IFeeProvider, and then rests, cancels or rejects what is left. Resting
 * good-till-date orders are indexed by expiry second in a sorted map, and matching, cancelling and
 * expiry keep that map in step with the book. MarketPrice follows the last trade.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;

/// <summary>
/// Price-time priority matching for one instrument. An incoming order trades against the best
/// opposite levels while prices cross, each trade at the resting order's price; what is left of a
/// limit order rests, what is left of a market or immediate-or-cancel order is cancelled. Calls are
/// serialised, so results come in the order the calls were made.
/// </summary>
public class MatchingEngine : IMatchingEngine
{
    /// <summary>
    /// One permit, so matching, cancels and reads run one at a time; the async methods await it,
    /// while CancelExpiredOrder and the read properties block on it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly IFeeProvider _feeProvider;
    /// <summary>
    /// Ids of orders that came to rest, added only while AcceptedOrderTrackingEnabled is true; no
    /// method of this class removes entries.
    /// </summary>
    private readonly List<OrderId> _acceptedOrders = new();
    /// <summary>
    /// Expiry in Unix seconds mapped to the resting orders that expire then; sorted by key so every
    /// expiry up to a timestamp can be picked out.
    /// </summary>
    private readonly SortedDictionary<int, HashSet<OrderId>> _goodTillDateOrders = new();
    /// <summary>
    /// Static, so trade ids form one sequence across every MatchingEngine in the process.
    /// </summary>
    private static long _lastTradeId;

    public MatchingEngine(int symbol, IFeeProvider feeProvider)
    {
        OrderBook = new OrderBook(symbol);
        _feeProvider = feeProvider;
    }

    public IEnumerable<OrderId> AcceptedOrders => Locked(() => _acceptedOrders.ToList());

    public bool AcceptedOrderTrackingEnabled { get; set; }

    public IEnumerable<SimExchangeOrder> CurrentOrders => Locked(() => OrderBook.Orders.ToList());

    /// <summary>
    /// Copies each id set as well as the map, so callers never see later changes.
    /// </summary>
    public IEnumerable<KeyValuePair<int, HashSet<OrderId>>> GoodTillDateOrders => Locked(() => _goodTillDateOrders.Select(kv => new KeyValuePair<int, HashSet<OrderId>>(kv.Key, kv.Value.ToHashSet())).ToList());

    /// <summary>
    /// The price of the last trade, or the price it was initialised with.
    /// </summary>
    public Price MarketPrice { get; private set; }

    public OrderBook OrderBook { get; }

    public void InitializeMarketPrice(Price marketPrice)
    {
        MarketPrice = marketPrice;
    }

    /// <summary>
    /// isOrderTriggered is passed on to Match, where it lets a triggered stop skip the post-only
    /// check.
    /// </summary>
    public async Task<SimExchangeOrderMatchingResult> AddOrder(SimExchangeOrder incomingOrder, bool isOrderTriggered = false)
    {
        await _lock.WaitAsync();
        try
        {
            return Match(incomingOrder, isOrderTriggered);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<SimExchangeOrderMatchingResultStatus> CancelOrder(OrderId orderId)
    {
        await _lock.WaitAsync();
        try
        {
            // False when the order isn't resting here, for example because it was already filled
            // or cancelled.
            return CancelRestingOrder(orderId) ? SimExchangeOrderMatchingResultStatus.OrderCancelled : SimExchangeOrderMatchingResultStatus.OrderNotFound;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Cancels every good-till-date order whose expiry is at or before timestamp (Unix seconds).
    /// </summary>
    public void CancelExpiredOrder(int timestamp)
    {
        _lock.Wait();
        try
        {
            // The keys are copied first because cancelling removes emptied entries from this map
            // while it is being walked.
            foreach (var expiry in _goodTillDateOrders.Keys.Where(k => k <= timestamp).ToList())
            {
                // The set is copied for the same reason: ForgetExpiry removes each cancelled id
                // from it.
                foreach (var orderId in _goodTillDateOrders[expiry].ToList())
                {
                    CancelRestingOrder(orderId);
                }
                // Also drops ids whose orders had already left the book; CancelRestingOrder
                // returns false for those and does not remove them.
                _goodTillDateOrders.Remove(expiry);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Lowers a resting order's quantity by the given amount and keeps its time priority.
    /// </summary>
    public async Task<SimExchangeOrderMatchingResultStatus> DecrementOrderQuantity(OrderId orderId, Quantity quantityToDecrement)
    {
        await _lock.WaitAsync();
        try
        {
            if (!OrderBook.TryGetOrder(orderId, out var order))
            {
                return SimExchangeOrderMatchingResultStatus.OrderNotFound;
            }
            // Only a strict reduction is allowed. Zero or less is invalid, and taking all of the
            // open quantity would leave an empty order, so removal is left to CancelOrder.
            if (quantityToDecrement <= Quantity.Zero || quantityToDecrement >= order.OpenQuantity)
            {
                return SimExchangeOrderMatchingResultStatus.InvalidOrder;
            }
            // Lowers the open quantity, the original quantity and the level total together. With
            // open 5 and a decrement of 2, open becomes 3 and the order keeps its place in the
            // queue.
            OrderBook.DecrementQuantity(order, quantityToDecrement);
            order.UpdatedUTC = DateTime.UtcNow;
            return order.FilledQuantity > Quantity.Zero ? SimExchangeOrderMatchingResultStatus.OrderPartiallyFilled : SimExchangeOrderMatchingResultStatus.OrderAccepted;
        }
        finally
        {
            _lock.Release();
        }
    }

    private SimExchangeOrderMatchingResult Match(SimExchangeOrder order, bool isOrderTriggered)
    {
        var result = new SimExchangeOrderMatchingResult { Order = order };
        // Checked before anything touches the book; a market order's price is not checked.
        if (order.Quantity <= Quantity.Zero || (order.OrderType == OrderType.Limit && order.Price <= new Price(0)))
        {
            return Reject(result, SimExchangeOrderMatchingResultStatus.InvalidOrder, Constant.INVALID_SIZE);
        }
        // An id that is already resting here is refused, so one order can't sit in the book twice.
        if (OrderBook.TryGetOrder(order.Id, out _))
        {
            return Reject(result, SimExchangeOrderMatchingResultStatus.DuplicateOrder, Constant.INVALID_MESSAGE);
        }

        // A re-added (amended) order keeps what it already filled and trades only the rest.
        order.OpenQuantity = order.Quantity.Value - order.FilledQuantity.Value;
        // For example, a quantity of 10 with 10 already filled leaves nothing to trade, so the
        // order is rejected.
        if (order.OpenQuantity <= Quantity.Zero)
        {
            return Reject(result, SimExchangeOrderMatchingResultStatus.InvalidOrder, Constant.INVALID_SIZE);
        }
        order.UpdatedUTC = DateTime.UtcNow;
        // The first arrival stamps CreatedUTC; a re-added order keeps the value it already has.
        if (order.CreatedUTC == default)
        {
            order.CreatedUTC = order.UpdatedUTC;
        }
        bool isMarket = order.OrderType == OrderType.Market;

        // A triggered stop has already decided to trade, so post-only no longer applies to it.
        if (order.PostOnly && !isMarket && !isOrderTriggered && Crosses(order))
        {
            return Reject(result, SimExchangeOrderMatchingResultStatus.PostOnlyRejected, "Post-only order would have traded on arrival.");
        }
        // Counts the crossing liquidity before any trade, so a fill-or-kill order either trades in
        // full or leaves the book untouched.
        if (order.TimeInForce == TimeInForce.FillOrKill && AvailableToTrade(order) < order.OpenQuantity)
        {
            return Reject(result, SimExchangeOrderMatchingResultStatus.FillOrKillRejected, "Fill-or-kill order could not be filled in full.");
        }

        var opposite = OrderBook.OppositeSide(order.IsBuy);
        // The taker pays at its own fee tier; each maker's tier is looked up per trade.
        var fee = _feeProvider.GetFee(order.FeeId);
        // Each pass trades against the first order of the best opposite level. Example: a buy
        // limit 10 at 101 against asks 100×4, 101×3 and 102×5 trades 4 at 100, then 3 at 101, and
        // stops because 101 is below 102.
        while (order.OpenQuantity > Quantity.Zero && opposite.Count > 0 && Crosses(order))
        {
            var level = opposite.First().Value;
            // Never null, because FillResting drops a level once its last order goes, so every
            // level left has an order.
            var maker = level.First!;
            // The smaller of the two open quantities, so each trade uses up at least one side.
            Quantity traded = Math.Min(order.OpenQuantity.Value, maker.OpenQuantity.Value);
            var makerFee = _feeProvider.GetFee(maker.FeeId).MakerFee(level.Price, traded);
            // At tier 0 (taker rate 0.0005), 4 at 100 costs 4 × 100 × 0.0005 = 0.2.
            var takerFee = fee.TakerFee(level.Price, traded);
            var executed = DateTime.UtcNow;

            // Runs before the fill is booked on the orders, because PriceLevel.Fill decides
            // whether the maker is filled from its open quantity as it stands now.
            OrderBook.FillResting(level, maker, traded);
            maker.ApplyFill(level.Price, traded, makerFee);
            maker.UpdatedUTC = executed;
            order.ApplyFill(level.Price, traded, takerFee);
            order.UpdatedUTC = executed;
            // A filled maker has already left the book, so its expiry entry is removed too.
            if (maker.State == OrderState.Filled)
            {
                ForgetExpiry(maker);
            }
            MarketPrice = level.Price;
            // The fill holds clones of both orders as they stand after this trade; the trade id
            // comes from the shared static counter.
            result.Fills.Add(new SimExchangeFill(maker.Clone(), order.Clone(), level.Price, traded, makerFee, takerFee, executed) { TradeId = Interlocked.Increment(ref _lastTradeId) });
        }

        // An order that traded in full never rests, whatever its time in force.
        if (order.OpenQuantity == Quantity.Zero)
        {
            result.Status = SimExchangeOrderMatchingResultStatus.OrderFilled;
            return result;
        }
        // What is left of a market, immediate-or-cancel or fill-or-kill order never rests.
        if (isMarket || order.TimeInForce is TimeInForce.ImmediateOrCancel or TimeInForce.FillOrKill)
        {
            // A market order that found nothing is rejected; an immediate-or-cancel or
            // fill-or-kill order with no fills is reported as cancelled instead.
            if (result.Fills.Count == 0 && isMarket)
            {
                return Reject(result, SimExchangeOrderMatchingResultStatus.NoLiquidity, "No liquidity for market order.");
            }
            order.State = OrderState.Cancelled;
            result.Status = SimExchangeOrderMatchingResultStatus.OrderCancelled;
            return result;
        }

        // Only limit remainders reach this point. Each rests at its own price, behind the orders
        // already at that level.
        OrderBook.AddOrder(order);
        order.State = order.FilledQuantity > Quantity.Zero ? OrderState.PartFilled : OrderState.Open;
        // Only orders that rest and carry an expiry are indexed, so that CancelExpiredOrder can
        // reach them.
        if (order.TimeInForce == TimeInForce.GoodTillDate && order.GoodTillDate is int expiry)
        {
            if (!_goodTillDateOrders.TryGetValue(expiry, out var ids))
            {
                _goodTillDateOrders[expiry] = ids = new HashSet<OrderId>();
            }
            ids.Add(order.Id);
        }
        if (AcceptedOrderTrackingEnabled)
        {
            _acceptedOrders.Add(order.Id);
        }
        // Continuing the example above, the buy rests 3 at 101 as PartFilled and the result is
        // OrderPartiallyFilled.
        result.Status = result.Fills.Count > 0 ? SimExchangeOrderMatchingResultStatus.OrderPartiallyFilled : SimExchangeOrderMatchingResultStatus.OrderAccepted;
        return result;
    }

    /// <summary>
    /// Marks the order itself as rejected, so anyone holding the order sees that state too.
    /// </summary>
    private static SimExchangeOrderMatchingResult Reject(SimExchangeOrderMatchingResult result, SimExchangeOrderMatchingResultStatus status, string error)
    {
        result.Order.State = OrderState.Rejected;
        result.Status = status;
        result.Error = error;
        return result;
    }

    private bool Crosses(SimExchangeOrder order)
    {
        // A buy compares with the lowest ask and a sell with the highest bid. An empty opposite
        // side never crosses, even for a market order.
        var best = order.IsBuy ? OrderBook.BestAsk : OrderBook.BestBid;
        if (best is not Price bestPrice)
        {
            return false;
        }
        if (order.OrderType == OrderType.Market)
        {
            return true;
        }
        return order.IsBuy ? order.Price >= bestPrice : order.Price <= bestPrice;
    }

    private Quantity AvailableToTrade(SimExchangeOrder order)
    {
        decimal available = 0;
        foreach (var level in OrderBook.OppositeSide(order.IsBuy).Values)
        {
            // Levels come best first, so the first level that doesn't cross ends the count; for a
            // market order every level counts.
            bool crosses = order.OrderType == OrderType.Market || (order.IsBuy ? order.Price >= level.Price : order.Price <= level.Price);
            if (!crosses)
            {
                break;
            }
            available += level.Quantity.Value;
        }
        return available;
    }

    private bool CancelRestingOrder(OrderId orderId)
    {
        // Fails when the order isn't in the book or when OrderBook cannot remove it.
        if (!OrderBook.TryGetOrder(orderId, out var order) || !OrderBook.RemoveOrder(order))
        {
            return false;
        }
        order.State = OrderState.Cancelled;
        order.UpdatedUTC = DateTime.UtcNow;
        ForgetExpiry(order);
        return true;
    }

    private void ForgetExpiry(SimExchangeOrder order)
    {
        // Removes the id from its expiry set and drops the set once it is empty, so the map holds
        // no empty keys.
        if (order.GoodTillDate is int expiry && _goodTillDateOrders.TryGetValue(expiry, out var ids))
        {
            ids.Remove(order.Id);
            if (ids.Count == 0)
            {
                _goodTillDateOrders.Remove(expiry);
            }
        }
    }

    /// <summary>
    /// Runs a read under the same lock as matching. Callers pass a function that copies, so the
    /// lock isn't held while the results are used.
    /// </summary>
    private T Locked<T>(Func<T> read)
    {
        _lock.Wait();
        try
        {
            return read();
        }
        finally
        {
            _lock.Release();
        }
    }
}
