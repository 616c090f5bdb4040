using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// The fields a symbol is displayed from (GetSymbolMainText, GetSymbolSubText): instruments,
/// favourites and watchlist rows all carry them.
/// </summary>
public interface IRequiredInstrumentPropertiesForSymbolDisplay
{
    ExchangeName ExchangeName { get; }
    InstrumentKind InstrumentKind { get; }
    string BaseCurrency { get; }
    string? SWDisplayBaseCurrency { get; }
    string QuoteCurrency { get; }
    string? SettlementCurrency { get; }
    DateTime? ExpiryDateTime { get; }
    OptionKind OptionKind { get; }
    decimal? StrikePrice { get; }
}
