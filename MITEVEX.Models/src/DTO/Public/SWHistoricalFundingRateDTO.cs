/*
 * Funding payment record keyed by bob, exchange, site and symbol under both program and exchange
 * names.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// One past funding payment of a perpetual.
/// </summary>
public record SWHistoricalFundingRateDTO
{
    public int BobId { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public string SymbolSW { get; set; }
    public string SymbolExchange { get; set; }
    public DateTime TimestampUTC { get; set; }
    public decimal FundingRate { get; set; }
    public decimal FundingAPR { get; set; }
    /// <summary>
    /// Only the interval is nullable; the rate, APR and timestamp are always present.
    /// </summary>
    public decimal? FundingIntervalInMinutes { get; set; }
}
