using System.Text.Json.Serialization;
using MITEVEX.Models.DTO.Algo.Bots.Spreader.Legs;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Algo.Bots.Legs;

/// <summary>
/// One leg of a bot: the instrument it trades on which account. Saved and sent as its concrete
/// kind.
/// </summary>
[JsonDerivedType(typeof(BotLegParameterDTO), nameof(BotLegParameterDTO))]
[JsonDerivedType(typeof(AnchorLegParameterDTO), nameof(AnchorLegParameterDTO))]
public record BotLegParameterDTO
{
    public Guid BotLegGuid { get; set; }
    public string? LegName { get; set; }
    public string ApiKeyUniqueId { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public string SymbolSW { get; set; }
}

[JsonDerivedType(typeof(BotLegInfoDTO), nameof(BotLegInfoDTO))]
[JsonDerivedType(typeof(SpreaderBotLegInfoDTO), nameof(SpreaderBotLegInfoDTO))]
public class BotLegInfoDTO
{
    public Guid BotLegGuid { get; set; }
}

/// <summary>
/// What a leg has traded: filled quantities in the instrument's default currency and in the
/// user's currency, average prices in the quote currency, what is left to buy and sell, and the
/// results. Sent as its concrete kind.
/// </summary>
[JsonDerivedType(typeof(BotLegFeedbackDTO), nameof(BotLegFeedbackDTO))]
[JsonDerivedType(typeof(SpreaderBotLegFeedbackDTO), nameof(SpreaderBotLegFeedbackDTO))]
public class BotLegFeedbackDTO
{
    public Guid BotLegGuid { get; set; }
    public AvailableBalanceDTO AvailableBalance { get; set; }

    public decimal FilledQuantityBuysDefaultCurrency { get; set; }
    public decimal FilledQuantitySellsDefaultCurrency { get; set; }
    public decimal FilledQuantityBuysUserCurrency { get; set; }
    public decimal FilledQuantitySellsUserCurrency { get; set; }
    public decimal AverageBuyPriceQuote { get; set; }
    public decimal AverageSellPriceQuote { get; set; }
    public decimal BuyQuantityRemainingUserCurrency { get; set; }
    public decimal SellQuantityRemainingUserCurrency { get; set; }
    public bool IsFinishedBuying { get; set; }
    public bool IsFinishedSelling { get; set; }

    public decimal? RPnLUserCurrencyGrossOfFees { get; set; }
    public decimal? UPnLUserCurrencyGrossOfFees { get; set; }
    public decimal ExchangeFeesPaidInUserCurrency { get; set; }
    public decimal ProfitUserCurrency { get; set; }
    public decimal MakerPercentage { get; set; }
}
