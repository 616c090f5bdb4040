/*
 * Adds exchange and instrument fields to a received order so that it can be shown with its symbol.
 * Update refreshes the received part in place on the same object. GetDTO hands out a separate copy
 * that later updates to this order leave unchanged.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Public;
using System.Text.Json.Serialization;
using MITEVEX.Models.DTO;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// An order with its instrument fields.
/// </summary>
public record SWOrderDTO : SWOrderAPIDTO, IRequiredInstrumentPropertiesForSymbolDisplay, IGetDTO<SWOrderDTO>
{
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public string SymbolExchange { get; set; }
    public ExchangeInstrumentKind ExchangeInstrumentKind { get; set; }
    public InstrumentKind InstrumentKind { get; set; }
    public string BaseCurrency { get; set; }
    public string QuoteCurrency { get; set; }
    public string? SettlementCurrency { get; set; }
    public DateTime? ExpiryDateTime { get; set; }
    public OptionKind OptionKind { get; set; }
    public decimal? StrikePrice { get; set; }

    /// <summary>
    /// Copies received fields onto this order. The instrument fields above keep their current
    /// values, and so does any received field not assigned here, so a field added to SWOrderAPIDTO
    /// only refreshes once it is assigned in this method. Nullable fields are copied as they are,
    /// so a null incoming price clears an earlier one.
    /// </summary>
    public void Update(SWOrderAPIDTO incoming)
    {
        UniqueId = incoming.UniqueId;
        ApiKeyUniqueId = incoming.ApiKeyUniqueId;
        AccountName = incoming.AccountName;
        UserCurrency = incoming.UserCurrency;
        SymbolSW = incoming.SymbolSW;
        SWDisplayBaseCurrency = incoming.SWDisplayBaseCurrency;
        Id = incoming.Id;
        ClientOrderId = incoming.ClientOrderId;
        SourceGuid = incoming.SourceGuid;
        BuySell = incoming.BuySell;
        OrderSide = incoming.OrderSide;
        PositionSide = incoming.PositionSide;
        OrderType = incoming.OrderType;
        OrderState = incoming.OrderState;
        TimeInForce = incoming.TimeInForce;
        QuantityExchange = incoming.QuantityExchange;
        QuantityExchangeUnit = incoming.QuantityExchangeUnit;
        Price = incoming.Price;
        AveragePrice = incoming.AveragePrice;
        FilledQuantity = incoming.FilledQuantity;
        FilledQuantityQuote = incoming.FilledQuantityQuote;
        TriggerPrice = incoming.TriggerPrice;
        TriggerReferencePrice = incoming.TriggerReferencePrice;
        TriggerOffsetPrice = incoming.TriggerOffsetPrice;
        FeesQuoteCurrency = incoming.FeesQuoteCurrency;
        FeesBaseCurrency = incoming.FeesBaseCurrency;
        FeesUserCurrency = incoming.FeesUserCurrency;
        PostOnly = incoming.PostOnly;
        ReduceOnly = incoming.ReduceOnly;
        ExecutionAlgoOrder = incoming.ExecutionAlgoOrder;
        BotOrder = incoming.BotOrder;
        IsActive = incoming.IsActive;
        OrderCreationSource = incoming.OrderCreationSource;
        ExchangeOrPOCOCreationTimeUTC = incoming.ExchangeOrPOCOCreationTimeUTC;
        LastUpdateTimeUTC = incoming.LastUpdateTimeUTC;
    }

    /// <summary>
    /// A with expression with an empty initializer clones every field, base fields included, and
    /// keeps the runtime type. The copy is shallow: it shares strings and the Tag object, but a
    /// later Update on this order does not change it.
    /// </summary>
    public SWOrderDTO GetDTO() => this with { };
}
