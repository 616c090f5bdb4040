/*
 * Mutable record of one OHLCV candle for an exchange symbol and interval, usable with
 * CandleIsFinal through IMarketCandle. Final is nullable, so a candle can carry no finality flag
 * at all.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Public;

public record MarketCandleDTO : IMarketCandle, IGetDTO<MarketCandleDTO>
{
    #region Public properties
    public int BobId { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public string SymbolExchange { get; set; }
    public string SymbolSW { get; set; }
    public Interval Interval { get; set; }
    public DateTime StartDateTimeUTC { get; set; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    public decimal Volume { get; set; }
    public bool? Final { get; set; }
    #endregion

    #region Public IGetDTO methods
    public MarketCandleDTO GetDTO()
    {
        // A with expression with no changes yields a new record holding the same property values,
        // a shallow copy.
        return this with { };
    }
    #endregion
}
