/*
 * Wraps one pie-chart data series in a LiveCharts PieSeries, tagged with the chart instance id and
 * series type so the slice can be traced back to its source. Input must be a
 * SwChartSeries<ObservableValue>, or the method throws. Balance series take a richer tag; every
 * other series takes the plain one.
 */
using LiveChartsCore.Kernel;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.Widgets.BalanceChart;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;

namespace MITEVEX.ViewModels.Services.Charts;

public static class LiveChartsSwPieChartService
{
    public static ISeries CreateSeries(Guid chartInstanceId, ChartSeries<ObservableValue> chartSeries)
    {
        // A null chartSeries also fails this cast, so null throws the same way as any other
        // ChartSeries subtype.
        SwChartSeries<ObservableValue>? swChartSeries = chartSeries as SwChartSeries<ObservableValue>;

        if (swChartSeries is null)
        {
            throw new Exception($"LiveChartsCartesianChartService expects SWChartSeries<DateTimePoint>.");
        }

        // Balance series get a BalanceSwChartTag carrying the currency and the grouped series
        // names, so a slice can be traced to what it aggregates.
        if (swChartSeries is BalanceSwChartSeries balanceSwChartSeries)
        {
            // Name falls back to the Type's enum text when Name is null, so an unnamed series
            // still shows a label.
            PieSeries<ObservableValue> groupedPieSeries = new PieSeries<ObservableValue>
            {
                Name = swChartSeries.Name ?? swChartSeries.Type.ToString(),
                Values = swChartSeries.Data,
                Tag = new BalanceSwChartTag
                {
                    ChartInstanceId = chartInstanceId,
                    Type = swChartSeries.Type,
                    Currency = balanceSwChartSeries.Currency,
                    GroupedSeriesDetails = balanceSwChartSeries.GroupedSeriesNames
                }
            };

            // Returning here keeps balance series out of the plain-tag path below.
            return groupedPieSeries;
        }

        // Every other pie series gets a plain SwChartTag, with no SeriesId.
        PieSeries<ObservableValue> pieSeries = new PieSeries<ObservableValue>
        {
            Name = swChartSeries.Name ?? swChartSeries.Type.ToString(),
            Values = swChartSeries.Data,
            Tag = new SwChartTag
            {
                ChartInstanceId = chartInstanceId,
                Type = swChartSeries.Type
            }
        };
        return pieSeries;
    }
}
