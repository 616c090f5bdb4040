/*
 * Extends SwChartSection with a required BuySell side, set only at initialization.
 */
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.Algos.Charting;

public class ScaleAlgoSingleOrderSwChartSection : SwChartSection
{
    public required BuySell BuySell { get; init; }
}
