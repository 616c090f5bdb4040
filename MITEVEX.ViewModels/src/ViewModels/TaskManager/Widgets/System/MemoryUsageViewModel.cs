/*
 * Plots four memory metrics from a shared system monitor as separate rolling time charts, one
 * series per chart. The constructor builds the series and charts and wires a reactive pipeline,
 * but that pipeline gets no data until InitializeAsync backfills recent history and registers
 * OnDataChanged with the monitor. After that, each snapshot goes through _perfMetricPOCOSubject
 * and is thinned to at most one per 100 ms. It is then split into four values and applied to the
 * series on the UI thread. StopAsync tears this down in order: pipeline first, then the monitor
 * subscription, then the charts.
 */
using System.Reactive.Concurrency;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData.Binding;
using LiveChartsCore.Defaults;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.Charts;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;

public class MemoryUsageViewModel : ViewModelBase, IDockableContent
{
    /// <summary>
    /// Read for its History during InitializeAsync and used to add and later remove the
    /// OnDataChanged callback.
    /// </summary>
    private readonly INanny<SystemPerformanceSnapshot, NannyStatus> _systemNanny;

    public CartesianChartViewModel ChartA { get; }
    /// <summary>
    /// The single series behind ChartA; both the backfill loop and the live pipeline append points
    /// to it.
    /// </summary>
    private readonly ChartSeries<DateTimePoint> _dataA;

    public CartesianChartViewModel ChartB { get; }
    private readonly ChartSeries<DateTimePoint> _dataB;

    public CartesianChartViewModel ChartC { get; }
    private readonly ChartSeries<DateTimePoint> _dataC;

    public CartesianChartViewModel ChartD { get; }
    private readonly ChartSeries<DateTimePoint> _dataD;
    
    private readonly IDisposable _disposable;

    /// <summary>
    /// Bridges the monitor's callback thread and the Rx pipeline: OnDataChanged pushes snapshots
    /// in, and the subscription built in the constructor reads them out.
    /// </summary>
    private Subject<SystemPerformanceSnapshot> _perfMetricPOCOSubject = new();

    public MemoryUsageViewModel(INanny<SystemPerformanceSnapshot, NannyStatus> systemNanny)
    {
        _systemNanny = systemNanny;
        
        // memory - usage data and series
        _dataA = new SwChartSeries<DateTimePoint>
        {
            Name = "Memory (a): Total usage in Mb (from WorkingSet64)",
            Type = SwChartSeriesType.Memory
        };
        // As with _dataA, each Name is the same text as the metric key read for its series in the
        // pipeline and in the backfill, so these strings must be changed together to stay matched.
        _dataB = new SwChartSeries<DateTimePoint>
        {
            Name = "Memory (b): Physical usage in Mb (from PrivateMemorySize64)",
            Type = SwChartSeriesType.Memory
        };
        _dataC = new SwChartSeries<DateTimePoint>
        {
            Name = "Memory (c): Physical usage in Mb (from PagedMemorySize64)",
            Type = SwChartSeriesType.Memory
        };
        _dataD = new SwChartSeries<DateTimePoint>
        {
            Name = "Memory (d): Written to disk (WorkingSet64 - PrivateMemorySize64)",
            Type = SwChartSeriesType.Memory
        };
        
        // chart setups
        ChartA = new CartesianChartViewModel(
            new ObservableCollectionExtended<ChartSeries<DateTimePoint>> { _dataA }.ToObservableChangeSet(),
            Services.Charts.LiveChartsSwCartesianChartService.CreateSeries);

        // Charts B to D repeat the ChartA pattern: a one-item change set passed to the shared
        // series factory.
        ChartB = new CartesianChartViewModel(
            new ObservableCollectionExtended<ChartSeries<DateTimePoint>> { _dataB }.ToObservableChangeSet(),
            Services.Charts.LiveChartsSwCartesianChartService.CreateSeries);

        ChartC = new CartesianChartViewModel(
            new ObservableCollectionExtended<ChartSeries<DateTimePoint>> { _dataC }.ToObservableChangeSet(),
            Services.Charts.LiveChartsSwCartesianChartService.CreateSeries);
        
        ChartD = new CartesianChartViewModel(
            new ObservableCollectionExtended<ChartSeries<DateTimePoint>> { _dataD }.ToObservableChangeSet(),
            Services.Charts.LiveChartsSwCartesianChartService.CreateSeries);
        
        // 1.5 * 60 minutes is 90 minutes, the same span InitializeAsync uses for its backfill
        // cutoff, so history and live points cover one window.
        var window = TimeSpan.FromMinutes(1.5 * 60);

        // subscriptions
        _disposable = _perfMetricPOCOSubject
            .Sample(TimeSpan.FromMilliseconds(100)) // but render at 10Hz
            .Select(x =>
            {
                // TryGetValue leaves the out variable at its default when a key is missing; the
                // tuple is still emitted and UpdateSeries receives that default value.
                x.Metrics.TryGetValue("Memory (a): Total usage in Mb (from WorkingSet64)", out var ma);
                x.Metrics.TryGetValue("Memory (b): Physical usage in Mb (from PrivateMemorySize64)", out var mb);
                x.Metrics.TryGetValue("Memory (c): Physical usage in Mb (from PagedMemorySize64)", out var mc);
                x.Metrics.TryGetValue("Memory (d): Written to disk (WorkingSet64 - PrivateMemorySize64)", out var md);

                // SnapshotTime is carried along so each point keeps the time it was measured
                // rather than the time it is drawn, which can be up to one sample period later.
                return (ma, mb, mc, md, x.SnapshotTime);
            })
            .ObserveOn(RxApp.MainThreadScheduler) // data update to UI
            .Do(x => { RollingPeriodChartHelpers.UpdateSeries(_dataA, x.ma, x.SnapshotTime, window);  })
            .Do(x => { RollingPeriodChartHelpers.UpdateSeries(_dataB, x.mb, x.SnapshotTime, window); })
            .Do(x => { RollingPeriodChartHelpers.UpdateSeries(_dataC, x.mc, x.SnapshotTime, window); })
            .Do(x => { RollingPeriodChartHelpers.UpdateSeries(_dataD, x.md, x.SnapshotTime, window); })
            .Subscribe();
    }
    
