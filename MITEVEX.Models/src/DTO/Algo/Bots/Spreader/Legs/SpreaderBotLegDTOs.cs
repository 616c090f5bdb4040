using MITEVEX.Models.DTO.Algo.Bots.Legs;

namespace MITEVEX.Models.DTO.Algo.Bots.Spreader.Legs;

/// <summary>
/// The anchor leg; its quantities are Multiplier times the contra leg's.
/// </summary>
public record AnchorLegParameterDTO : BotLegParameterDTO
{
    public decimal Multiplier { get; set; } = 1m;
}

/// <summary>
/// Once a leg has bought or sold beyond these volumes (user currency), the rest is placed as one
/// final trade.
/// </summary>
public class SpreaderBotLegInfoDTO : BotLegInfoDTO
{
    public decimal VolumeBeyondWhichToPlaceFinalBuyTrade { get; set; }
    public decimal VolumeBeyondWhichToPlaceFinalSellTrade { get; set; }
}

/// <summary>
/// Adds the leg's next and last funding times (perpetuals), around which the bot can hold off.
/// </summary>
public class SpreaderBotLegFeedbackDTO : BotLegFeedbackDTO
{
    public DateTime? FundingDateTimeUTC { get; set; }
    public DateTime? PreviousFundingDateTimeUTC { get; set; }
}
