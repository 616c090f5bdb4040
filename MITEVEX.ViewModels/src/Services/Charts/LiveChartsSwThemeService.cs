/*
 * Sets up LiveCharts' global configuration so that every chart series, axis and plot-band section
 * gets its colours, font, label sizes and tooltips from the application's resources and the
 * current light or dark setting. Init reads the dark-theme flag, applies the configuration and
 * subscribes to UI settings changes. The handler rebuilds the whole configuration whenever
 * settings change. The library calls the registered rule callbacks as it themes each series or
 * axis. Each callback checks the concrete series type and the SwChartTag carried in Tag, returns
 * early when they do not match, and reads the shared static _darkTheme flag, so Init must run
 * before charts are themed.
 */
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView.SKCharts;
using LiveChartsCore.Themes;
using SkiaSharp;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.Algos.Charting;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.Widgets.BalanceChart;
using System.Reactive;

namespace MITEVEX.ViewModels.Services.Charts;

public static class LiveChartsSwThemeService
{
    private const string _fontSizeName = "fontH6Size";
    private const string _avaloniaLabelFontColorResource = "swForegroundTitle";
    private const string _avaloniaTradingVolumeHistoryColorResource = "swButtonHyperlinkFillBrush";
    private const string _avaloniaGridLineBrushResource = "swChartGridLineBrush";
    private const string _avaloniaBackgroundBrushResource = "swWidgetBackground";
    private const string _typefacePath = "avares://MITEVEX.Core.Views/Assets/Fonts/Roboto-Regular.ttf";
    /// <summary>
    /// Shared by every rule callback and by StyleRectangularSection when it gets no explicit value;
    /// a series keeps the colours chosen under whatever value this held when it was themed.
    /// </summary>
    private static bool _darkTheme;

    /// <summary>
    /// Reads the flag before building the configuration so the first theme already uses the right
    /// palette, then subscribes so later changes rebuild it.
    /// </summary>
    public static void Init(IUISettingsService uiSettingsService)
    {
        _darkTheme = uiSettingsService.GetUISettingsClone().DarkTheme;

        SetChartGeneralTheme();

        // The handler reapplies the whole configuration on every notification, whatever setting
        // changed.
        uiSettingsService.SubscribeToSettingsChanged(MITEVEX.Models.EngineModels.SWSubscribeType.ByCurrency, OnUiServiceThemeChanged);
    }

