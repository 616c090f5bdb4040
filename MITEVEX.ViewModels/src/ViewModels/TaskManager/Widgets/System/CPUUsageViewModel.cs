/*
 * Drives a CPU and thread-pool dashboard widget from a source of performance snapshots. Snapshots
 * pushed by the source enter through OnDataChanged into a subject. The subject is sampled every
 * 100 ms, and each sample is unpacked into named metric values, moved to the UI thread and written
 * to the observable properties. When a CPU value is present, it is also passed to a chart helper
 * with a 90-minute window. InitializeAsync first backfills the chart from the source's history and
 * then subscribes, and StopAsync tears the pipelines, subscription and chart down.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData.Binding;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.ViewModels.Services.Charts;
using MITEVEX.ViewModels.ViewModels.Charts;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;

public partial class CPUUsageViewModel : ViewModelBase, IDockableContent
{
   public CartesianChartViewModel Chart { get; }
   
   private readonly INanny<SystemPerformanceSnapshot, NannyStatus> _systemNanny;
   
   private readonly CompositeDisposable _disposable = new();
   
   /// <summary>
   /// Bridges OnDataChanged callbacks into the sampled pipeline built in the constructor, so the
   /// source never touches view-model state directly.
   /// </summary>
   private readonly Subject<SystemPerformanceSnapshot> _perfMetricPOCOSubject = new();
   private readonly ObservableCollectionExtended<ChartSeries<DateTimePoint>> _series = new();
   /// <summary>
   /// Only series in _series; written both by the live pipeline and by the history backfill in
   /// InitializeAsync.
   /// </summary>
   private readonly SwChartSeries<DateTimePoint> _cpuSeries;

   [ObservableProperty]
   public partial decimal? Utilisation { get; private set; }

   [ObservableProperty]
   public partial decimal? ThreadCount { get; private set; }
   
   [ObservableProperty]
   public partial decimal? Latency { get; private set; }
    
   [ObservableProperty]
   public partial TimeSpan UpTime { get; private set; }

   [ObservableProperty]
   public partial decimal? IOThreadCount { get; private set; }

   [ObservableProperty]
   public partial decimal? WorkerThreadCount { get; private set; }

   [ObservableProperty]
   public partial decimal? PendingWorkItemCount { get; private set; }

   [ObservableProperty]
   public partial decimal? CompletedWorkItemCount { get; private set; }

   public CPUUsageViewModel(INanny<SystemPerformanceSnapshot, NannyStatus> systemNanny)
   {
      int MaxDataPoints = 100;
      // Converted to UTC so subtracting it from DateTime.UtcNow gives elapsed time; a start of
      // 10:00:00 UTC and a tick at 10:05:30 UTC yields an UpTime of 00:05:30.
      DateTime appStartTime = global::System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime();

      _cpuSeries = new SwChartSeries<DateTimePoint>
      {
         Name = "CPU % Used",
         Type = SwChartSeriesType.CPU
      };
      _series.Add(_cpuSeries);

      Func<double, string> labeller = value => $"{value} %";

      Chart = new CartesianChartViewModel(
          _series.ToObservableChangeSet(),
          LiveChartsSwCartesianChartService.CreateSeries, null, null, null, labeller, null);

      Chart.SetChartParameters(null, null, 0, MaxDataPoints);

      _systemNanny = systemNanny;

      Observable
        .Interval(TimeSpan.FromMilliseconds(250))
        .Select(_ => DateTime.UtcNow - appStartTime)
        .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
        .BindTo(this, x => x.UpTime)
        .DisposeWith(_disposable);

      TimeSpan window = TimeSpan.FromMinutes(90);

      // Sample emits only the newest snapshot of each 100 ms period, so faster bursts drop
      // intermediate snapshots, and a quiet period emits nothing.
      _perfMetricPOCOSubject
        .Sample(TimeSpan.FromMilliseconds(100))
        .Select(x =>
        {
           // A missing key leaves the out value null, so the matching property is reset to null
           // rather than keeping its previous reading.
           x.Metrics.TryGetValue("CPU (c) Ixnoren % CPU Utilisation", out var cpu);
           x.Metrics.TryGetValue("ThreadPool (a): ThreadCount (created)", out var threadCount);
           x.Metrics.TryGetValue("ThreadPool (f): Latency (ms)", out var latency);
           x.Metrics.TryGetValue("ThreadPool (b): Active Worker Threads (in use)", out var workerThreads);
           x.Metrics.TryGetValue("ThreadPool (c): Active IO Threads (in use)", out var ioThreads);
           x.Metrics.TryGetValue("ThreadPool (d): Pending Work Item Count (queued)", out var pendingItems);
           x.Metrics.TryGetValue("ThreadPool (e): Completed Work Item Count (in interval)", out var completedItems);

           // Keeping SnapshotTime places chart points at the source's capture time, not arrival
           // time; the later Where skips only the chart update when CPU is null, after all
           // properties are already assigned.
           return (cpu, latency, threadCount, workerThreads, ioThreads, pendingItems, completedItems, x.SnapshotTime);
        })
        .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler) // Switch back to UI Thread at the END, just before hitting the VM
        .Do(x => Utilisation = x.cpu)
        .Do(x => Latency = x.latency)
        .Do(x => ThreadCount = x.threadCount)
        .Do(x => IOThreadCount = x.ioThreads)
        .Do(x => WorkerThreadCount = x.workerThreads)
        .Do(x => PendingWorkItemCount = x.pendingItems)
        .Do(x => CompletedWorkItemCount = x.completedItems)
        .Where(x => x.cpu.HasValue)
        .Do(x => RollingPeriodChartHelpers.UpdateSeries(_cpuSeries, x.cpu, x.SnapshotTime, window))
        .Subscribe()
        .DisposeWith(_disposable);
   }
   
    /// <summary>
    /// Must run before live data is expected, because the subscription to the source is only made
    /// here.
    /// </summary>
    public Task InitializeAsync()
   {
      DateTime cutoff = DateTime.UtcNow.AddMinutes(-90);

      foreach (var point in _systemNanny.History)
      {
         // A snapshot exactly at the cutoff is excluded; only strictly newer points are
         // backfilled.
         if (point.SnapshotTime <= cutoff)
         {
            continue;
         }

         // Requires both the key and a non-null value, matching the live pipeline's HasValue
         // filter.
         if (point.Metrics.TryGetValue("CPU (c) Ixnoren % CPU Utilisation", out var cpuUtil) && cpuUtil != null)
            _cpuSeries.Add(new DateTimePoint()
            {
                  Value = (double?)cpuUtil, DateTime = point.SnapshotTime
            });
      }

      // Subscribing after the backfill loop means live points are appended after the historical
      // ones.
      _systemNanny.SubscribeToDataUpdated(SWSubscribeType.OnData, OnDataChanged);
      return Task.CompletedTask;
   }

   /// <summary>
   /// Returns at once; all parsing and UI work happens downstream of the subject.
   /// </summary>
   private Task OnDataChanged(SystemPerformanceSnapshot poco)
   {
      _perfMetricPOCOSubject.OnNext(poco);

      return Task.CompletedTask;
   }

    public Task StartAsync()
    {
      return Task.CompletedTask;
    }

    /// <summary>
    /// Disposing the pipelines first stops further property and chart writes before the source is
    /// told to stop calling OnDataChanged.
    /// </summary>
    public Task StopAsync()
   {
      _disposable?.Dispose();
      _systemNanny.SubscribeToDataUpdated(SWSubscribeType.UnSubscribe, OnDataChanged);
      Chart?.Dispose();
      return Task.CompletedTask;
   }

    /// <summary>
    /// The binding helper writes UpTime through this method because its setter is private.
    /// </summary>
    internal static void __SWBindingSet_UpTime(CPUUsageViewModel host, TimeSpan value)
    {
        host.UpTime = value;
    }
}
