/*
 * Plots, for each exchange, the highest used-to-limit ratio among its rate limits as a rolling
 * one-minute line chart. Snapshots pushed by the nanny go through a subject into an Rx pipeline
 * that groups limits by exchange, moves to the UI thread, creates a series the first time an
 * exchange appears and then adds the point. StartAsync attaches the nanny callback. StopAsync
 * disposes the pipeline, detaches the callback and disposes the legend and chart. InitializeAsync
 * does nothing.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using DynamicData.Binding;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services.Charts;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits;

[DataContract]
public class RateLimitChartViewModel : ViewModelBase, IDockableContent
{
    readonly INanny<RateLimitSnapshot, RateLimitStatus> _rateLimitNanny;
    /// <summary>
    /// Bridges the nanny's callback into the Rx pipeline built in the constructor; OnDataUpdated
    /// pushes each snapshot here.
    /// </summary>
    readonly Subject<RateLimitSnapshot> _rateLimitSubject = new();

    readonly IDisposable _disposable;
    readonly ObservableCollectionExtended<ChartSeries<DateTimePoint>> _series = new();
    /// <summary>
    /// Lets each exchange get exactly one series; every entry is also added to _series, which the
    /// chart and legend are built on.
    /// </summary>
    private readonly Dictionary<ExchangeName, ChartSeries<DateTimePoint>> _seriesByExchange = [];
    private readonly ObservableCollection<ChartSection> _warningSection = new();

    public CartesianChartViewModel Chart { get; }

    public SwCartesianChartLegendViewModel Legend { get; }

    public RateLimitChartViewModel(INanny<RateLimitSnapshot, RateLimitStatus> rateLimitNanny)
    {
        _rateLimitNanny = rateLimitNanny;

        // Band marking ratios from 0.8 to 1, that is 80% to 100% of a limit.
        _warningSection.Add(new SwChartSection
        {
            YAxisStart = 0.8,
            YAxisEnd = 1,
            Type = SwChartSeriesType.OfflineBands
        });


        const decimal refreshRateSeconds = 1;


        // Y values are ratios shown as whole percentages, so 0.9 reads "90%"; X values are dates
        // shown as seconds before now, so a point 12.4 s old reads "12s ago".
        Chart = new CartesianChartViewModel(_series.ToObservableChangeSet(), LiveChartsSwCartesianChartService.CreateSeries,
            _warningSection.ToObservableChangeSet(), LiveChartsSwCartesianChartService.CreateRectangularSection,
            yVale => yVale.ToString("P0"), x => $"{Math.Round((DateTime.Now - LiveCharts.AsDate(x)).TotalSeconds)}s ago");

        // Fixes the y range to 0..1, which is 0% to 100% of a limit.
        Chart.SetChartParameters(yAxisMin: 0, yAxisMax: refreshRateSeconds);

        Legend = new SwCartesianChartLegendViewModel(Chart, _series);

        var window = TimeSpan.FromMinutes(1);



        _disposable = _rateLimitSubject
            .SelectMany(x =>
            {
                // Example: one snapshot holding limits 40/50 and 90/100 for the same exchange
                // gives ratios 0.8 and 0.9, so a single item with Max 0.9 is emitted; Date is
                // taken here, before the switch to the UI thread.
                return x.RateLimitDictionary.Values.GroupBy(v => v.ExchangeName).Select(g => new
                {
                    Exchange = g.Key,
                    Max = g.Max(v => (decimal)v.Used / v.Limit),
                    Date = DateTime.Now
                });
            })
            .ObserveOn(RxApp.MainThreadScheduler)
            .Do(x =>
            {
                try
                {
                    // This runs after ObserveOn, so the dictionary and _series are changed on the
                    // UI thread only.
                    if (!_seriesByExchange.TryGetValue(x.Exchange, out var series))
                    {
                        series = new SwChartSeries<DateTimePoint>
                        {
                            Name = x.Exchange.ToString(),
                            Type = SwChartSeriesType.ExchangeBalance,
                            SeriesId = (int)x.Exchange
                        };

                        _seriesByExchange[x.Exchange] = series;
                        _series.Add(series);

                        // Chart parameters are applied again after a new series joins the
                        // collection.
                        Chart.SetChartParameters();
                    }

                    // Passes the ratio, its timestamp and the one-minute window to the shared
                    // rolling-period helper.
                    RollingPeriodChartHelpers.UpdateSeries(series, x.Max, x.Date, window);
                }
                catch (Exception e)
                {
                    // Exceptions are caught inside Do, so one failing item is logged and the
                    // subscription keeps running.
                    GlobalServices.Logger.Error_UI(e);
                }
            })
            .Subscribe();
    }

    /// <inheritdoc />
    public Task InitializeAsync()
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync()
    {
        _rateLimitNanny.SubscribeToDataUpdated(SWSubscribeType.Subscribe, OnDataUpdated);

        return Task.CompletedTask;
    }

    private Task OnDataUpdated(RateLimitSnapshot limits)
    {
        _rateLimitSubject.OnNext(limits);

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync()
    {
        // Disposing the pipeline first means no more points reach the chart before the callback is
        // removed and the chart is disposed.
        _disposable?.Dispose();
        _rateLimitNanny.SubscribeToDataUpdated(SWSubscribeType.Unsubscribe, OnDataUpdated);

        Legend?.Dispose();
        Chart?.Dispose();

        return Task.CompletedTask;
    }
}