    /// <summary>
    /// Any exception is logged and swallowed, and a completed task is always returned, so a failed
    /// re-theme never faults the notifier.
    /// </summary>
    private static Task OnUiServiceThemeChanged(MITEVEX.Models.DTO.Settings.UISettingsDTO dto)
    {
        try
        {
            _darkTheme = dto.DarkTheme;
            // The helper's allocation state is reset before the configuration is rebuilt, so
            // series themed afterwards get their colours under the new flag.
            ChartThemeHelper.ResetColorAllocationDictionaries();
            SetChartGeneralTheme();
        }
        catch (Exception e)
        {
            Utilities.GlobalServices.Logger.Error_UI(e);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads the Roboto font from application assets, registers it as the global typeface and
    /// registers rule callbacks for axes and each supported series kind; the asset stream is
    /// disposed when the method returns, after SKTypeface has read it.
    /// </summary>
    private static void SetChartGeneralTheme()
    {
        using var typefaceStream = PlatformServices.Assets
            .Open(new Uri(_typefacePath));

        var typeface = SKTypeface.FromStream(typefaceStream);

        LiveCharts.Configure(config =>
        {
            // A fresh object each call, so the id never equals the one set by a previous
            // configuration.
            config.CurrentThemeId = new object();
            config.HasGlobalSKTypeface(typeface);
            LiveCharts.HasTheme = true;

            // Chart redraws are batched to at most one per 150 ms.
            config.UpdateThrottlingTimeout = TimeSpan.FromMilliseconds(150);

            config
            .HasTheme(theme =>
            {
                theme.DefaultLegend = () => new SKDefaultLegend();
                theme.DefaultTooltip = () => new SKDefaultTooltip();
                // Each rule receives the series or axis; the callbacks below cast to one concrete
                // generic type (for example LineSeries<DateTimePoint>) and leave other types
                // unstyled.
                theme.HasRuleForAxes(ThemeCartesianChartAxes)
                    .HasRuleForLineSeries(ThemeLineSeries)
                    .HasRuleForStepLineSeries(ThemeStepLineSeries)
                    .HasRuleForStackedLineSeries(ThemeStackedLineSeries)
                    .HasRuleForScatterSeries(ThemeScatterSeries)
                    .HasRuleForPieSeries(ThemeBasicPieSeries)
                    .HasRuleForBoxSeries(ThemeBoxSeries);
            });
        });
    }

    /// <summary>
    /// Styles plot-band sections, which are outside the theme rules. Sections that are not
    /// RectangularSection or lack an SwChartTag are left untouched. isDarkTheme overrides the
    /// cached flag when not null. The fill always comes from the plot-band colour, the stroke only
    /// for the four listed types, and algo-order tags then replace the stroke with buy/sell order
    /// colours.
    /// </summary>
    public static void StyleRectangularSection(CoreSection coreSection, bool? isDarkTheme = null)
    {
        if (coreSection is not RectangularSection rectangularSection)
            return;
            
        if (rectangularSection.Tag is not SwChartTag swTag)
            return;

        var chartInstance = swTag.ChartInstanceId;
        var seriesType = swTag.Type;

        var paint = ChartThemeHelper.GetSwPlotBandColor(chartInstance, seriesType, isDarkTheme ?? _darkTheme);

        rectangularSection.Fill = paint;

        switch (swTag.Type)
        {
            case SwChartSeriesType.LimitPx:
            case SwChartSeriesType.ScaleAlgoBreakEvenPx:
            case SwChartSeriesType.ScaleAlgoProfitTargetPx:
            case SwChartSeriesType.FundingRateAverage:
                rectangularSection.Stroke = paint;
                break;
        }

        // Runs after the type switch, so for an algo-order tag these strokes win over the
        // plot-band stroke.
        if (rectangularSection.Tag is AlgoOrderSwChartTag algoOrderTag)
        {
            if (algoOrderTag.Type == SwChartSeriesType.ScaleAlgoActiveOrders)
            {
                rectangularSection.Stroke = ChartThemeHelper.GetAlgoOrderSeriesPaint(algoOrderTag.BuySell);
            }
            switch (algoOrderTag.Type)
            {
                case SwChartSeriesType.ScaleAlgoFilledOrders:
                case SwChartSeriesType.ScaleAlgoOffBookOrders:
                    rectangularSection.Stroke = new SolidColorPaint(ChartThemeHelper.GetScaleOrderColor(algoOrderTag.Type, algoOrderTag.BuySell));
                    break;
            }
        }
    }

    /// <summary>
    /// Builds the grouped tooltip text: one line per entry, up to five, then a count of the hidden
    /// entries, then a total. With 7 entries it lists the first five in enumeration order, adds
    /// "...(+ 2 others)", and the total sums only those five values. A null collection gives an
    /// empty string.
    /// </summary>
    private static string GetGroupedSeriesNames(BalanceSwChartTag balanceTag)
    {
        if (balanceTag.GroupedSeriesDetails == null)
            return string.Empty;

        // Caps the listed entries at five; with 3 entries all 3 are shown.
        var itemsToShow = balanceTag.GroupedSeriesDetails.Count < 5 ? balanceTag.GroupedSeriesDetails.Count : 5;

        var namesBuilder = new System.Text.StringBuilder();
        decimal sum = default;
        // Set inside the loop, so with no entries the total line has an empty currency.
        string currency = "";

        for (int i = 0; i < itemsToShow; i++)
        {
            var seriesInfo = balanceTag.GroupedSeriesDetails.ElementAt(i);
            namesBuilder.Append($"- {seriesInfo.Key} ({balanceTag.Currency}): {Core.Utilities.NumberUtils.ToNiceNumber(Math.Round(seriesInfo.Value, 2))}");
            namesBuilder.AppendLine();
            sum += seriesInfo.Value;
            currency = balanceTag.Currency;
        }

        if (balanceTag.GroupedSeriesDetails.Count > itemsToShow)
        {
            namesBuilder.AppendLine($"...(+ {balanceTag.GroupedSeriesDetails.Count - itemsToShow} others)");
        }

        namesBuilder.Append($"Total ({currency}): {Core.Utilities.NumberUtils.ToNiceNumber(Math.Round(sum, 2))}");
        return namesBuilder.ToString();
    }

    /// <summary>
    /// Applies the pie defaults to any PieSeries&lt;ObservableValue&gt;, even one without a tag.
    /// The per-type overrides then run in order, so a later one replaces an earlier formatter. For
    /// example, a balance tag's tooltip replaces the Equity tooltip. The fill is chosen last from
    /// the tag type, with the series name (or the type name) as the colour key.
    /// </summary>
    private static void ThemeBasicPieSeries(ISeries series)
    {
        if (series is not PieSeries<ObservableValue> pieSeries)
            return;

        SetDefaultPieSeriesValues(pieSeries, series);

        if (series.Tag is not SwChartTag swTag)
            return;

        if (swTag.Type == SwChartSeriesType.UsageByUser)
        {
            // Labels shorten the name to 10 characters plus "..." and show the share with two
            // decimals; the narrower 40 ring width replaces the default 50.
            pieSeries.DataLabelsFormatter = (point) => $"{ReduceString(pieSeries.Name, 10)} |{Environment.NewLine}{point.StackedValue.Share:P2}";
            pieSeries.MaxRadialColumnWidth = 40;
        }

        switch (swTag.Type)
        {
            case SwChartSeriesType.Equity:
            case SwChartSeriesType.EquityUSD:
                pieSeries.DataLabelsFormatter = (point) =>
             $"{pieSeries.Name} | {point.StackedValue.Share:P0}";

                // Equity tooltips show the value rounded to 2 decimals with a GB suffix.
                pieSeries.ToolTipLabelFormatter = (point) =>
                    $"{series.Name}: {Core.Utilities.NumberUtils.ToNiceNumber(Math.Round((decimal)point.Coordinate.PrimaryValue, 2))} GB";
                break;
        }

        if (pieSeries.Tag is BalanceSwChartTag balanceTag)
        {
            // With grouped details the tooltip ignores the hovered point and always shows the
            // grouped summary; otherwise it shows the point value in the tag's currency.
            if (balanceTag.GroupedSeriesDetails != null && balanceTag.GroupedSeriesDetails.Count > 0)
            {
                pieSeries.ToolTipLabelFormatter = (point) =>
                {
                    return GetGroupedSeriesNames(balanceTag);
                };
            }
            else
            {
                pieSeries.ToolTipLabelFormatter = (point) =>
                    $"{series.Name} ({balanceTag.Currency}): {Core.Utilities.NumberUtils.ToNiceNumber(Math.Round((decimal)point.Coordinate.PrimaryValue, 2))}";
            }
        }

        // Fallback key used when the series has no name, so colour lookups still get a stable
        // string.
        string seriesName = series.Name ?? swTag.Type.ToString();

        pieSeries.Fill = swTag.Type switch
        {
            SwChartSeriesType.ExchangeBalance => new SolidColorPaint(ChartThemeHelper.GetExchangeColor(swTag.ChartInstanceId, seriesName, _darkTheme)),
            SwChartSeriesType.CoinBalance => new SolidColorPaint(ChartThemeHelper.GetCoinColor(swTag.ChartInstanceId, seriesName, _darkTheme)),
            SwChartSeriesType.ClassificationBalance => new SolidColorPaint(ChartThemeHelper.GetClassificationColor(swTag.ChartInstanceId, seriesName, _darkTheme)),
            SwChartSeriesType.UsageByUser => new SolidColorPaint(ChartThemeHelper.GetNextSeriesColorFromDefaults(swTag.ChartInstanceId, seriesName, _darkTheme)),
            _ => new SolidColorPaint(ChartThemeHelper.GetSwSeriesColor(chartInstanceId: swTag.ChartInstanceId, swChartSeriesType: swTag.Type, swTag.SeriesId, _darkTheme)),
        };
    }

    /// <summary>
    /// Baseline pie styling: outer labels with a two-decimal share, theme label size and colour,
    /// ring width 50, and a tooltip with the value rounded to 2 decimals. pieSeries and series are
    /// the same object seen through two types.
    /// </summary>
    private static void SetDefaultPieSeriesValues(PieSeries<ObservableValue> pieSeries, ISeries series)
    {
        pieSeries.DataLabelsPosition = PolarLabelsPosition.Outer;

        pieSeries.DataLabelsFormatter = (point) =>
                 $"{pieSeries.Name} | {point.StackedValue.Share:P2}";

        pieSeries.DataLabelsSize = GetLabelSize();
        pieSeries.DataLabelsPaint = GetPaintFromBrush(_avaloniaLabelFontColorResource);

        pieSeries.MaxRadialColumnWidth = 50;

        pieSeries.ToolTipLabelFormatter = (point) =>
            $"{series.Name}: {Core.Utilities.NumberUtils.ToNiceNumber(Math.Round((decimal)point.Coordinate.PrimaryValue, 2))}";
    }

    /// <summary>
    /// Only BoxSeries&lt;BoxValue&gt; with an SwChartTag are styled. Exchange balances take the
    /// exchange colour keyed by name, and other types take the tag's line paint. The fill reuses
    /// the stroke's RGB at alpha 70 of 255.
    /// </summary>
    private static void ThemeBoxSeries(IBoxSeries series)
    {
        if (series is not BoxSeries<BoxValue> boxSeries)
            return;

        if (series.Tag is not SwChartTag swTag)
            return;

        SolidColorPaint stroke;

        if (swTag.Type == SwChartSeriesType.ExchangeBalance)
        {
            stroke = new SolidColorPaint(ChartThemeHelper.GetExchangeColor(swTag.ChartInstanceId, series.Name ?? swTag.Type.ToString(), _darkTheme));
        }
        else
        {
            stroke = ChartThemeHelper.GetSwLineSeriesPaint(swTag.ChartInstanceId, swTag.Type, swTag.SeriesId, _darkTheme);
        }

        boxSeries.Fill = new SolidColorPaint(new SKColor(stroke.Color.Red, stroke.Color.Green, stroke.Color.Blue, 70));
        boxSeries.Stroke = stroke;
    }

    /// <summary>
    /// Line series styling.
    /// </summary>
    private static void ThemeLineSeries(ILineSeries series)
    {
        // The base styling applies to every LineSeries<DateTimePoint>, tagged or not: no
        // animation, no point markers, no fill, straight segments and no data padding. The tag
        // then picks the stroke and any type-specific fill or z-order.
        if (series is not LineSeries<DateTimePoint> lineSeries)
            return;

        lineSeries.AnimationsSpeed = TimeSpan.Zero;

        lineSeries.GeometryFill = null;
        lineSeries.GeometryStroke = null;

        lineSeries.Fill = null;

        lineSeries.LineSmoothness = 0;

        lineSeries.DataPadding = new LvcPoint(0, 0);

        if (series.Tag is not SwChartTag swTag)
            return;

        if (swTag.Type == SwChartSeriesType.ExchangeBalance)
        {
            lineSeries.Stroke = new SolidColorPaint(
                ChartThemeHelper.GetExchangeColor(
                    swTag.ChartInstanceId,
                    series.Name ?? swTag.Type.ToString(),
                    _darkTheme));
        }
        else
        {
            lineSeries.Stroke = ChartThemeHelper.GetSwLineSeriesPaint(swTag.ChartInstanceId, swTag.Type, swTag.SeriesId, _darkTheme);
        }

        switch (swTag.Type)
        {
            case SwChartSeriesType.TradingVolumeHistory:
                // Replaces the stroke just set with the resource colour.
                ThemeTradingVolumeHistory(series);
                break;
            case SwChartSeriesType.TWapBoundaryUpper:
                // The upper boundary gets a translucent fill (alpha 64) at z -3. The lower
                // boundary, at z -2, is filled with the widget background and drawn over it, so
                // only the band between the two lines stays tinted.
                var zeroAlphaChannel = ChartThemeHelper.GetSwLineSeriesPaint(swTag.ChartInstanceId, swTag.Type, swTag.SeriesId, _darkTheme);
                var ntr = new SolidColorPaint(new(zeroAlphaChannel.Color.Red, zeroAlphaChannel.Color.Green, zeroAlphaChannel.Color.Blue, 64));
                lineSeries.ZIndex = -3;
                lineSeries.Fill = ntr;
                break;
            case SwChartSeriesType.TWapBoundaryLower:
                lineSeries.ZIndex = -2;
                lineSeries.Fill = GetPaintFromBrush(_avaloniaBackgroundBrushResource);
                break;
            // These keep the tag stroke and no fill.
            case SwChartSeriesType.TWapTarget:
            case SwChartSeriesType.TWapFillAndOpen:
                break;
            case SwChartSeriesType.FundingRate:
            case SwChartSeriesType.FundingRateRolling12:
            case SwChartSeriesType.FundingRateRolling24:
            case SwChartSeriesType.FundingRateRolling36:
                var lineColor = ChartThemeHelper.GetSwLineSeriesPaint(swTag.ChartInstanceId, swTag.Type, swTag.SeriesId, _darkTheme);
                var fillColor = new SolidColorPaint(new(lineColor.Color.Red, lineColor.Color.Green, lineColor.Color.Blue, 64)); //alpha 64 out of 255
                lineSeries.Fill = fillColor;
                break;
        }
    }

    /// <summary>
    /// Same base styling as line series, plus middle-positioned labels. Tagged series get a solid
    /// 1.5 px stroke in the series colour and no fill.
    /// </summary>
    private static void ThemeStepLineSeries(ISeries series)
    {
        if (series is not StepLineSeries<DateTimePoint> stepLineSeries)
            return;

        stepLineSeries.AnimationsSpeed = TimeSpan.Zero;

        stepLineSeries.GeometryFill = null;
        stepLineSeries.GeometryStroke = null;

        stepLineSeries.Fill = null;

        stepLineSeries.DataPadding = new LvcPoint(0, 0);
        stepLineSeries.DataLabelsSize = GetLabelSize();
        stepLineSeries.DataLabelsPosition = DataLabelsPosition.Middle;

        if (series.Tag is not SwChartTag swTag)
            return;

        stepLineSeries.Stroke = new SolidColorPaint() { Color = ChartThemeHelper.GetSwSeriesColor(swTag.ChartInstanceId, swTag.Type, swTag.SeriesId, _darkTheme), StrokeThickness = 1.5f };
    }


    private static void ThemeScatterSeries(ISeries series)
    {
        // Set before any check, so every series passed here gets z 99, even untagged or
        // non-scatter ones.
        series.ZIndex = 99;

        SKColor color;

        if (series.Tag is not SwChartTag swTag)
            return;

        // Algo-order tags use order colours based on buy/sell side; scale-algo types get scale
        // colours and others the active-order colour. Any other tag uses the chart's series
        // colour.
        if (swTag is AlgoOrderSwChartTag algoOrderTag)
        {
            var buySell = algoOrderTag.BuySell;
            switch (algoOrderTag.Type)
            {
                case SwChartSeriesType.ScaleAlgoActiveOrders:
                    series.ZIndex = 99;
                    break;
                default:
                    break;
            }
            switch (algoOrderTag.Type)
            {
                case SwChartSeriesType.ScaleAlgoActiveOrders:
                case SwChartSeriesType.ScaleAlgoOffBookOrders:
                case SwChartSeriesType.ScaleAlgoFilledOrders:
                    color = ChartThemeHelper.GetScaleOrderColor(algoOrderTag.Type, buySell);
                    break;
                default:
                    color = ChartThemeHelper.GetActiveOrderColor(algoOrderTag.BuySell);
                    break;
            }
        }
        else
        {
            color = ChartThemeHelper.GetSwSeriesColor(swTag.ChartInstanceId, swTag.Type, swTag.SeriesId, _darkTheme);
        }

        // The colour is chosen before this check, but only ScatterSeries<DateTimePoint> receive
        // it.
        if (series is not ScatterSeries<DateTimePoint> scatterSeries)
            return;

        scatterSeries.AnimationsSpeed = TimeSpan.Zero;

        // Stroke and fill share the colour, so each 5 px marker is a solid dot.
        scatterSeries.Stroke = new SolidColorPaint(color, 1);
        scatterSeries.GeometrySize = 5;
        scatterSeries.Fill = new SolidColorPaint(color, 1);

        scatterSeries.DataPadding = new LvcPoint(0, 0);
        scatterSeries.DataLabelsSize = GetLabelSize();
    }

    /// <summary>
    /// Uses only the resource's RGB, so the stroke is fully opaque whatever alpha the resource has.
    /// </summary>
    private static void ThemeTradingVolumeHistory(ILineSeries series)
    {
        if (series is not LineSeries<DateTimePoint> lineSeries)
            return;

        var color = GetSkColorFromBrush(_avaloniaTradingVolumeHistoryColorResource);

        lineSeries.Stroke = new SolidColorPaint(new SKColor(color.Red, color.Green, color.Blue));
    }

    /// <summary>
    /// Stacked areas get the base line styling. Tagged ones use the line paint as stroke and the
    /// same RGB at alpha 64 as fill, so stacked layers stay see-through.
    /// </summary>
    private static void ThemeStackedLineSeries(ILineSeries series)
    {
        if (series is not StackedAreaSeries<DateTimePoint> lineSeries)
            return;

        lineSeries.AnimationsSpeed = TimeSpan.Zero;

        lineSeries.GeometryFill = null;
        lineSeries.GeometryStroke = null;

        lineSeries.Fill = null;

        lineSeries.LineSmoothness = 0;

        lineSeries.DataPadding = new LvcPoint(0, 0);

        if (series.Tag is not SwChartTag swTag)
            return;

        var lineColor = ChartThemeHelper.GetSwLineSeriesPaint(swTag.ChartInstanceId, swTag.Type, swTag.SeriesId, _darkTheme);
        var fillColor = new SolidColorPaint(new SKColor(lineColor.Color.Red, lineColor.Color.Green, lineColor.Color.Blue, 64)); //alpha 64 out of 255

        lineSeries.Stroke = lineColor;
        lineSeries.Fill = fillColor;
    }

    /// <summary>
    /// Both resource colours are read before the axis check. Y axes get dashed separators (4 on, 2
    /// off) and sit at the end position. Other axes draw tick marks in the grid colour instead.
    /// </summary>
    private static void ThemeCartesianChartAxes(IPlane plane)
    {
        var labelColor = GetSkColorFromBrush(_avaloniaLabelFontColorResource);
        var gridLineColor = GetSkColorFromBrush(_avaloniaGridLineBrushResource);

        if (plane is not Axis axis)
            return;

        // Use styling from theme palette resources
        plane.LabelsPaint = new SolidColorPaint(labelColor);
        plane.TextSize = GetLabelSize();

        axis.NamePaint = new SolidColorPaint(labelColor);
        axis.NameTextSize = GetLabelSize();

        axis.Padding = new Padding(5);

        if (axis.Orientation == AxisOrientation.Y)
        {
            plane.SeparatorsPaint = new SolidColorPaint()
            {
                Color = gridLineColor,
                PathEffect = new DashEffect([4, 2]),
                StrokeThickness = 1,
                IsAntialias = true,
            };
            axis.Position = AxisPosition.End;
        }
        else
        {
            axis.DrawTicksPath = true;
            axis.TicksPaint = new SolidColorPaint()
            {
                Color = gridLineColor,
            };                
        }
    }

    /// <summary>
    /// Copies the resource colour's R, G, B and A channels into an SKColor.
    /// </summary>
    private static SKColor GetSkColorFromBrush(string brushResourceName)
    {
        PlatformServices.Assets.TryGetColorAssetFromResource(brushResourceName, out var colorAsset);
        return new SKColor(colorAsset.R, colorAsset.G, colorAsset.B, colorAsset.A);
    }

    private static SolidColorPaint GetPaintFromBrush(string brushResourceName)
    {
        return new SolidColorPaint(GetSkColorFromBrush(brushResourceName));
    }

    /// <summary>
    /// Reads the font size resource for the current theme flag; when the lookup fails, labels use
    /// 11.
    /// </summary>
    private static double GetLabelSize()
    {
        if (PlatformServices.Assets.TryGetDoubleResource(_fontSizeName, _darkTheme, out double num))
        {
            return num;
        }
        return 11;
    }

    /// <summary>
    /// Returns the string unchanged when it fits or is null, because a null length does not compare
    /// greater. "ABCDEFGHIJKL" with 10 gives "ABCDEFGHIJ...".
    /// </summary>
    private static string ReduceString(string stringToReduce, int maxLength)
    {
        if (stringToReduce?.Length > maxLength)
        {
            return stringToReduce.Substring(0, maxLength) + "...";
        }
        return stringToReduce;
    }
}
