/*
 * Keeps the spreader's running figures on the SpreaderBotFeedbackDTO that the base BotFeedback
 * holds. Each typed property reads and writes that record through the Typed cast. Writes go
 * through Set, so IsDirty turns true only on a real change, and whoever reads the flag must clear
 * it. GetDerivedDTO hands out the base's timestamped copy as the spreader type. The two size
 * properties live only on this object, not on the record.
 */
using MITEVEX.Engine.Algos.Bots.Models;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Algos.Bots.Spreader.Models;

/// <summary>
/// The spreader's feedback: the spread it sees, what each leg has filled and what it has made.
/// Each setter marks the feedback dirty when the value changes. The sizes at the top of the spread
/// book are kept for the bot's own decisions only.
/// </summary>
public class SpreaderBotFeedback : BotFeedback
{
    /// <summary>
    /// The base keeps the record as a BotFeedbackDTO. This cast holds because both constructors
    /// pass in a SpreaderBotFeedbackDTO.
    /// </summary>
    private SpreaderBotFeedbackDTO Typed => (SpreaderBotFeedbackDTO)_dto;

    /// <summary>
    /// A new bot starts with a record whose only set field is BotGuid. It is marked dirty so that
    /// this first state counts as a change before any setter has run.
    /// </summary>
    public SpreaderBotFeedback(IClock clock, Guid botGuid) : base(clock, new SpreaderBotFeedbackDTO { BotGuid = botGuid })
    {
        IsDirty = true;
    }

    /// <summary>
    /// Wraps the given record itself rather than a copy, so setters write into the caller's object.
    /// IsDirty keeps its default of false, so a restored record counts as unchanged until a value
    /// really moves.
    /// </summary>
    public SpreaderBotFeedback(IClock clock, SpreaderBotFeedbackDTO feedback) : base(clock, feedback)
    {
    }

    /// <summary>
    /// Casts the copy that GetDTO makes. The cast succeeds only when that copy is a
    /// SpreaderBotFeedbackDTO; otherwise it throws InvalidCastException.
    /// </summary>
    public SpreaderBotFeedbackDTO GetDerivedDTO() => (SpreaderBotFeedbackDTO)GetDTO();

    /// <summary>
    /// Compares with EqualityComparer&lt;T&gt;.Default. Two nulls count as equal, and decimals
    /// compare by value, so 1.0 and 1.00 match. For example, setting NumberOfPairTrades from 3 to 3
    /// writes nothing and leaves IsDirty alone, while 3 to 4 writes the value and sets the flag.
    /// </summary>
    private void Set<T>(T current, T value, Action<T> set)
    {
        if (!EqualityComparer<T>.Default.Equals(current, value))
        {
            set(value);
            // Only ever sets the flag and never clears it, so one change stays visible until the
            // reader resets IsDirty.
            IsDirty = true;
        }
    }

