namespace MITEVEX.Models.DTO.Algo.Bots.Spreader;

/// <summary>
/// A spreader bot trades the spread between an anchor and a contra leg: it buys the spread when
/// the offer is at or below SpreadAtWhichToBuyTakerTakerInBps and sells it when the bid is at or
/// above SpreadAtWhichToSellTakerTakerInBps (null leaves that side alone), in clips between the
/// minimum and maximum, until the totals are reached. The lockouts are in seconds.
/// </summary>
public record SpreaderBotParametersDTO : BotParametersDTO
{
    public decimal? TotalQuantityToBuyUserCurrency { get; set; }
    public decimal? TotalQuantityToSellUserCurrency { get; set; }
    public decimal MinClipQuantityUserCurrency { get; set; }
    public decimal MaxClipQuantityUserCurrency { get; set; }
    public decimal? SpreadAtWhichToBuyTakerTakerInBps { get; set; }
    public decimal? SpreadAtWhichToSellTakerTakerInBps { get; set; }
    public bool DontTradeCloseToPerpsFundingTime { get; set; }

    /// <summary>
    /// Wait after placing orders before placing more.
    /// </summary>
    public int OrderLockoutSeconds { get; set; } = 5;

    /// <summary>
    /// Wait after an order failed.
    /// </summary>
    public int UnsuccesfulOrderLockoutSeconds { get; set; } = 60;

    /// <summary>
    /// Wait after a side could not be traded for want of balance.
    /// </summary>
    public int InsufficientBalanceLockoutSeconds { get; set; } = 60;

    /// <summary>
    /// Time the exchanges get to report fills before an imbalance between the legs is traded away.
    /// </summary>
    public int ImbalanceRectificationSeconds { get; set; } = 30;
}

public class EditSpreaderBotParametersDTO
{
    public Guid Guid { get; set; }
    public SpreaderBotParametersDTO Parameters { get; set; }
}

/// <summary>
/// The spread as the bot sees it (prices in basis points of the anchor), what each leg has filled
/// and remains to fill, and the results.
/// </summary>
public class SpreaderBotFeedbackDTO : BotFeedbackDTO
{
    public decimal? SpreadBidPriceInBps { get; set; }
    public decimal? SpreadOfferPriceInBps { get; set; }
    public decimal? SpreadAtWhichToBuyTakerTaker { get; set; }
    public decimal? SpreadAtWhichToSellTakerTaker { get; set; }

    public decimal AnchorFilledQuantityBuysUserCurrency { get; set; }
    public decimal AnchorFilledQuantitySellsUserCurrency { get; set; }
    public decimal AnchorBuyQuantityRemainingUserCurrency { get; set; }
    public decimal AnchorSellQuantityRemainingUserCurrency { get; set; }
    public decimal AnchorNetFilledQuantityUserCurrency { get; set; }
    public decimal? AnchorUPnLUserCurrencyGrossOfFees { get; set; }

    public decimal ContraFilledQuantityBuysUserCurrency { get; set; }
    public decimal ContraFilledQuantitySellsUserCurrency { get; set; }
    public decimal ContraBuyQuantityRemainingUserCurrency { get; set; }
    public decimal ContraSellQuantityRemainingUserCurrency { get; set; }
    public decimal ContraNetFilledQuantityUserCurrency { get; set; }
    public decimal? ContraUPnLUserCurrencyGrossOfFees { get; set; }

    public decimal? AverageSpreadPurchasePriceInBps { get; set; }
    public decimal? AverageSpreadSalePriceInBps { get; set; }
    public decimal? NetFilledQuantityUserCurrency { get; set; }
    public int NumberOfPairTrades { get; set; }
    public bool FinalBuyTradeHasBeenPlaced { get; set; }
    public bool FinalSellTradeHasBeenPlaced { get; set; }

    public decimal RPnLUserCurrencyGrossOfFees { get; set; }
    public decimal UPnLUserCurrencyGrossOfFees { get; set; }
    public decimal ExchangeFeesPaidInUserCurrency { get; set; }
    public decimal ExchangeFeesPaidInBasisPoints { get; set; }
    public decimal MakerPercentage { get; set; }
    public decimal ProfitUserCurrency { get; set; }
}
