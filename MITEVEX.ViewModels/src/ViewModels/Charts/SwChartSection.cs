/*
 * A chart section that also carries a series type.
 */
using MITEVEX.Core.ViewModels.ViewModels.Charts;


namespace MITEVEX.ViewModels.ViewModels.Charts;


public class SwChartSection : ChartSection
{
    public SwChartSeriesType Type { get; init; }
}
