/*
 * Joins the fill fields received from the API with exchange and instrument fields that a client
 * sets itself. Update refreshes the received part in place, so an existing fill object, and
 * anything that holds it, sees the new values without being replaced.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Public;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// A fill with its instrument fields.
/// </summary>
public record SWFillDTO : SWFillAPIDTO, ISWFill
{
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public string SymbolExchange { get; set; }
    public ExchangeInstrumentKind ExchangeInstrumentKind { get; set; }

    /// <summary>
    /// Copies the received fields onto this fill. The four instrument fields above keep their
    /// current values, and so does any received field not assigned here.
    /// </summary>
    public void Update(SWFillAPIDTO incoming)
    {
        HashCode = incoming.HashCode;
        UniqueId = incoming.UniqueId;
        ApiKeyUniqueId = incoming.ApiKeyUniqueId;
        AccountName = incoming.AccountName;
        UserCurrency = incoming.UserCurrency;
        SymbolSW = incoming.SymbolSW;
        Id = incoming.Id;
        ClientOrderId = incoming.ClientOrderId;
        SourceGuid = incoming.SourceGuid;
        BuySell = incoming.BuySell;
        OrderType = incoming.OrderType;
        Price = incoming.Price;
        FilledQuantity = incoming.FilledQuantity;
        QuantityExchangeUnit = incoming.QuantityExchangeUnit;
        FilledQuantityUserCurrency = incoming.FilledQuantityUserCurrency;
        FeesUserCurrency = incoming.FeesUserCurrency;
        IsMaker = incoming.IsMaker;
        ExecutionTimeUTC = incoming.ExecutionTimeUTC;
    }
}
