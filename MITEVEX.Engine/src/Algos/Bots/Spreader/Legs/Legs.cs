using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Algo.Bots.Legs;
using MITEVEX.Models.DTO.Algo.Bots.Spreader.Legs;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Algos.Bots.Spreader.Legs;

/// <summary>
/// A leg of the spreader. Its leg info names the fills beyond which the bot places its final buy
/// and sell trades, and its feedback the perpetual's funding times around which the bot may hold
/// off. Funding comes every funding interval from midnight UTC.
/// </summary>
public abstract class SpreaderBotLeg : BotLeg
{
    protected SpreaderBotLeg(IClock clock, BotServicePackage botServicePackage, SpreaderBot bot, BotLegParameterDTO parameters, decimal maxPurchaseAmount, decimal maxSaleAmount, string userCurrency)
        : base(clock, botServicePackage, bot, parameters, maxPurchaseAmount, maxSaleAmount, userCurrency)
    {
        SpreaderBot = bot;
    }

    protected SpreaderBot SpreaderBot { get; }

    protected override BotLegInfoDTO CreateInfoDTO() => new SpreaderBotLegInfoDTO
    {
        VolumeBeyondWhichToPlaceFinalBuyTrade = _maxPurchaseAmount,
        VolumeBeyondWhichToPlaceFinalSellTrade = _maxSaleAmount,
    };

    protected override BotLegFeedbackDTO CreateFeedbackDTO()
    {
        var feedback = new SpreaderBotLegFeedbackDTO();
        if (AccountInstrument.FundingIntervalInMinutes is decimal minutes && minutes > 0)
        {
            var now = _clock.UTCNow;
            var interval = TimeSpan.FromMinutes((double)minutes);
            var previous = now.Date.AddTicks((now - now.Date).Ticks / interval.Ticks * interval.Ticks);
            feedback.PreviousFundingDateTimeUTC = previous;
            feedback.FundingDateTimeUTC = previous + interval;
        }
        return feedback;
    }
}

/// <summary>
/// The leg the spread is measured against: buying the spread sells it, selling the spread buys it.
/// </summary>
public class AnchorLeg : SpreaderBotLeg
{
    public AnchorLeg(IClock clock, BotServicePackage botServicePackage, SpreaderBot bot, BotLegParameterDTO parameters, decimal maxPurchaseAmount, decimal maxSaleAmount, string userCurrency)
        : base(clock, botServicePackage, bot, parameters, maxPurchaseAmount, maxSaleAmount, userCurrency)
    {
    }

    protected override decimal? TotalToBuyUserCurrency => SpreaderBot.SpreaderBotParameters.TotalQuantityToSellUserCurrency;
    protected override decimal? TotalToSellUserCurrency => SpreaderBot.SpreaderBotParameters.TotalQuantityToBuyUserCurrency;
}

/// <summary>
/// The other leg: buying the spread buys it, selling the spread sells it.
/// </summary>
public class ContraLeg : SpreaderBotLeg
{
    public ContraLeg(IClock clock, BotServicePackage botServicePackage, SpreaderBot bot, BotLegParameterDTO parameters, decimal maxPurchaseAmount, decimal maxSaleAmount, string userCurrency)
        : base(clock, botServicePackage, bot, parameters, maxPurchaseAmount, maxSaleAmount, userCurrency)
    {
    }

    protected override decimal? TotalToBuyUserCurrency => SpreaderBot.SpreaderBotParameters.TotalQuantityToBuyUserCurrency;
    protected override decimal? TotalToSellUserCurrency => SpreaderBot.SpreaderBotParameters.TotalQuantityToSellUserCurrency;
}
