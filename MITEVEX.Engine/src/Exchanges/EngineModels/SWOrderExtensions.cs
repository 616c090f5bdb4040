using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Models.Private
{
    /// <summary>
    /// Updates an order from an exchange's unsigned quantities and its side: the engine keeps a
    /// sell's quantities negative. A value the exchange did not send leaves the order's as it is.
    /// </summary>
    public static class SWOrderExtensions
    {
        private static decimal Signed(bool isSell, decimal value) => isSell ? -Math.Abs(value) : Math.Abs(value);

        public static void UpdateQuantity(this SWOrder order, bool isSell, decimal? quantity)
        {
            order.BuySell = isSell ? BuySell.Sell : BuySell.Buy;
            if (order.OrderSide == default)
            {
                order.OrderSide = isSell ? OrderSide.Sell : OrderSide.Buy;
            }
            if (quantity != null)
            {
                order.QuantityExchange = Signed(isSell, quantity.Value);
            }
        }

        public static void UpdateFilledQuantity(this SWOrder order, bool isSell, decimal? filledQuantity)
        {
            if (filledQuantity != null)
            {
                order.FilledQuantity = Signed(isSell, filledQuantity.Value);
            }
        }

        /// <summary>
        /// The filled value in the quote currency as the exchange reports it; without one, the
        /// filled quantity at the average price, or else converted at the bob's own prices.
        /// </summary>
        public static async Task UpdateFilledQuantityQuoteAndAveragePrice(this SWOrder order, IEngineBob bob, bool isSell, decimal? filledQuantityQuote, decimal? averagePrice, TheCurrencyConverter currencyConverter)
        {
            if (averagePrice is > 0)
            {
                order.AveragePrice = averagePrice;
            }
            if (filledQuantityQuote != null)
            {
                order.FilledQuantityQuote = Signed(isSell, filledQuantityQuote.Value);
            }
            else if (order.FilledQuantity != null && order.AveragePrice != null)
            {
                order.FilledQuantityQuote = order.FilledQuantity * order.AveragePrice;
            }
            else if (order.FilledQuantity != null)
            {
                var conversion = await currencyConverter.ConvertCurrency(order.BaseCurrency, order.QuoteCurrency, order.FilledQuantity, bob.ExchangeName, bob.ExchangeSite);
                order.FilledQuantityQuote = conversion.ReturnedValue;
            }
        }
    }
}
