/*
 * Immutable value for one book level: price, size and a total.
 */
namespace MITEVEX.ViewModels.ViewModels.Orderbook
{
    public readonly record struct OrderbookItem
    {
        public decimal Price { get; init; }

        public decimal Size { get; init; }

        public decimal Total { get; init; }
    }
}
