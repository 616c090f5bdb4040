/*
 * Read-only contract for an instrument as a bob lists it. It extends the symbol-display fields
 * with identity, contract terms, order limits and supported order features. SWInstrumentDTO
 * implements it with settable properties. SWOrderBookDeltasSubscription takes an ISWInstrument but
 * keeps only its SymbolSW.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// A tradeable instrument as a bob (the public side of an exchange) lists it: identity, currencies,
/// contract terms, order limits and the order features the venue supports.
/// </summary>
public interface ISWInstrument : IRequiredInstrumentPropertiesForSymbolDisplay
{
    /// <summary>
    /// HashCode is a declared property of the contract, separate from object.GetHashCode.
    /// </summary>
    int HashCode { get; }
    int BobId { get; }
    ExchangeSite ExchangeSite { get; }
    string SymbolExchange { get; }
    string SymbolSW { get; }
    string ExchangeTradingView { get; }
    string SymbolTradingView { get; }
    ExchangeInstrumentKind ExchangeInstrumentKind { get; }
    bool SWInstrumentTradeable { get; }
    bool DerivativeUnderlyingForCurrencyConversion { get; }
    FuturePeriodicity FuturePeriodicity { get; }
    decimal? Multiplier { get; }
    CurrencyType MultiplierCurrencyType { get; }
    decimal? FundingIntervalInMinutes { get; }
    CurrencyType ExposureCurrencyType { get; }
    CurrencyType DefaultQuantityCurrencyType { get; }
    /// <summary>
    /// The quantity and value limits are nullable, so a venue may list none; MaxValueCurrency and
    /// MinValueCurrency give the currency the value limits are in.
    /// </summary>
    decimal? MinQuantity { get; }
    decimal? MaxQuantityLimit { get; }
    decimal? MaxQuantityMarket { get; }
    decimal? MaxValueLimit { get; }
    decimal? MaxValueMarket { get; }
    string MaxValueCurrency { get; }
    decimal? MinValue { get; }
    string MinValueCurrency { get; }
    decimal? QuantityStepSize { get; }
    decimal? ValueStepSize { get; }
    decimal? MarginAdjustmentIncrementSize { get; }
    decimal? PriceStepSize { get; }
    /// <summary>
    /// Price limit multipliers are nullable and kept separately for bids and asks, each with an up
    /// and a down bound.
    /// </summary>
    decimal? BidPriceLimitMultiplierUp { get; }
    decimal? BidPriceLimitMultiplierDown { get; }
    decimal? AskPriceLimitMultiplierUp { get; }
    decimal? AskPriceLimitMultiplierDown { get; }
    List<TimeInForce> SupportedTimeInForce { get; }
    /// <summary>
    /// ReduceOnlyTIFSupported is a separate list from SupportedTimeInForce, so the time-in-force
    /// values allowed for reduce-only orders can differ.
    /// </summary>
    List<TimeInForce> ReduceOnlyTIFSupported { get; }
    bool PostOnlySupported { get; }
    bool MarketOrdersSupported { get; }
    bool CanDoNativeAmendOrder { get; }
    bool CanCancelAdvancedOrder { get; }
    bool MarginModeRequired { get; }
    bool NotifyBBOFromOrderBook { get; }
    bool ExecutedQuantityMayDifferFromSubmittedQuantityBuy { get; }
    bool ExecutedQuantityMayDifferFromSubmittedQuantitySell { get; }
    bool ReduceOnlyMarketSupported { get; }
    string? SWDisplayQuoteCurrency { get; }
    int? SWDisplayMultiplier { get; }
}
