using System.Collections;

namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;

/// <summary>
/// Orders resting at one price in time priority: the first order added trades first.
/// Quantity is the sum of the orders' open quantities.
/// </summary>
internal class PriceLevel : IPriceLevel
{
    private readonly LinkedList<SimExchangeOrder> _orders = new();
    private readonly Dictionary<OrderId, LinkedListNode<SimExchangeOrder>> _nodes = new();

    public PriceLevel(Price price)
    {
        Price = price;
    }

    public int OrderCount => _orders.Count;
    public Price Price { get; private set; }
    public Quantity Quantity { get; private set; } = Quantity.Zero;

    public void AddOrder(SimExchangeOrder order)
    {
        if (order.OpenQuantity <= Quantity.Zero)
        {
            throw new ArgumentException(Constant.INVALID_SIZE, nameof(order));
        }
        _nodes[order.Id] = _orders.AddLast(order);
        Quantity = Quantity.Value + order.OpenQuantity.Value;
    }

    public bool RemoveOrder(SimExchangeOrder order)
    {
        if (!_nodes.Remove(order.Id, out var node))
        {
            return false;
        }
        _orders.Remove(node);
        Quantity = Quantity.Value - node.Value.OpenQuantity.Value;
        return true;
    }

    public void SetPrice(Price price)
    {
        Price = price;
        foreach (var order in _orders)
        {
            order.Price = price;
        }
    }

    /// <summary>
    /// Takes quantity from the order's open quantity. Returns true when that fills the order, which
    /// also removes it from the level.
    /// </summary>
    public bool Fill(SimExchangeOrder order, Quantity quantity)
    {
        if (order.OpenQuantity < quantity)
        {
            throw new InvalidOperationException(Constant.ORDER_QUANTITY_IS_LESS_THAN_REQUESTED_FILL_QUANTITY);
        }
        Quantity = Quantity.Value - quantity.Value;
        if (order.OpenQuantity == quantity)
        {
            // The caller books the fill on the order, so its open quantity still counts here.
            if (_nodes.Remove(order.Id, out var node))
            {
                _orders.Remove(node);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Lowers a resting order's size in place, keeping its place in the queue.
    /// </summary>
    public void DecrementQuantity(SimExchangeOrder order, Quantity quantityToDecrement)
    {
        if (quantityToDecrement <= Quantity.Zero || quantityToDecrement >= order.OpenQuantity)
        {
            throw new ArgumentException(Constant.INVALID_SIZE, nameof(quantityToDecrement));
        }
        order.OpenQuantity = order.OpenQuantity.Value - quantityToDecrement.Value;
        order.Quantity = order.Quantity.Value - quantityToDecrement.Value;
        Quantity = Quantity.Value - quantityToDecrement.Value;
    }

    public SimExchangeOrder? First => _orders.First?.Value;

    public IEnumerator<SimExchangeOrder> GetEnumerator() => _orders.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
