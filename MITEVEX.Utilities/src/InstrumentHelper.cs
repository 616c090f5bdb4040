using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Utilities
{
    /// <summary>
    /// Rounding to an instrument's price and quantity steps, its order limits, and conversions
    /// between quote-currency amounts and quantities in the instrument's default quantity currency
    /// (base, quote, settlement currency or contracts of Multiplier in the multiplier currency).
    /// A missing step leaves a value as it is.
    /// </summary>
    public static class InstrumentHelper
    {
        /// <summary>
        /// Order limits are used at this share of the exchange's figure, so a rounded or slightly
        /// stale conversion never crosses the real limit.
        /// </summary>
        public const decimal SafetyMargin = 0.95m;

        private const decimal MinutesPerYear = 365m * 24m * 60m;

        #region Price steps
        public static decimal RoundPriceStepSizeUp(this ISWInstrument instrument, decimal price) =>
            RoundToStep(price, instrument.PriceStepSize, MidpointRounding.ToPositiveInfinity);

        public static decimal? RoundPriceStepSizeUp(this ISWInstrument instrument, decimal? price) =>
            price is decimal p ? instrument.RoundPriceStepSizeUp(p) : null;

        public static decimal RoundPriceStepSizeDown(this ISWInstrument instrument, decimal price) =>
            RoundToStep(price, instrument.PriceStepSize, MidpointRounding.ToNegativeInfinity);

        public static decimal? RoundPriceStepSizeDown(this ISWInstrument instrument, decimal? price) =>
            price is decimal p ? instrument.RoundPriceStepSizeDown(p) : null;

        public static decimal RoundPriceStepSizeTowardsZero(this ISWInstrument instrument, decimal price) =>
            RoundToStep(price, instrument.PriceStepSize, MidpointRounding.ToZero);

        public static decimal RoundPriceStepSizeAwayFromZero(this ISWInstrument instrument, decimal price) =>
            price >= 0
                ? RoundToStep(price, instrument.PriceStepSize, MidpointRounding.ToPositiveInfinity)
                : RoundToStep(price, instrument.PriceStepSize, MidpointRounding.ToNegativeInfinity);

        public static decimal? RoundPriceStepSizeAwayFromZero(this ISWInstrument instrument, decimal? price) =>
            price is decimal p ? instrument.RoundPriceStepSizeAwayFromZero(p) : null;
        #endregion

        #region Quantity steps
        /// <summary>
        /// Quantities are signed (negative sells), so Up and Down work on the size: Up moves away
        /// from zero, Down towards it.
        /// </summary>
        public static decimal RoundQuantityStepSizeUp(this ISWInstrument instrument, decimal quantity) =>
            quantity >= 0
                ? RoundToStep(quantity, instrument.QuantityStepSize, MidpointRounding.ToPositiveInfinity)
                : RoundToStep(quantity, instrument.QuantityStepSize, MidpointRounding.ToNegativeInfinity);

        public static decimal? RoundQuantityStepSizeUp(this ISWInstrument instrument, decimal? quantity) =>
            quantity is decimal q ? instrument.RoundQuantityStepSizeUp(q) : null;

        public static decimal RoundQuantityStepSizeDown(this ISWInstrument instrument, decimal quantity) =>
            RoundToStep(quantity, instrument.QuantityStepSize, MidpointRounding.ToZero);

        public static decimal? RoundQuantityStepSizeDown(this ISWInstrument instrument, decimal? quantity) =>
            quantity is decimal q ? instrument.RoundQuantityStepSizeDown(q) : null;

        /// <summary>
        /// To the nearest step, halves away from zero.
        /// </summary>
        public static decimal RoundToQuantityStepSize(this ISWInstrument instrument, decimal quantity) =>
            RoundToStep(quantity, instrument.QuantityStepSize, MidpointRounding.AwayFromZero);
        #endregion

        #region Order limits
        /// <summary>
        /// Market orders, and limit orders that take liquidity at once (IOC, FOK), are held to the
        /// market limit when the instrument has one; other orders to the limit-order limit.
        /// </summary>
        public static decimal? GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(this ISWInstrument instrument,
            OrderType orderType = OrderType.Limit, TimeInForce timeInForce = TimeInForce.GTC)
        {
            decimal? max = IsTaker(orderType, timeInForce)
                ? instrument.MaxQuantityMarket ?? instrument.MaxQuantityLimit
                : instrument.MaxQuantityLimit;
            return max is decimal m ? instrument.RoundQuantityStepSizeDown(m * SafetyMargin) : null;
        }

        /// <summary>
        /// The maximum order value in MaxValueCurrency, by the same rule as the quantity limit.
        /// </summary>
        public static decimal? GetMaxValueWithSafetyMarginBasedOnOrderTypeInMaxValueCurrency(ISWInstrument instrument,
            OrderType orderType, TimeInForce timeInForce)
        {
            decimal? max = IsTaker(orderType, timeInForce)
                ? instrument.MaxValueMarket ?? instrument.MaxValueLimit
                : instrument.MaxValueLimit;
            return max * SafetyMargin;
        }

        /// <summary>
        /// The largest quantity allowed at a price: the smaller of the quantity limit and the value
        /// limit turned into a quantity. Null when the instrument has neither.
        /// </summary>
        public static async Task<decimal?> GetMaximumQuantityWithSafetyMarginInDefaultQuantityCurrency(ITheCurrencyConverter currencyConverter,
            ISWInstrument instrument, OrderType orderType, TimeInForce timeInForce, decimal price)
        {
            decimal? maxQuantity = instrument.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(orderType, timeInForce);
            decimal? maxValue = GetMaxValueWithSafetyMarginBasedOnOrderTypeInMaxValueCurrency(instrument, orderType, timeInForce);
            if (maxValue == null)
                return maxQuantity;

            decimal? maxValueInQuote = await ConvertToQuote(currencyConverter, instrument, instrument.MaxValueCurrency, maxValue.Value);
            if (maxValueInQuote == null || price <= 0)
                return maxQuantity;

            decimal? fromValue = await QuoteToDefaultQuantity(currencyConverter, instrument, maxValueInQuote.Value, price);
            if (fromValue == null)
                return maxQuantity;

            decimal quantity = instrument.RoundQuantityStepSizeDown(fromValue.Value);
            return maxQuantity is decimal q ? Math.Min(q, quantity) : quantity;
        }

        /// <summary>
        /// The instrument's minimum order value as a quantity at a price, rounded up to the step so
        /// an order of that size meets the minimum. Null when the instrument has no minimum value
        /// or it cannot be converted.
        /// </summary>
        public static async Task<decimal?> GetMinimumValueInDefaultQuantityCurrency(this ITheCurrencyConverter currencyConverter,
            ISWInstrument instrument, decimal price)
        {
            if (instrument.MinValue is not decimal minValue || price <= 0)
                return null;

            decimal? minValueInQuote = await ConvertToQuote(currencyConverter, instrument, instrument.MinValueCurrency, minValue);
            if (minValueInQuote == null)
                return null;

            decimal? quantity = await QuoteToDefaultQuantity(currencyConverter, instrument, minValueInQuote.Value, price);
            return quantity is decimal q ? instrument.RoundQuantityStepSizeUp(q) : null;
        }

        /// <summary>
        /// The best buy price the exchange accepts for a limit order, given the price it is
        /// measured from.
        /// </summary>
        public static decimal GetHighestIntoTheBookBuyPrice(ISWInstrument instrument, decimal price) =>
            instrument.RoundPriceStepSizeDown(price * (instrument.BidPriceLimitMultiplierUp ?? 1m));

        public static decimal GetLowestIntoTheBookSellPrice(ISWInstrument instrument, decimal price) =>
            instrument.RoundPriceStepSizeUp(price * (instrument.AskPriceLimitMultiplierDown ?? 1m));

        public static decimal GetHighestOutTheMoneySellPrice(ISWInstrument instrument, decimal price) =>
            instrument.RoundPriceStepSizeDown(price * (instrument.AskPriceLimitMultiplierUp ?? 1m));
        #endregion

        #region Conversions
        /// <summary>
        /// A quote-currency amount as a quantity in the default quantity currency at a price;
        /// optionally rounded down to the quantity step.
        /// </summary>
        public static async Task<decimal> ConvertQuantityInQuoteCurrencyToDefaultCurrency(ITheCurrencyConverter currencyConverter,
            ISWInstrument instrument, decimal price, decimal quantityInQuoteCurrency, bool roundDownToQuantityStep)
        {
            decimal quantity = await QuoteToDefaultQuantity(currencyConverter, instrument, quantityInQuoteCurrency, price)
                ?? throw new InvalidOperationException($"Could not convert {instrument.QuoteCurrency} into the default quantity currency of {instrument.SymbolSW}.");
            return roundDownToQuantityStep ? instrument.RoundQuantityStepSizeDown(quantity) : quantity;
        }

        public static decimal ConvertQuantityFromContractsToMultiplierCurrency(decimal quantityInContracts, ISWInstrument instrument) =>
            quantityInContracts * (instrument.Multiplier ?? 1m);

        /// <summary>
        /// A funding rate per funding interval as a simple yearly rate; null without a rate or an
        /// interval.
        /// </summary>
        public static decimal? CalculateAPR(ISWInstrument instrument, decimal? fundingRate)
        {
            if (fundingRate == null || instrument?.FundingIntervalInMinutes is not decimal interval || interval <= 0)
                return null;
            return fundingRate.Value * MinutesPerYear / interval;
        }
        #endregion

        #region Private helpers
        private static bool IsTaker(OrderType orderType, TimeInForce timeInForce) =>
            orderType == OrderType.Market || timeInForce is TimeInForce.IOC or TimeInForce.FOK;

        private static decimal RoundToStep(decimal value, decimal? step, MidpointRounding mode)
        {
            if (step is not decimal s || s <= 0)
                return value;
            return Math.Round(value / s, 0, mode) * s;
        }

        private static async Task<decimal?> ConvertToQuote(ITheCurrencyConverter currencyConverter, ISWInstrument instrument, string currency, decimal amount)
        {
            if (string.IsNullOrEmpty(currency) || currency == instrument.QuoteCurrency)
                return amount;
            var conversion = await currencyConverter.ConvertCurrency(currency, instrument.QuoteCurrency, amount, instrument.ExchangeName, instrument.ExchangeSite);
            return conversion?.ReturnedValue;
        }

        private static async Task<decimal?> QuoteToDefaultQuantity(ITheCurrencyConverter currencyConverter, ISWInstrument instrument, decimal quoteAmount, decimal price)
        {
            if (instrument.DefaultQuantityCurrencyType == CurrencyType.Contracts)
            {
                decimal? inMultiplierCurrency = await QuoteToCurrency(currencyConverter, instrument, instrument.MultiplierCurrencyType, quoteAmount, price);
                decimal multiplier = instrument.Multiplier is decimal m && m != 0 ? m : 1m;
                return inMultiplierCurrency / multiplier;
            }
            return await QuoteToCurrency(currencyConverter, instrument, instrument.DefaultQuantityCurrencyType, quoteAmount, price);
        }

        private static async Task<decimal?> QuoteToCurrency(ITheCurrencyConverter currencyConverter, ISWInstrument instrument, CurrencyType currencyType, decimal quoteAmount, decimal price)
        {
            string currency = instrument.GetCurrencyString(currencyType);
            if (currencyType == CurrencyType.QuoteCurrency || currency == instrument.QuoteCurrency)
                return quoteAmount;
            if (currencyType == CurrencyType.BaseCurrency || currency == instrument.BaseCurrency)
                return price == 0 ? null : quoteAmount / price;
            if (string.IsNullOrEmpty(currency))
                return null;
            var conversion = await currencyConverter.ConvertCurrency(instrument.QuoteCurrency, currency, quoteAmount, instrument.ExchangeName, instrument.ExchangeSite);
            return conversion?.ReturnedValue;
        }
        #endregion
    }
}
