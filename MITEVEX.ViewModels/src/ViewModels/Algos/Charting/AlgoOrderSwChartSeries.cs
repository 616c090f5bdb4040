/*
 * Adds a BuySell side to the DateTimePoint chart series, so each order series records whether it
 * shows buy or sell orders.
 */
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.Algos.Charting
{
    public class AlgoOrderSwChartSeries : SwChartSeries<DateTimePoint>
    {
        public BuySell BuySell { get; init; }
    }
}
