/*
 * Describes one order as received, with a Tag slot for the client's own use. The size is a plain
 * decimal in the unit named by QuantityExchangeUnit. Prices, fill amounts and fees are nullable,
 * so a field that does not apply to an order can stay null instead of reading as zero.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Public;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// The order fields the NewDelhi API and socket carry. SWOrderDTO adds the instrument fields a
/// client fills in from its own instrument list.
/// </summary>
public record SWOrderAPIDTO : CCUserRecord
{
    public int UniqueId { get; set; }
    public string ApiKeyUniqueId { get; set; }
    public string AccountName { get; set; }
    public string UserCurrency { get; set; }
    public string SymbolSW { get; set; }
    public string? SWDisplayBaseCurrency { get; set; }
    public string Id { get; set; }
    public string ClientOrderId { get; set; }
    public Guid? SourceGuid { get; set; }
    public BuySell BuySell { get; set; }
    public OrderSide OrderSide { get; set; }
    public PositionSide PositionSide { get; set; }
    public OrderType OrderType { get; set; }
    public OrderState OrderState { get; set; }
    public TimeInForce TimeInForce { get; set; }
    /// <summary>
    /// Non-nullable, unlike FilledQuantity, so every order states a size even before any fill.
    /// </summary>
    public decimal QuantityExchange { get; set; }
    public string QuantityExchangeUnit { get; set; }
    public decimal? Price { get; set; }
    public decimal? AveragePrice { get; set; }
    public decimal? FilledQuantity { get; set; }
    public decimal? FilledQuantityQuote { get; set; }
    public decimal? FilledQuantityUserCurrency { get; set; }
    public decimal? TriggerPrice { get; set; }
    public TriggerReferencePrice? TriggerReferencePrice { get; set; }
    public decimal? TriggerOffsetPrice { get; set; }
    public decimal? FeesQuoteCurrency { get; set; }
    public decimal? FeesBaseCurrency { get; set; }
    public decimal? FeesUserCurrency { get; set; }
    public bool PostOnly { get; set; }
    public bool ReduceOnly { get; set; }
    /// <summary>
    /// A nullable flag, unlike BotOrder, so an order can leave it unset rather than false.
    /// </summary>
    public bool? ExecutionAlgoOrder { get; set; }
    public bool BotOrder { get; set; }
    public bool IsActive { get; set; }
    public OrderCreationSource OrderCreationSource { get; set; }
    public DateTime ExchangeOrPOCOCreationTimeUTC { get; set; }
    public DateTime LastUpdateTimeUTC { get; set; }
    /// <summary>
    /// Nullable, unlike the two times above, so an order that has not completed can leave it unset.
    /// </summary>
    public DateTime? OrderCompletionTimeSWUTC { get; set; }
    public bool CanAmendOrder { get; set; }
    public int InstrumentHashCode { get; set; }

    /// <summary>
    /// Excluded from JSON, so it never crosses the API or socket. It still counts in record
    /// equality.
    /// </summary>
    [JsonIgnore]
    public object? Tag { get; set; }
}
