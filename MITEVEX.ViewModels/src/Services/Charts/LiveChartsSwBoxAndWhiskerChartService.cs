/*
 * Turns a box-and-whisker ChartSeries into a LiveCharts BoxSeries whose Tag records the chart
 * instance and the series type.
 */
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.ViewModels.Charts;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;

namespace MITEVEX.ViewModels.Services.Charts;

public static class LiveChartsSwBoxAndWhiskerChartService
{
    public static ISeries CreateSeries(Guid chartInstanceId, ChartSeries<BoxValue> chartSeries)
    {
        // Only SwChartSeries<BoxValue> is accepted; any other ChartSeries subtype, or a null
        // argument, gives null here and hits the exception below.
        SwChartSeries<BoxValue>? swChartSeries = chartSeries as SwChartSeries<BoxValue>;

        if (swChartSeries is null)
        {
            throw new Exception("LiveChartsSwBoxAndWhiskerChartService expects SwChartSeries<BoxValue>.");
        }

        // Data is assigned, not copied, and a null Name falls back to the name of the Type enum
        // value.
        BoxSeries<BoxValue> boxSeries = new BoxSeries<BoxValue>
        {
            Name = swChartSeries.Name ?? swChartSeries.Type.ToString(),
            Values = swChartSeries.Data,
            Tag = new SwChartTag
            {
                ChartInstanceId = chartInstanceId,
                Type = swChartSeries.Type
            }
        };

        return boxSeries;
    }
}
