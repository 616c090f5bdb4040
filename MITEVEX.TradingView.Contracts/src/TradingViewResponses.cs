namespace MITEVEX.TradingView;

/// <summary>
/// Represents a TradingView symbol row returned by the page.
/// </summary>
/// <param name="Symbol">The symbol identifier without exchange prefix.</param>
/// <param name="DisplayName">The display name returned by TradingView.</param>
/// <param name="Exchange">The exchange identifier.</param>
/// <param name="PriceStepSize">The minimum price movement reported by TradingView.</param>
/// <param name="SupportedResolutions">The supported chart resolutions for the symbol.</param>
/// <param name="AccountId">The broker account identifier selected by the page.</param>
/// <param name="InstrumentInfo">Additional symbol information when returned by TradingView.</param>
public sealed record TradingViewSymbol(
    string Symbol,
    string DisplayName,
    string Exchange,
    decimal? PriceStepSize,
    IReadOnlyList<string> SupportedResolutions,
    string? AccountId = null,
    TradingViewInstrumentInfo? InstrumentInfo = null)
{
    /// <summary>Gets the exchange-qualified symbol.</summary>
    public string QualifiedSymbol => string.IsNullOrWhiteSpace(this.Exchange) ? this.Symbol : $"{this.Exchange}:{this.Symbol}";
}

/// <summary>
/// Represents TradingView instrument information for a symbol.
/// </summary>
/// <param name="LastPrice">The most recent price reported by TradingView.</param>
/// <param name="QuantityStep">The quantity increment supported by the symbol.</param>
/// <param name="MinimumQuantity">The minimum tradable quantity.</param>
/// <param name="MaximumQuantity">The maximum tradable quantity.</param>
/// <param name="QuantityUnit">The instrument quantity unit.</param>
/// <param name="BaseCurrency">The instrument base currency.</param>
/// <param name="QuoteCurrency">The instrument quote currency.</param>
public sealed record TradingViewInstrumentInfo(
    double? LastPrice,
    double? QuantityStep,
    double? MinimumQuantity,
    double? MaximumQuantity,
    string? QuantityUnit,
    string? BaseCurrency,
    string? QuoteCurrency);

/// <summary>
/// Represents a normalized OHLCV bar returned from TradingView.
/// </summary>
/// <param name="TimeMilliseconds">The bar timestamp in Unix milliseconds.</param>
/// <param name="Open">The opening price.</param>
/// <param name="High">The highest price.</param>
/// <param name="Low">The lowest price.</param>
/// <param name="Close">The closing price.</param>
/// <param name="Volume">The traded volume.</param>
public readonly record struct TradingViewBar(
    long TimeMilliseconds,
    double Open,
    double High,
    double Low,
    double Close,
    double Volume);
