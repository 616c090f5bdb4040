/*
 * Tag on series and sections; the legend groups them by Type.
 */
namespace MITEVEX.ViewModels.ViewModels.Charts;


public class SwChartTag
{
    public SwChartSeriesType Type { get; init; }
    public Guid ChartInstanceId { get; init; }
    public int SeriesId { get; init; }
}
