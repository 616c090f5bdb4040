using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Public;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// The fill fields the NewDelhi API and socket carry. SWFillDTO adds the instrument fields a
/// client fills in from its own instrument list.
/// </summary>
public record SWFillAPIDTO
{
    public int HashCode { get; set; }
    public int UniqueId { get; set; }
    public string ApiKeyUniqueId { get; set; }
    public string AccountName { get; set; }
    public string UserCurrency { get; set; }
    public string SymbolSW { get; set; }
    public string Id { get; set; }
    public string ClientOrderId { get; set; }
    public string OrderId { get; set; }
    public Guid? SourceGuid { get; set; }
    public BuySell BuySell { get; set; }
    public OrderType OrderType { get; set; }
    public decimal Price { get; set; }
    public decimal FilledQuantity { get; set; }
    public decimal? FilledQuantityQuote { get; set; }
    public string QuantityExchangeUnit { get; set; }
    public decimal? FilledQuantityUserCurrency { get; set; }
    public decimal? FeesUserCurrency { get; set; }
    public bool IsMaker { get; set; }
    public DateTime ExecutionTimeUTC { get; set; }

    [JsonIgnore]
    public object? Tag { get; set; }
}