    /// <summary>
    /// Must run before any data appears, because the constructor's pipeline only receives snapshots
    /// once OnDataChanged is registered here.
    /// </summary>
    public Task InitializeAsync()
    {
        var window = TimeSpan.FromMinutes(90); 
        // Example: if called at 12:00 UTC, the cutoff is 10:30, so a snapshot stamped 10:29 is
        // skipped and one stamped 10:31 is plotted.
        var cutoff = DateTime.UtcNow - window;

        // backfill
        foreach (var s in _systemNanny.History)
        {
            if (s.SnapshotTime < cutoff) continue;

            // Memory (a): Total usage in Mb (from WorkingSet64)
            // Memory (b): Physical usage in Mb (from PrivateMemorySize64)
            // Memory (c): Physical usage in Mb (from PagedMemorySize64)
            
            if (s.Metrics.TryGetValue("Memory (a): Total usage in Mb (from WorkingSet64)", out var ma) && ma is not null)
                _dataA.Add(new DateTimePoint { Value = (double)ma, DateTime = s.SnapshotTime });
            
            // Each metric is checked on its own, so a snapshot missing one key still adds points
            // to the other series.
            if (s.Metrics.TryGetValue("Memory (b): Physical usage in Mb (from PrivateMemorySize64)", out var mb) && mb is not null)
                _dataB.Add(new DateTimePoint { Value = (double)mb, DateTime = s.SnapshotTime });
            
            if (s.Metrics.TryGetValue("Memory (c): Physical usage in Mb (from PagedMemorySize64)", out var mc) && mc is not null)
                _dataC.Add(new DateTimePoint { Value = (double)mc, DateTime = s.SnapshotTime });
            
            if (s.Metrics.TryGetValue("Memory (d): Written to disk (WorkingSet64 - PrivateMemorySize64)", out var md) && md is not null)
                _dataD.Add(new DateTimePoint { Value = (double)md, DateTime = s.SnapshotTime });
        }

        // Registered only after the backfill loop, so live points are appended after the
        // historical ones in each series.
        _systemNanny.SubscribeToDataUpdated(
            SWSubscribeType.ConstantlyFromAnotherThread,
            OnDataChanged);

        return Task.CompletedTask;
    }

    /// <summary>
    /// No work here; updates begin with InitializeAsync and end with StopAsync.
    /// </summary>
    public Task StartAsync()
    {
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        // Disposing the pipeline first means a snapshot still arriving from the monitor reaches a
        // subject with no subscriber and is dropped, instead of touching charts that are about to
        // be disposed.
        _disposable?.Dispose();
        
        _systemNanny.SubscribeToDataUpdated(
            SWSubscribeType.Remove,
            OnDataChanged);
        
        ChartA?.Dispose();
        ChartB?.Dispose();
        ChartC?.Dispose();
        ChartD?.Dispose();
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs on the monitor's thread and only forwards the snapshot, leaving throttling and the
    /// switch to the UI thread to the pipeline.
    /// </summary>
    private Task OnDataChanged(SystemPerformanceSnapshot poco)
    {
        _perfMetricPOCOSubject.OnNext(poco);
        
        return Task.CompletedTask;
    }
}
