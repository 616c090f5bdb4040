/*
 * One price level of the simulated book: an enumerable set of orders with a count, a price and a
 * Quantity, where orders are added, removed, filled or reduced.
 */
using System.Collections;


namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;
internal interface IPriceLevel : IEnumerable<SimExchangeOrder>
{
    int OrderCount { get; }

    Price Price { get; }
    Quantity Quantity { get; }

    void AddOrder(SimExchangeOrder order);

    bool RemoveOrder(SimExchangeOrder order);

    void SetPrice(Price price);

    bool Fill(SimExchangeOrder order, Quantity quantity);

    void DecrementQuantity(SimExchangeOrder order, Quantity quantityToDecrement);
}
