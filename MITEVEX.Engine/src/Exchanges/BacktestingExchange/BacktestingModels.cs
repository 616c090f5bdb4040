using MITEVEX.Engine.Models.Private;

namespace MITEVEX.Engine.Exchanges.BacktestingExchange
{
    /// <summary>
    /// The sum of the R-multiples of the trades closed on one day.
    /// </summary>
    public record DailyRMultipleReturn(DateTime DateTime, decimal RMultiple);

    /// <summary>
    /// One closed trade: when, on which symbol, and its result in multiples of the risk taken.
    /// </summary>
    public record TradeRMultipleReturn(DateTime DateTime, string SymbolSW, decimal RMultiple);

    /// <summary>
    /// One named figure of a backtest's summary.
    /// </summary>
    public record SummaryStat(string Name, decimal Value);

    /// <summary>
    /// A backtest position, which also remembers its stop loss.
    /// </summary>
    public class SWBacktestingPosition : SWPosition
    {
        public decimal StopLossPercentage { get; set; }
        public decimal StopLossPrice { get; set; }
    }
}