    /// <summary>
    /// Unlike the other properties, these two are plain auto-properties. They are not written to
    /// the record, so they are absent from GetDTO copies and never raise IsDirty.
    /// </summary>
    public decimal? SpreadBidSizeInUserCurrency { get; set; }
    public decimal? SpreadOfferSizeInUserCurrency { get; set; }
    /// <summary>
    /// The spread's bid and offer prices in basis points. Null means no value has been set.
    /// </summary>
    public decimal? SpreadBidPriceInBps { get => Typed.SpreadBidPriceInBps; set => Set(Typed.SpreadBidPriceInBps, value, v => Typed.SpreadBidPriceInBps = v); }
    public decimal? SpreadOfferPriceInBps { get => Typed.SpreadOfferPriceInBps; set => Set(Typed.SpreadOfferPriceInBps, value, v => Typed.SpreadOfferPriceInBps = v); }
    /// <summary>
    /// Spread levels at which the bot trades taker on both legs. Null when not set.
    /// </summary>
    public decimal? SpreadAtWhichToBuyTakerTaker { get => Typed.SpreadAtWhichToBuyTakerTaker; set => Set(Typed.SpreadAtWhichToBuyTakerTaker, value, v => Typed.SpreadAtWhichToBuyTakerTaker = v); }
    public decimal? SpreadAtWhichToSellTakerTaker { get => Typed.SpreadAtWhichToSellTakerTaker; set => Set(Typed.SpreadAtWhichToSellTakerTaker, value, v => Typed.SpreadAtWhichToSellTakerTaker = v); }
    /// <summary>
    /// Per-leg fill and remaining figures, all in the user's currency. The anchor's group here
    /// mirrors the contra's group below, field for field.
    /// </summary>
    public decimal AnchorFilledQuantityBuysUserCurrency { get => Typed.AnchorFilledQuantityBuysUserCurrency; set => Set(Typed.AnchorFilledQuantityBuysUserCurrency, value, v => Typed.AnchorFilledQuantityBuysUserCurrency = v); }
    public decimal AnchorFilledQuantitySellsUserCurrency { get => Typed.AnchorFilledQuantitySellsUserCurrency; set => Set(Typed.AnchorFilledQuantitySellsUserCurrency, value, v => Typed.AnchorFilledQuantitySellsUserCurrency = v); }
    public decimal AnchorBuyQuantityRemainingUserCurrency { get => Typed.AnchorBuyQuantityRemainingUserCurrency; set => Set(Typed.AnchorBuyQuantityRemainingUserCurrency, value, v => Typed.AnchorBuyQuantityRemainingUserCurrency = v); }
    public decimal AnchorSellQuantityRemainingUserCurrency { get => Typed.AnchorSellQuantityRemainingUserCurrency; set => Set(Typed.AnchorSellQuantityRemainingUserCurrency, value, v => Typed.AnchorSellQuantityRemainingUserCurrency = v); }
    public decimal AnchorNetFilledQuantityUserCurrency { get => Typed.AnchorNetFilledQuantityUserCurrency; set => Set(Typed.AnchorNetFilledQuantityUserCurrency, value, v => Typed.AnchorNetFilledQuantityUserCurrency = v); }
    public decimal? AnchorUPnLUserCurrencyGrossOfFees { get => Typed.AnchorUPnLUserCurrencyGrossOfFees; set => Set(Typed.AnchorUPnLUserCurrencyGrossOfFees, value, v => Typed.AnchorUPnLUserCurrencyGrossOfFees = v); }
    public decimal ContraFilledQuantityBuysUserCurrency { get => Typed.ContraFilledQuantityBuysUserCurrency; set => Set(Typed.ContraFilledQuantityBuysUserCurrency, value, v => Typed.ContraFilledQuantityBuysUserCurrency = v); }
    public decimal ContraFilledQuantitySellsUserCurrency { get => Typed.ContraFilledQuantitySellsUserCurrency; set => Set(Typed.ContraFilledQuantitySellsUserCurrency, value, v => Typed.ContraFilledQuantitySellsUserCurrency = v); }
    public decimal ContraBuyQuantityRemainingUserCurrency { get => Typed.ContraBuyQuantityRemainingUserCurrency; set => Set(Typed.ContraBuyQuantityRemainingUserCurrency, value, v => Typed.ContraBuyQuantityRemainingUserCurrency = v); }
    public decimal ContraSellQuantityRemainingUserCurrency { get => Typed.ContraSellQuantityRemainingUserCurrency; set => Set(Typed.ContraSellQuantityRemainingUserCurrency, value, v => Typed.ContraSellQuantityRemainingUserCurrency = v); }
    public decimal ContraNetFilledQuantityUserCurrency { get => Typed.ContraNetFilledQuantityUserCurrency; set => Set(Typed.ContraNetFilledQuantityUserCurrency, value, v => Typed.ContraNetFilledQuantityUserCurrency = v); }
    public decimal? ContraUPnLUserCurrencyGrossOfFees { get => Typed.ContraUPnLUserCurrencyGrossOfFees; set => Set(Typed.ContraUPnLUserCurrencyGrossOfFees, value, v => Typed.ContraUPnLUserCurrencyGrossOfFees = v); }
    public decimal? AverageSpreadPurchasePriceInBps { get => Typed.AverageSpreadPurchasePriceInBps; set => Set(Typed.AverageSpreadPurchasePriceInBps, value, v => Typed.AverageSpreadPurchasePriceInBps = v); }
    public decimal? AverageSpreadSalePriceInBps { get => Typed.AverageSpreadSalePriceInBps; set => Set(Typed.AverageSpreadSalePriceInBps, value, v => Typed.AverageSpreadSalePriceInBps = v); }
    /// <summary>
    /// Unlike the per-leg nets, the overall net can be null.
    /// </summary>
    public decimal? NetFilledQuantityUserCurrency { get => Typed.NetFilledQuantityUserCurrency; set => Set(Typed.NetFilledQuantityUserCurrency, value, v => Typed.NetFilledQuantityUserCurrency = v); }
    public int NumberOfPairTrades { get => Typed.NumberOfPairTrades; set => Set(Typed.NumberOfPairTrades, value, v => Typed.NumberOfPairTrades = v); }
    /// <summary>
    /// Flags for whether the final buy and final sell trades have been placed. They are set
    /// independently, one per side.
    /// </summary>
    public bool FinalBuyTradeHasBeenPlaced { get => Typed.FinalBuyTradeHasBeenPlaced; set => Set(Typed.FinalBuyTradeHasBeenPlaced, value, v => Typed.FinalBuyTradeHasBeenPlaced = v); }
    public bool FinalSellTradeHasBeenPlaced { get => Typed.FinalSellTradeHasBeenPlaced; set => Set(Typed.FinalSellTradeHasBeenPlaced, value, v => Typed.FinalSellTradeHasBeenPlaced = v); }
    public decimal RPnLUserCurrencyGrossOfFees { get => Typed.RPnLUserCurrencyGrossOfFees; set => Set(Typed.RPnLUserCurrencyGrossOfFees, value, v => Typed.RPnLUserCurrencyGrossOfFees = v); }
    public decimal UPnLUserCurrencyGrossOfFees { get => Typed.UPnLUserCurrencyGrossOfFees; set => Set(Typed.UPnLUserCurrencyGrossOfFees, value, v => Typed.UPnLUserCurrencyGrossOfFees = v); }
    /// <summary>
    /// Fees are kept both as an amount in the user's currency and in basis points; each is set
    /// separately.
    /// </summary>
    public decimal ExchangeFeesPaidInUserCurrency { get => Typed.ExchangeFeesPaidInUserCurrency; set => Set(Typed.ExchangeFeesPaidInUserCurrency, value, v => Typed.ExchangeFeesPaidInUserCurrency = v); }
    public decimal ExchangeFeesPaidInBasisPoints { get => Typed.ExchangeFeesPaidInBasisPoints; set => Set(Typed.ExchangeFeesPaidInBasisPoints, value, v => Typed.ExchangeFeesPaidInBasisPoints = v); }
    public decimal MakerPercentage { get => Typed.MakerPercentage; set => Set(Typed.MakerPercentage, value, v => Typed.MakerPercentage = v); }
    public decimal ProfitUserCurrency { get => Typed.ProfitUserCurrency; set => Set(Typed.ProfitUserCurrency, value, v => Typed.ProfitUserCurrency = v); }
}
