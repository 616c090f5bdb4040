/*
 * Chart tag that carries a BuySell side on top of SwChartTag.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.Charts;

namespace MITEVEX.ViewModels.ViewModels.Algos.Charting
{
    public class AlgoOrderSwChartTag : SwChartTag
    {
        public BuySell BuySell { get; init; }
    }
}
