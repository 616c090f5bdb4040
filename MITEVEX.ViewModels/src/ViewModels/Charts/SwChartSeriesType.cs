/*
 * Enumerates chart series kinds covering execution and market prices, order sets, balances, usage,
 * runtime metrics such as CPU, memory and GC counters, storage and funding rates.
 */
namespace MITEVEX.ViewModels.ViewModels.Charts;

public enum SwChartSeriesType
{
    AvgExecPx,
    ArrivalPx,
    SweepPx,
    SweepRemaining,
    MarketVwap,
    MarketTwap,
    LastPx,
    ActiveOrders,
    ExchangeBalance,
    ClassificationBalance,
    CoinBalance,
    ScaleAlgoFilledOrders,
    ScaleAlgoActiveOrders,
    ScaleAlgoOffBookOrders,
    LimitPx,
    OfflineBands,
    TWapBoundaryLower,
    TWapBoundaryUpper,
    TWapTarget,
    TWapFillAndOpen,
    TradingVolumeHistory,
    UsageByUser,
    ActionsFired,
    AutomationEdited,
    DistanceToTrigger,
    NoData,
    CPU,
    Memory,
    GCHeapSize,
    GCCommittedMemory,
    GCGen0,
    GCGen1,
    GCGen2,
    StorageUsed,
    StorageAvailable,
    FundingRate,
    FundingRateAverage,
    // Series the theme service styles (other versions).
    ScaleAlgoBreakEvenPx,
    ScaleAlgoProfitTargetPx,
    Equity,
    EquityUSD,
    FundingRateRolling12,
    FundingRateRolling24,
    FundingRateRolling36
}
