/*
 * Builds LiveCharts series and rectangular sections for cartesian charts of DateTimePoint values.
 * CreateSeries rejects anything but SwChartSeries<DateTimePoint> and picks a series kind from the
 * series type. It then attaches a tag with the chart instance, series id and type, plus the
 * buy/sell side for algo order series. CreateRectangularSection copies the section bounds, tags
 * the section the same way and sends it to the theme service for styling.
 */
using LiveChartsCore.Kernel;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.ViewModels.Algos.Charting;
using MITEVEX.ViewModels.ViewModels.Charts;
using System.Collections.ObjectModel;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;

namespace MITEVEX.ViewModels.Services.Charts;

public static class LiveChartsSwCartesianChartService
{
    /// <summary>
    /// Used as IsHoverable by every factory below, so no series created here reacts to the pointer.
    /// </summary>
    private const bool _showTooltip = false;

    public static ISeries CreateSeries(Guid chartInstanceId, ChartSeries<DateTimePoint> chartSeries)
    {
        SwChartSeries<DateTimePoint>? swChartSeries = chartSeries as SwChartSeries<DateTimePoint>;

        if (swChartSeries is null)
        {
            throw new Exception($"LiveChartsCartesianChartService expects SWChartSeries<DateTimePoint>.");
        }

        // Example: Name null and Type LastPx gives the legend name "LastPx".
        string name = swChartSeries.Name ?? swChartSeries.Type.ToString();


        ISeries<DateTimePoint> series;

        // Any type not listed here falls through to the plain line series.
        switch (swChartSeries.Type)
        {
            case SwChartSeriesType.ArrivalPx:
            case SwChartSeriesType.SweepPx:
            case SwChartSeriesType.TWapTarget:
            case SwChartSeriesType.TWapFillAndOpen:
            case SwChartSeriesType.TradingVolumeHistory:
                series = CreatePriceLineSeries(name, swChartSeries.Data, swChartSeries.IsVisible);
                break;
            // LastPx uses a step line, so each value stays flat until the next point instead of
            // being interpolated.
            case SwChartSeriesType.LastPx:
                series = CreateStepLineSeries(name, swChartSeries.Data, swChartSeries.IsVisible);
                break;
            // Order series are drawn as markers with no joining line.
            case SwChartSeriesType.ActiveOrders:
            case SwChartSeriesType.ScaleAlgoFilledOrders:
                series = CreateScatterSeries(name, swChartSeries.Data, swChartSeries.IsVisible);
                break;
            // The GCGen0, GCGen1 and GCGen2 series are drawn as stacked areas, so their values add
            // up vertically rather than overlapping.
            case SwChartSeriesType.GCGen0:
            case SwChartSeriesType.GCGen1:
            case SwChartSeriesType.GCGen2:
                series = CreateStackedAreaSeries(name, swChartSeries.Data, swChartSeries.IsVisible);
                break;
            default:
                series = CreateBasicLineSeries(name, swChartSeries.Data, swChartSeries.IsVisible);
                break;
        }

        ISeries<DateTimePoint> outSeries = series;

        // The arms are tested in order. An AlgoOrderSwChartSeries also carries its BuySell side,
        // and every other series gets a plain SwChartTag.
        outSeries.Tag = swChartSeries switch
        {
            AlgoOrderSwChartSeries algoOrderSwChartSeries => new AlgoOrderSwChartTag
            {
                ChartInstanceId = chartInstanceId,
                SeriesId = chartSeries.SeriesId,
                Type = swChartSeries.Type,
                BuySell = algoOrderSwChartSeries.BuySell
            },
            _ => new SwChartTag
            {
                ChartInstanceId = chartInstanceId,
                SeriesId = chartSeries.SeriesId,
                Type = swChartSeries.Type
            }
        };
        return outSeries;
    }

    /// <summary>
    /// With AnimationsSpeed at zero, points show at once with no transition. Values holds a
    /// reference to the model's collection, not a copy.
    /// </summary>
    private static LineSeries<DateTimePoint> CreateBasicLineSeries(string name, ReadOnlyObservableCollection<DateTimePoint> data, bool isVisible)=>new()
    {
        Values = data,
        AnimationsSpeed = TimeSpan.Zero,
        Name = name,
        IsHoverable = _showTooltip,
        IsVisible = isVisible,
    };

    private static StackedAreaSeries<DateTimePoint> CreateStackedAreaSeries(string name, ReadOnlyObservableCollection<DateTimePoint> data, bool isVisible) => new StackedAreaSeries<DateTimePoint>
    {
        Values = data,
        AnimationsSpeed = TimeSpan.Zero,
        Name = name,
        IsHoverable = _showTooltip,
        IsVisible = isVisible,
    };

    /// <summary>
    /// Set up exactly like CreateBasicLineSeries and used for the price and volume types.
    /// </summary>
    private static LineSeries<DateTimePoint> CreatePriceLineSeries(string name, ReadOnlyObservableCollection<DateTimePoint> data, bool isVisible) => new()
    {
        Values = data,
        AnimationsSpeed = TimeSpan.Zero,
        Name = name,
        IsHoverable = _showTooltip,
        IsVisible = isVisible,
    };

    private static StepLineSeries<DateTimePoint> CreateStepLineSeries(string name, ReadOnlyObservableCollection<DateTimePoint> data, bool isVisible) => new()
    {
        Values = data,
        AnimationsSpeed = TimeSpan.Zero,
        Name = name,
        IsHoverable = _showTooltip,
        IsVisible = isVisible,
    };

    private static ScatterSeries<DateTimePoint> CreateScatterSeries(string name, ReadOnlyObservableCollection<DateTimePoint> data, bool isVisible) => new()
    {
        Values = data,
        AnimationsSpeed = TimeSpan.Zero,
        Name = name,
        IsHoverable = _showTooltip,
        IsVisible = isVisible,

    };


    /// <summary>
    /// The section tags carry no SeriesId. A section that is not an SwChartSection is tagged with
    /// only the chart instance id. The method returns the result of Op, which passes the new
    /// section to LiveChartsSwThemeService.StyleRectangularSection.
    /// </summary>
    public static RectangularSection CreateRectangularSection(Guid chartInstanceId, ChartSection chartSection) => new RectangularSection
    {
        Xi = chartSection.XAxisStart,
        Xj = chartSection.XAxisEnd,
        Yi = chartSection.YAxisStart,
        Yj = chartSection.YAxisEnd,

        Tag = chartSection switch
        {
            ScaleAlgoSingleOrderSwChartSection scaleAlgoSingleOrderSwChartSection => new AlgoOrderSwChartTag
            {
                ChartInstanceId = chartInstanceId,
                Type = scaleAlgoSingleOrderSwChartSection.Type,
                BuySell = scaleAlgoSingleOrderSwChartSection.BuySell
            },
            SwChartSection swChartSection =>  new SwChartTag
            {
                ChartInstanceId = chartInstanceId,
                Type = swChartSection.Type,
            },
            _ => new SwChartTag
            {
                ChartInstanceId = chartInstanceId
            }
        }
    }.Op((o) => LiveChartsSwThemeService.StyleRectangularSection(o));
}
