/*
 * Per-instrument 24-hour statistics and funding figures, every value nullable and left null when
 * not set.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// Daily statistics and funding of one instrument; the funding fields are the predicted next ones.
/// </summary>
public record SWTradeMetadatumDTO
{
    public int BobId { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public string SymbolSW { get; set; }
    public decimal? Change24Hr { get; set; }
    public decimal? High24Hr { get; set; }
    public decimal? Low24Hr { get; set; }
    public decimal? Volume24HrInDefaultCurrency { get; set; }
    /// <summary>
    /// Volume and open interest each come twice: once in the instrument's default currency and once
    /// in the user's currency.
    /// </summary>
    public decimal? Volume24HrInUserCurrency { get; set; }
    public decimal? OpenInterestInDefaultCurrency { get; set; }
    public decimal? OpenInterestInUserCurrency { get; set; }
    public decimal? PredictedFundingRate { get; set; }
    public decimal? PredictedFundingAPR { get; set; }
    public DateTime? PredictedFundingTimeUTC { get; set; }
    /// <summary>
    /// Two implied funding cost figures, both nullable, sit beside the predicted funding rate and
    /// APR.
    /// </summary>
    public decimal? ContinuouslyCompoundedImpliedFundingCostPerYear { get; set; }
    public decimal? ImpliedFundingCostEIR { get; set; }
}
