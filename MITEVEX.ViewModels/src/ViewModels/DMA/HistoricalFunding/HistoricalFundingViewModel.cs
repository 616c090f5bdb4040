/*
 * Shows the funding-rate history of one instrument as a grid, a chart and four summary figures,
 * all fed from one keyed cache of funding records. A background loader fetches records for the
 * current StartTime–EndTime range in chunks, walking backwards from the end, and adds each chunk
 * to the cache on the UI thread. Three separate pipelines read the cache through the same date
 * filter: the grid, the chart series (append-only), and the LAST/AVERAGE/MIN/MAX metrics with
 * their average band. SelectedTimeSpan derives StartTime and EndTime, and the custom-range command
 * overrides them. The y-axis zoom is recomputed after every metrics update and whenever legend
 * visibility changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using LiveChartsCore.Defaults;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.Services.Charts;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;
using VirtualGrid.Common;
using MITEVEX.Core.Utilities;
using MITEVEX.Utilities;
using SkiaSharp;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.DMA.HistoricalFunding;
using ReactiveUI;

public partial class HistoricalFundingViewModel : ViewModelBase, IDisposable
{
    readonly CompositeDisposable _disposables;
    /// <summary>
    /// Keyed by TimestampUTC, so a record fetched twice replaces the earlier copy instead of adding
    /// a second one.
    /// </summary>
    readonly SourceCache<SWHistoricalFundingRateDTO, DateTime> _sourceCache;
    /// <summary>
    /// Kept outside _disposables and disposed on its own in Dispose.
    /// </summary>
    readonly IDisposable? _legendItemVisibilitySubscription;

    /// <summary>
    /// Custom is never offered in FundingSpans. It is reached only through SetDateRangeAsCustom.
    /// </summary>
    public enum FundingTimeSpans
    {
        OneDay,
        OneWeek,
        OneMonth,
        ThreeMonths,
        OneYear,
        Custom
    };

    public ObservableCollection<FundingTimeSpans> FundingSpans { get; }

    /// <summary>
    /// The SelectedTimeSpan subscriptions in the constructor fire immediately with this value, so
    /// StartTime starts one month before today's UTC midnight.
    /// </summary>
    [ObservableProperty] public partial FundingTimeSpans SelectedTimeSpan { get; set; } = FundingTimeSpans.OneMonth;
    [ObservableProperty] public partial DateTime StartTime { get; set; }
    /// <summary>
    /// This initial value is replaced at once by the EndTime subscription, which sets it to the
    /// next UTC midnight.
    /// </summary>
    [ObservableProperty] public partial DateTime EndTime { get; set; } = DateTime.UtcNow;
    [ObservableProperty] public partial string CustomButtonText { get; private set; } = "Custom";
    public DataGridViewModel<SWHistoricalFundingRateDTO, DateTime, SWHistoricalFundingRateDTOViewModel> DataGrid { get; }
    public CartesianChartViewModel FundingRateChart { get; }
    public SwCartesianChartLegendViewModel FundingRateChartLegend { get; }
    public SymbolDisplayValue Symbol { get; }
    public FundingRateMetricViewModelItem Last { get; }
    public FundingRateMetricViewModelItem Average { get; }
    public FundingRateMetricViewModelItem Min { get; }
    public FundingRateMetricViewModelItem Max { get; }
    [ObservableProperty] public partial bool IsCustom { get; set; }

    public HistoricalFundingViewModel(InstrumentViewModel instrument)
    {
        _disposables = [];
        _sourceCache = new SourceCache<SWHistoricalFundingRateDTO, DateTime>(x => x.TimestampUTC);
        this.FundingSpans = new ObservableCollection<FundingTimeSpans>();
        this.Last = new FundingRateMetricViewModelItem("LAST");
        this.Average = new FundingRateMetricViewModelItem("AVERAGE");
        this.Min = new FundingRateMetricViewModelItem("MIN");
        this.Max = new FundingRateMetricViewModelItem("MAX");

        // Builds the preset list from the enum in declaration order, leaving out Custom.
        foreach (FundingTimeSpans v in Enum.GetValues<FundingTimeSpans>())
        {
            if (v != FundingTimeSpans.Custom)
                FundingSpans.Add(v);
        }

        Symbol = instrument.SymbolDisplay;

        var fundingHistory = new SwChartSeries<DateTimePoint>
        {
            Name = "Funding",
            Type = SwChartSeriesType.FundingRate
        };

        var chartData = new ObservableCollectionExtended<ChartSeries<DateTimePoint>> { fundingHistory };
        ObservableCollectionExtended<ChartSection> chartSectionData = [];

        // P4 renders the fraction as a percentage with four decimals, so 0.000125 shows as 0.0125
        // percent.
        Func<double, string> yFormatter = (value) => value.ToString("P4");

        this.FundingRateChart = new CartesianChartViewModel(
            chartData.ToObservableChangeSet(),
            MITEVEX.ViewModels.Services.Charts.LiveChartsSwCartesianChartService.CreateSeries,
            chartSectionSource: chartSectionData.ToObservableChangeSet(),
            sectionCreator: MITEVEX.ViewModels.Services.Charts.LiveChartsSwCartesianChartService.CreateRectangularSection,
            yAxisLabeler: yFormatter);

        this.FundingRateChartLegend = new SwCartesianChartLegendViewModel(
            this.FundingRateChart,
            chartData,
            null,
            null,
            true,
            true);

        // Hiding or showing a series changes which zoom rule UpdateZoom uses, so the y-range is
        // recomputed.
        _legendItemVisibilitySubscription = this.FundingRateChartLegend?.VisibilityChanged.Subscribe(c => UpdateZoom());

        // Emits whenever either date changes. The grid filter, both chart pipelines and the loader
        // all use it, so every view agrees on the range.
        var dateRangeObservable = this.WhenAnyValue(x => x.StartTime, x => x.EndTime);

        // The grid applies the same inclusive date filter, re-evaluated on each range change, and
        // sorts newest first.
        this.DataGrid = SWHistoricalFundingRateGridMetaData.CreateDataGrid()
            .Configure(x =>
                       {
                           x.ShowHeader = false;
                           x.ShowToolbox = false;
                           x.IsRowSmall = true;
                       })
            .WithFilter(x => x.TimestampUTC >= StartTime && x.TimestampUTC <= EndTime,
                        dateRangeObservable.Select(_ => Unit.Default))
            .WithColumns(
                SWHistoricalFundingRateGridMetaData.Columns.All,
                SWHistoricalFundingRateGridMetaData.Columns.Visible)
            .ConfigureColumn(
                SWHistoricalFundingRateGridMetaData.Columns.FundingRate,
                x => x.ColumnSettings.PercentageDecimals = 4)
            .WithSort([(SWHistoricalFundingRateGridMetaData.Columns.TimestampUTC, ListSortDirection.Descending)])
            .Connect(_sourceCache)
            .DisposeWith(_disposables);

        // Updates are resumed only after the grid is configured and connected to the cache.
        this.DataGrid.ResumeUpdates();

        // Every timestamp already appended to the chart series. Remove changes are ignored below,
        // so a record that the filter admits again after the range widens would otherwise be
        // plotted twice.
        HashSet<DateTime> added = [];

        // Converts cached records into chart points. An Update changes the Value of the existing
        // point in place instead of adding a new one.
        var fundingHistorySubscription = _sourceCache.Connect()
            .Filter(dateRangeObservable, (range, item) => item.TimestampUTC >= range.Property1 && item.TimestampUTC <= range.Property2)
            .TransformWithInlineUpdate(
                x => new DateTimePoint { Value = (double)x.FundingRate, DateTime = x.TimestampUTC },
                (viewmodel, model) => viewmodel.Value = (double)model.FundingRate)
            .Do(async changes =>
                {
                    try
                    {
                        // Lazy query: the Contains check and added.Add run together, item by item,
                        // while AddRange enumerates. This also filters duplicates within a single
                        // batch.
                        var newPoints = changes
                            .Where(c => c.Reason == ChangeReason.Add && !added.Contains(c.Current.DateTime))
                            .Select(c =>
                                    {
                                        added.Add(c.Current.DateTime);
                                        return c.Current;
                                    });

                        fundingHistory.AddRange(newPoints);
                    }
                    catch (Exception e)
                    {
                        // The lambda is async void, so the logging is awaited here rather than by
                        // the pipeline.
                        await GlobalServices.Logger.Error_UI(e);
                    }
                })
            .Subscribe()
            .DisposeWith(_disposables);

        // Recomputes every metric from the whole filtered collection on each change, not
        // incrementally.
        var metricsSubscription = _sourceCache.Connect()
            .Filter(dateRangeObservable, (range, item) => item.TimestampUTC >= range.Property1 && item.TimestampUTC <= range.Property2)
            .ToCollection()
            .Do(x =>
                {
                    try
                    {
                        // Cleared first so that at most one average band exists, or none when the
                        // range is empty.
                        chartSectionData.Clear();

                        // An empty range sets every figure to null and leaves the zoom unchanged.
                        if (x.Count == 0)
                        {
                            this.Last.FundingRate = null;
                            this.Last.FundingAPR = null;
                            this.Average.FundingRate = null;
                            this.Average.FundingAPR = null;
                            this.Min.FundingRate = null;
                            this.Min.FundingAPR = null;
                            this.Max.FundingRate = null;
                            this.Max.FundingAPR = null;
                        }
                        else
                        {
                            // LAST is the record with the newest timestamp, not the last record in
                            // arrival order.
                            this.Last.FundingRate = x.MaxBy(y => y.TimestampUTC)?.FundingRate;
                            this.Last.FundingAPR = InstrumentHelper.CalculateAPR(instrument.Instrument, this.Last.FundingRate);
                            this.Average.FundingRate = x.Average(y => y.FundingRate);
                            this.Average.FundingAPR = InstrumentHelper.CalculateAPR(instrument.Instrument, this.Average.FundingRate);
                            this.Min.FundingRate = x.Min(y => y.FundingRate);
                            this.Min.FundingAPR = InstrumentHelper.CalculateAPR(instrument.Instrument, this.Min.FundingRate);
                            this.Max.FundingRate = x.Max(y => y.FundingRate);
                            this.Max.FundingAPR = InstrumentHelper.CalculateAPR(instrument.Instrument, this.Max.FundingRate);

                            // A zero-height section at the average rate, spanning the earliest to
                            // the latest timestamp in ticks. Average.FundingRate is non-null here
                            // because the collection is not empty.
                            chartSectionData.Add(new SwChartSection
                            {
                                Type = SwChartSeriesType.FundingRateAverage,
                                XAxisStart = x.Min(y => y.TimestampUTC).Ticks,
                                XAxisEnd = x.Max(y => y.TimestampUTC).Ticks,
                                YAxisStart = (double)Average.FundingRate!.Value,
                                YAxisEnd = (double)Average.FundingRate.Value
                            });

                            // Must run after Min, Max and Average are set, because UpdateZoom
                            // reads them.
                            this.UpdateZoom();
                        }
                    }
                    catch (Exception e)
                    {
                        _ = GlobalServices.Logger.Error_UI(e);
                    }
                })
            .Subscribe()
            .DisposeWith(_disposables);

        this.WhenAnyValue(x => x.SelectedTimeSpan)
            .Select(x => x == FundingTimeSpans.Custom)
            .BindTo(this, x => x.IsCustom)
            .DisposeWith(_disposables);
        
        // Picking a preset resets the label. Picking Custom leaves the label for
        // SetDateRangeAsCustom to set.
        this.WhenAnyValue(x => x.SelectedTimeSpan)
            .Where(x => x != FundingTimeSpans.Custom)
            .Select(_ => "Custom")
            .BindTo(this, x => x.CustomButtonText)
            .DisposeWith(_disposables);

        // StartTime is today's UTC midnight minus the span. At 15:30 UTC, OneWeek gives the
        // midnight seven days before the one that began today. The throwing branch is unreachable
        // because of the Where filter.
        this.WhenAnyValue(x => x.SelectedTimeSpan)
            .Where(x => x != FundingTimeSpans.Custom)
            .Select(x =>
                    {
                        DateTime timenow = DateTime.UtcNow;
                        DateTime datenow = new(timenow.Year, timenow.Month, timenow.Day, 0, 0, 0, DateTimeKind.Utc);
                        return x switch
                        {
                            FundingTimeSpans.OneDay => datenow.AddDays(-1),
                            FundingTimeSpans.OneWeek => datenow.AddDays(-7),
                            FundingTimeSpans.OneMonth => datenow.AddMonths(-1),
                            FundingTimeSpans.ThreeMonths => datenow.AddMonths(-3),
                            FundingTimeSpans.OneYear => datenow.AddYears(-1),
                            _ => throw new NotImplementedException()
                        };
                    })
            .BindTo(this, x => x.StartTime)
            .DisposeWith(_disposables);

        // Runs for every selection, Custom included. It sets EndTime to the next UTC midnight, so
        // today's records are inside the range.
        this.WhenAnyValue(x => x.SelectedTimeSpan)
            .Select(_ =>
                    {
                        DateTime timenow = DateTime.UtcNow;
                        DateTime datenow = new(timenow.Year, timenow.Month, timenow.Day, 0, 0, 0, DateTimeKind.Utc);
                        return datenow.AddDays(1);
                    })
            .BindTo(this, x => x.EndTime)
            .DisposeWith(_disposables);

        // Moves the chart's x-range to the selected dates on the UI thread, passing no y-limits.
        this.WhenAnyValue(x => x.StartTime, x => x.EndTime)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(x => FundingRateChart?.SetChartParameters(x.Property1, x.Property2, null, null))
            .DisposeWith(_disposables);

        // Throttle merges the separate StartTime and EndTime emissions from one selection into a
        // single load. Switch unsubscribes from the previous load, which cancels its token and
        // stops its loop.
        Observable.Switch(dateRangeObservable
            .Throttle(TimeSpan.FromMilliseconds(100))
            .Select(range => Observable.Create<List<SWHistoricalFundingRateDTO>>(async (observer, ct) =>
                {
                    try
                    {
                        var bob = await DesktopServices.Subway.GetBob(instrument.ExchangeName, instrument.Site, true)!;

                        DateTime cursor = range.Property2;
                        // Falls back to 480 minutes when the instrument gives no funding interval.
                        int fundingIntervalInMinutes = (int)(instrument.Instrument.FundingIntervalInMinutes ?? 480);

                        while (cursor > range.Property1 && ct.IsCancellationRequested is false)
                        {
                            // Each request covers 250 funding intervals. At 480 minutes that is
                            // 120,000 minutes, about 83 days, so OneYear needs five requests.
                            DateTime chunkStart = cursor.AddMinutes(-250 * fundingIntervalInMinutes);
                            // Clamped so the oldest request does not reach before the range start.
                            if (chunkStart < range.Property1)
                                chunkStart = range.Property1;

                            var chunk = await bob.GetHistoricalFundingRates(instrument.SymbolSW, chunkStart, cursor);
                            // The next chunk ends where this one began, so the boundary record can
                            // arrive twice. The keyed cache absorbs it.
                            cursor = chunkStart;

                            // Each chunk is pushed as soon as it arrives, so the views fill
                            // progressively from newest to oldest.
                            observer.OnNext(chunk);
                        }

                        observer.OnCompleted();
                    }
                    catch (Exception e)
                    {
                        // After a failure the error is only logged. The sequence neither completes
                        // nor errors, so chunks already received stay in the cache.
                        await GlobalServices.Logger.Error_UI(e);
                    }
                    // Cancellation comes through ct, so nothing else needs disposing.
                    return Disposable.Empty;
                })))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(chunk =>
                       {
                           try
                           {
                               // AddOrUpdate inserts new timestamps and replaces existing ones.
                               // All three pipelines react to this edit.
                               _sourceCache.Edit(inner => inner.AddOrUpdate(chunk));
                           }
                           catch (Exception e)
                           {
                               _ = GlobalServices.Logger.Error_UI(e);
                           }
                       })
            .DisposeWith(_disposables);
    }

    /// <summary>
    /// Sets the y-range from the current metrics while keeping the selected x-range. It does
    /// nothing while every legend item is hidden.
    /// </summary>
    void UpdateZoom()
    {
        if (FundingRateChartLegend == null || !FundingRateChartLegend.LegendItems.Any(item => item.IsVisible))
            return;

        decimal? yMin = null;
        decimal? yMax = null;

        if (FundingRateChartLegend.IsLegendItemVisible(SwChartSeriesType.FundingRate, 0))
        {
            if (Min.FundingRate.HasValue)
            {
                // Pads by 20 percent of the magnitude of each bound. Min -0.0001 gives yMin
                // -0.00012, and Max 0.0003 gives yMax 0.00036. A missing value leaves that limit
                // null.
                decimal padding = Math.Abs(Min.FundingRate.Value * 0.2m);
                yMin = Min.FundingRate - padding;
            }
            if (Max.FundingRate.HasValue)
            {
                decimal padding = Math.Abs(Max.FundingRate.Value * 0.2m);
                yMax = Max.FundingRate + padding;
            }

            this.FundingRateChart?.SetChartParameters(this.StartTime, this.EndTime, yMin, yMax);
        }
        else
        {
            // Use Average ± 50% as zoom range
            decimal delta = Math.Abs((Average.FundingRate ?? 0m) * 0.5m);

            // A zero or missing average falls back to a half-height of 0.0001. With no average,
            // both limits still end up null, because adding to a null decimal? gives null.
            if (delta == 0m)
                delta = 0.0001m; // prevent zero-height chart

            // An average of 0.0002 gives a delta of 0.0001 and a range of 0.0001 to 0.0003.
            yMax = Average.FundingRate + delta;
            yMin = Average.FundingRate - delta;

            this.FundingRateChart?.SetChartParameters(this.StartTime, this.EndTime, yMin, yMax);
        }
    }

    /// <summary>
    /// Generated as a command that receives the picked dates.
    /// </summary>
    [RelayCommand]
    async Task SetDateRangeAsCustom(IEnumerable<DateTime> dates)
    {
        try
        {
            // Must come first: setting Custom triggers the EndTime subscription, and the explicit
            // dates below must overwrite its value. An empty dates sequence makes Min throw, which
            // is logged after Custom has already been selected.
            this.SelectedTimeSpan = FundingTimeSpans.Custom;
            this.StartTime = dates.Min();
            // Adding one day makes the last picked day inclusive through its end, which matches
            // the inclusive filters.
            this.EndTime = dates.Max().AddDays(1);
            // The label uses day, short month and two-digit year. Its right-hand date is EndTime,
            // the day after the last picked day.
            this.CustomButtonText = $"{StartTime.ToString("d MMM yy", CultureInfo.InvariantCulture)} - {EndTime.ToString("d MMM yy", CultureInfo.InvariantCulture)}";
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, "SetDateRangeAsCustom");
        }
    }

    /// <summary>
    /// Disposes the legend, chart, legend subscription and grid, then every pipeline collected in
    /// _disposables, which stops any load still running.
    /// </summary>
    public void Dispose()
    {
        this.FundingRateChartLegend?.Dispose();
        this.FundingRateChart?.Dispose();
        _legendItemVisibilitySubscription?.Dispose();
        this.DataGrid?.Dispose();
        _disposables.Dispose();
    }
}
