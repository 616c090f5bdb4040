using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Public;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// What fill log and toast lines are written from.
/// </summary>
public interface ISWFill
{
    BuySell BuySell { get; }
    ExchangeName ExchangeName { get; }
    decimal FilledQuantity { get; }
    decimal? FilledQuantityUserCurrency { get; }
    string QuantityExchangeUnit { get; }
    string SymbolExchange { get; }
    string SymbolSW { get; }
    string UserCurrency { get; }
}
