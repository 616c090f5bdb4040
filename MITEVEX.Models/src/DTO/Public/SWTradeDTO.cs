/*
 * One public trade with its side, price, volume and time, identified by bob and by both exchange
 * and program symbols.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// One public trade.
/// </summary>
public record SWTradeDTO
{
    public int BobId { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public string SymbolExchange { get; set; }
    public BuySell BuySell { get; set; }
    public string SymbolSW { get; set; }
    public string TradeID { get; set; }
    /// <summary>
    /// DateTimeUTC is not nullable, so every trade carries a time.
    /// </summary>
    public DateTime DateTimeUTC { get; set; }
    public decimal Price { get; set; }
    public decimal Volume { get; set; }
}
