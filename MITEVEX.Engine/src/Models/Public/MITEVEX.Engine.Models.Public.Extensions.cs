/*
 * Refreshes an existing SWInstrument in place from another instrument's data. It copies identity,
 * symbol mapping, contract terms, quantity, value and price limits, step sizes, and supported
 * order features from any ISWInstrument. The same object is kept, so other code holding a
 * reference to it sees the new values.
 */
using MITEVEX.Models.DTO.Public;

namespace MITEVEX.Engine.Models.Public
{
    public static class SWEngineModelsPublicExtensions
    {
        /// <summary>
        /// Every listed property is assigned without first comparing it, so any change detection is
        /// up to the SWInstrument setters. Unlike FavouriteItem.Update, nothing reports whether
        /// anything changed. A null instance or incoming fails with NullReferenceException on the
        /// first assignment. Assignments run in order, so an exception thrown by any setter leaves
        /// the earlier fields already overwritten.
        /// </summary>
        public static void Update(this SWInstrument instance, ISWInstrument incoming)
        {
            // HashCode is overwritten first, so the instance takes on the incoming instrument's
            // identity along with its other data.
            instance.HashCode = incoming.HashCode;
            instance.BobId = incoming.BobId;
            instance.ExchangeName = incoming.ExchangeName;
            instance.ExchangeSite = incoming.ExchangeSite;
            instance.SymbolExchange = incoming.SymbolExchange;
            instance.SymbolSW = incoming.SymbolSW;
            instance.ExchangeTradingView = incoming.ExchangeTradingView;
            instance.SymbolTradingView = incoming.SymbolTradingView;
            instance.ExchangeInstrumentKind = incoming.ExchangeInstrumentKind;
            instance.InstrumentKind = incoming.InstrumentKind;
            instance.BaseCurrency = incoming.BaseCurrency;
            instance.QuoteCurrency = incoming.QuoteCurrency;
            instance.SettlementCurrency = incoming.SettlementCurrency;
            instance.SWInstrumentTradeable = incoming.SWInstrumentTradeable;
            instance.DerivativeUnderlyingForCurrencyConversion = incoming.DerivativeUnderlyingForCurrencyConversion;
            instance.FuturePeriodicity = incoming.FuturePeriodicity;
            instance.ExpiryDateTime = incoming.ExpiryDateTime;
            instance.Multiplier = incoming.Multiplier;
            instance.MultiplierCurrencyType = incoming.MultiplierCurrencyType;
            instance.FundingIntervalInMinutes = incoming.FundingIntervalInMinutes;
            instance.OptionKind = incoming.OptionKind;
            instance.StrikePrice = incoming.StrikePrice;
            instance.ExposureCurrencyType = incoming.ExposureCurrencyType;
            instance.DefaultQuantityCurrencyType = incoming.DefaultQuantityCurrencyType;
            instance.MinQuantity = incoming.MinQuantity;
            instance.MaxQuantityLimit = incoming.MaxQuantityLimit;
            instance.MaxQuantityMarket = incoming.MaxQuantityMarket;
            instance.MaxValueLimit = incoming.MaxValueLimit;
            instance.MaxValueMarket = incoming.MaxValueMarket;
            instance.MaxValueCurrency = incoming.MaxValueCurrency;
            instance.QuantityStepSize = incoming.QuantityStepSize;
            instance.ValueStepSize = incoming.ValueStepSize;
            instance.MarginAdjustmentIncrementSize = incoming.MarginAdjustmentIncrementSize;
            instance.PriceStepSize = incoming.PriceStepSize;
            instance.BidPriceLimitMultiplierUp = incoming.BidPriceLimitMultiplierUp;
            instance.BidPriceLimitMultiplierDown = incoming.BidPriceLimitMultiplierDown;
            instance.AskPriceLimitMultiplierUp = incoming.AskPriceLimitMultiplierUp;
            instance.AskPriceLimitMultiplierDown = incoming.AskPriceLimitMultiplierDown;
            instance.MinValue = incoming.MinValue;
            instance.MinValueCurrency = incoming.MinValueCurrency;
            // Reference values such as this one are assigned, not cloned, so both objects may end
            // up pointing at the same instance.
            instance.SupportedTimeInForce = incoming.SupportedTimeInForce;
            instance.PostOnlySupported = incoming.PostOnlySupported;
            instance.MarketOrdersSupported = incoming.MarketOrdersSupported;
            instance.CanDoNativeAmendOrder = incoming.CanDoNativeAmendOrder;
            instance.CanCancelAdvancedOrder = incoming.CanCancelAdvancedOrder;
            instance.MarginModeRequired = incoming.MarginModeRequired;
            instance.NotifyBBOFromOrderBook = incoming.NotifyBBOFromOrderBook;
            instance.ExecutedQuantityMayDifferFromSubmittedQuantityBuy = incoming.ExecutedQuantityMayDifferFromSubmittedQuantityBuy;
            instance.ExecutedQuantityMayDifferFromSubmittedQuantitySell = incoming.ExecutedQuantityMayDifferFromSubmittedQuantitySell;
            instance.ReduceOnlyTIFSupported = incoming.ReduceOnlyTIFSupported;
            instance.ReduceOnlyMarketSupported = incoming.ReduceOnlyMarketSupported;
            instance.SWDisplayBaseCurrency = incoming.SWDisplayBaseCurrency;
            instance.SWDisplayQuoteCurrency = incoming.SWDisplayQuoteCurrency;
            // The display fields are copied last, after the underlying currency and multiplier
            // values they relate to.
            instance.SWDisplayMultiplier = incoming.SWDisplayMultiplier;
        }
    }
}
