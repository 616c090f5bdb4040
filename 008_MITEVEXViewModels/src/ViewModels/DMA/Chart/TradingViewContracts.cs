using System.Collections.Generic;
using System.Text.Json.Serialization;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.DMA.Chart {
    /// <summary>
    /// The JsonPropertyName attributes fix the lower-case keys, so renaming these properties leaves
    /// the JSON unchanged; changing a key string alters what readers receive.
    /// </summary>
    public sealed record TradingViewTradingState(
        [property: JsonPropertyName("account")] TradingViewAccountProjection Account,
        [property: JsonPropertyName("orders")] IReadOnlyList<TradingViewOrderProjection> Orders,
        [property: JsonPropertyName("positions")] IReadOnlyList<TradingViewPositionProjection> Positions);

    /// <summary>
    /// Without JsonPropertyName attributes, System.Text.Json writes these members under their C#
    /// names unless the serializer options set a naming policy.
    /// </summary>
    public sealed record TradingViewAccountContext(
        string AccountId,
        string AccountName,
        string Symbol,
        string SymbolSW,
        int InstrumentHashCode,
        ExchangeName ExchangeName,
        ExchangeSite ExchangeSite,
        bool TradingEnabled,
        string? TradingDisabledReason,
        decimal? PriceStepSize,
        decimal? QuantityStepSize,
        decimal? MinimumQuantity,
        decimal? MaximumQuantity,
        string? QuantityUnit,
        string? BaseCurrency,
        string? QuoteCurrency);
}
