/*
 * Shows .NET garbage-collector memory figures from system performance snapshots as two rolling
 * 90-minute charts and a set of bindable scalar values. The first chart holds committed memory and
 * heap size, and the second holds the generation 0, 1 and 2 sizes. InitializeAsync fills the chart
 * series from the supplier's history and then registers OnDataChanged for live snapshots.
 * OnDataChanged pushes each snapshot into a subject, and the pipeline built in the constructor
 * reads that subject, moves to the UI thread and updates the series and properties. StopAsync
 * tears down the pipeline, the live subscription and both chart view models.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData.Binding;
using LiveChartsCore.Defaults;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services.Charts;
using MITEVEX.ViewModels.ViewModels.Charts;
// ReSharper disable InconsistentNaming

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;

public partial class GarbageCollectionMonitorViewModel: ViewModelBase, IDockableContent
{
	/// <summary>
	/// Supplies both the history read in InitializeAsync and the live callbacks. The callback is
	/// registered there and removed in StopAsync.
	/// </summary>
	private readonly INanny<SystemPerformanceSnapshot, NannyStatus> _systemNanny;
	/// <summary>
	/// Holds the subscription to the sampling pipeline built in the constructor. StopAsync disposes
	/// it.
	/// </summary>
	private readonly IDisposable _disposable;
	/// <summary>
	/// Each series' Name is the same string as the metric key that feeds it, both here and in
	/// InitializeAsync.
	/// </summary>
	private readonly SwChartSeries<DateTimePoint> _dataCommittedMemorySeries;
	private readonly SwChartSeries<DateTimePoint> _dataHeapSizeSeries;
	private readonly SwChartSeries<DateTimePoint> _dataGen0SizeSeries;
	private readonly SwChartSeries<DateTimePoint> _dataGen1SizeSeries;
	private readonly SwChartSeries<DateTimePoint> _dataGen2SizeSeries;
	/// <summary>
	/// These scalar properties are set only by the pipeline on the main thread. A metric missing
	/// from a snapshot sets its property back to null.
	/// </summary>
	[ObservableProperty]
	public partial decimal? TotalAvailableMemory { get; private set; }
	[ObservableProperty]
	public partial decimal? MemoryLoad { get; private set; }
	[ObservableProperty]
	public partial decimal? HeapSize { get; private set; }
	[ObservableProperty]
	public partial decimal? HeapUsedPercentage { get; private set; }
	[ObservableProperty]
	public partial decimal? LastPause { get; private set; }
	[ObservableProperty]
	public partial decimal? FinalizationPending { get; private set; }
	[ObservableProperty]
	public partial decimal? Fragmentation { get; private set; }
	[ObservableProperty]
	public partial decimal? FragmentationPercentage { get; private set; }
	public CartesianChartViewModel OverallMemoryChart { get; }
	public CartesianChartViewModel GenerationChart { get; }
	/// <summary>
	/// Decouples the supplier's callback from the UI. OnDataChanged only pushes into this subject,
	/// and all processing happens downstream in the pipeline.
	/// </summary>
	private readonly Subject<SystemPerformanceSnapshot> _perfMetricPOCOSubject = new();
	public GarbageCollectionMonitorViewModel(INanny<SystemPerformanceSnapshot, NannyStatus> systemNanny)
	{
		_systemNanny = systemNanny;
		_dataCommittedMemorySeries = new SwChartSeries<DateTimePoint>
        {
	        Name = $"Memory (f): GC Total Committed Memory in Mb",
	        Type = SwChartSeriesType.GCCommittedMemory,
        };
		_dataHeapSizeSeries = new SwChartSeries<DateTimePoint>
        {
	        Name = $"Memory (e): GC Heap Size in Mb",
	        Type = SwChartSeriesType.GCHeapSize,
        };
		// The series sit in an observable collection so the chart view model receives them as a
		// change set.
		var overallMemoryAllCharts = new ObservableCollectionExtended<ChartSeries<DateTimePoint>>
		{
			_dataCommittedMemorySeries,
			_dataHeapSizeSeries
		};
		_dataGen0SizeSeries = new SwChartSeries<DateTimePoint>
        {
	        Name = $"Memory (k): GC Gen 0 Size in Mb",
	        Type = SwChartSeriesType.GCGen0,
        };
		_dataGen1SizeSeries = new SwChartSeries<DateTimePoint>
        {
	        Name = $"Memory (l): GC Gen 1 Size in Mb",
	        Type = SwChartSeriesType.GCGen1,
        };
		_dataGen2SizeSeries = new SwChartSeries<DateTimePoint>
        {
	        Name = $"Memory (m): GC Gen 2 Size in Mb",
	        Type = SwChartSeriesType.GCGen2,
        };
		var generationAllCharts = new ObservableCollectionExtended<ChartSeries<DateTimePoint>>
		{
			_dataGen0SizeSeries,
			_dataGen1SizeSeries,
			_dataGen2SizeSeries
		};
		// CreateSeries turns each of the view model's series into a drawable chart series.
		OverallMemoryChart = new CartesianChartViewModel(overallMemoryAllCharts.ToObservableChangeSet(), 
			LiveChartsSwCartesianChartService.CreateSeries);
		GenerationChart = new CartesianChartViewModel(generationAllCharts.ToObservableChangeSet(),
			LiveChartsSwCartesianChartService.CreateSeries);
		// If you want these charts to have rolling period functionality, you need to subscribe to data changed
		// and update the series accordingly... this is what the next lines are doing
		TimeSpan window = TimeSpan.FromMinutes(90);
		// Sample passes on only the latest snapshot in each 100 ms interval. For example, if three
		// snapshots arrive within 100 ms, only the last one is charted and shown.
		_disposable = _perfMetricPOCOSubject.Sample(TimeSpan.FromMilliseconds(100))
			.Select(x =>
			{
				// If a key is absent, TryGetValue leaves the default value, so the matching
				// property and chart value receive null.
				x.Metrics.TryGetValue("Memory (g): GC Total Available Memory in Mb", out var totalAvailableMemory);
				x.Metrics.TryGetValue("Memory (i): GC Memory Load in Mb", out var memoryLoad);
				x.Metrics.TryGetValue("Memory (p): GC Finalization Pending Count", out var finalizationPending);
				x.Metrics.TryGetValue("Memory (h): GC Fragmented Bytes in Mb", out var fragmentation);
				x.Metrics.TryGetValue("Memory (w): GC Last Pause Duration in Ms", out var lastPause);
				x.Metrics.TryGetValue($"Memory (f): GC Total Committed Memory in Mb", out var committedMemory);
				x.Metrics.TryGetValue($"Memory (e): GC Heap Size in Mb", out var heapSize);
				x.Metrics.TryGetValue($"Memory (k): GC Gen 0 Size in Mb", out var gen0Size);
				x.Metrics.TryGetValue($"Memory (l): GC Gen 1 Size in Mb", out var gen1Size);
				x.Metrics.TryGetValue($"Memory (m): GC Gen 2 Size in Mb", out var gen2Size);
				// The generation sizes and the timestamp travel as a nested tuple, which the steps
				// below read as Item8.
				return (totalAvailableMemory, memoryLoad, finalizationPending, fragmentation, lastPause,
					committedMemory, heapSize, (gen0Size, gen1Size, gen2Size, x.SnapshotTime));
			})
			.ObserveOn(RxApp.MainThreadScheduler)
			.Do(x => RollingPeriodChartHelpers.UpdateSeries(_dataCommittedMemorySeries, x.committedMemory, x.Item8.SnapshotTime, window))
			.Do(x => RollingPeriodChartHelpers.UpdateSeries(_dataHeapSizeSeries, x.heapSize, x.Item8.SnapshotTime, window))
			.Do(x => RollingPeriodChartHelpers.UpdateSeries(_dataGen0SizeSeries, x.Item8.gen0Size, x.Item8.SnapshotTime, window))
			.Do(x => RollingPeriodChartHelpers.UpdateSeries(_dataGen1SizeSeries, x.Item8.gen1Size, x.Item8.SnapshotTime, window))
			.Do(x => RollingPeriodChartHelpers.UpdateSeries(_dataGen2SizeSeries, x.Item8.gen2Size, x.Item8.SnapshotTime, window))
			.Do(x => TotalAvailableMemory = x.totalAvailableMemory)
			.Do(x => MemoryLoad = x.memoryLoad)
			.Do(x => FinalizationPending = x.finalizationPending)
			.Do(x => Fragmentation = x.fragmentation)
			.Do(x => LastPause = x.lastPause)
			.Do(x => HeapSize = x.heapSize)
			.Do(x =>
			{
				try
				{
					// Both ratios guard against a null or zero divisor and yield 0 in that case.
					// The ratios are not scaled by 100: fragmentation 50 over heap 200 gives 0.25,
					// and heap 200 over load 800 also gives 0.25. A null numerator gives null.
					FragmentationPercentage = x.heapSize != 0 && x.heapSize is not null ? x.fragmentation / x.heapSize : 0;
					HeapUsedPercentage = x.memoryLoad != 0  && x.memoryLoad is not null ? x.heapSize / x.memoryLoad : 0;
				}
				catch (Exception ex)
				{
					// Catching here keeps the subscription alive, because an exception thrown
					// inside Do would otherwise end the whole pipeline.
					GlobalServices.Logger.Error_UI(ex);
				}

			})
			.Subscribe();
	}
	/// <summary>
	/// Must run before live data can arrive, because it adds the OnDataChanged callback only after
	/// the history has been loaded.
	/// </summary>
	public Task InitializeAsync()
	{
		// Get history for initial population
		// Why get only 90 minutes of data?? Because this ensures that our charts have exactly enough data and no more
		var cutoff = DateTime.UtcNow.AddMinutes(-90);
		foreach (var snapshot in _systemNanny.History)
		{
			if (snapshot.SnapshotTime < cutoff)
				continue;
			// Null values are skipped rather than plotted. As a result, each series may have gaps
			// and a different number of points from the others.
			if (snapshot.Metrics.TryGetValue("Memory (f): GC Total Committed Memory in Mb", out var totalMemory)
			    && totalMemory is not null)
			{
				_dataCommittedMemorySeries.Add(new DateTimePoint()
				{
					Value = (double)totalMemory!.Value,
					DateTime = snapshot.SnapshotTime
				});
			}
			if (snapshot.Metrics.TryGetValue("Memory (e): GC Heap Size in Mb", out var memoryPhysical)
			    && memoryPhysical is not null)
			{
				_dataHeapSizeSeries.Add(new DateTimePoint()
				{
					Value = (double)memoryPhysical!.Value,
					DateTime = snapshot.SnapshotTime
				});
			}
			// The local variable names in these checks are unrelated to the metrics; the key
			// string decides which series receives the value.
			if (snapshot.Metrics.TryGetValue("Memory (k): GC Gen 0 Size in Mb", out var memoryVirtual)
			    && memoryVirtual is not null)
			{
				_dataGen0SizeSeries.Add(new DateTimePoint()
				{
					Value = (double)memoryVirtual!.Value,
					DateTime = snapshot.SnapshotTime
				});
			}
			if (snapshot.Metrics.TryGetValue("Memory (l): GC Gen 1 Size in Mb", out var memoryPaged)
			    && memoryPaged is not null)
			{
				_dataGen1SizeSeries.Add(new DateTimePoint()
				{
					Value = (double)memoryPaged!.Value,
					DateTime = snapshot.SnapshotTime
				});
			}
			if (snapshot.Metrics.TryGetValue("Memory (m): GC Gen 2 Size in Mb", out var memoryWrittenToDisk)
			    && memoryWrittenToDisk is not null)
			{
				_dataGen2SizeSeries.Add(new DateTimePoint()
				{
					Value = (double)memoryWrittenToDisk!.Value,
					DateTime = snapshot.SnapshotTime
				});
			}
			
		}
		// Subscribe to real-time updates from the nanny
		_systemNanny.SubscribeToDataUpdated(SWSubscribeType.Subscribe, OnDataChanged);
		// All of the work is synchronous, so a completed task is returned.
		return Task.CompletedTask;
	}
	/// <summary>
	/// Starting does nothing here, because data flows as soon as InitializeAsync has subscribed.
	/// </summary>
	public Task StartAsync() => Task.CompletedTask;
	/// <summary>
	/// Disposing the pipeline first stops sampled snapshots from reaching the series. Unsubscribing
	/// then stops the supplier from pushing new ones into the subject.
	/// </summary>
	public Task StopAsync()
	{
		// Unsubscribe from nanny updates
		_disposable?.Dispose();
		_systemNanny.SubscribeToDataUpdated(SWSubscribeType.Unsubscribe, OnDataChanged);
		OverallMemoryChart?.Dispose();
		GenerationChart?.Dispose();
		return Task.CompletedTask;
	}
	/// <summary>
	/// Returns at once. The snapshot is processed later, on the main thread, once sampling lets it
	/// through.
	/// </summary>
	private Task OnDataChanged(SystemPerformanceSnapshot poco)
	{
		// Push the snapshot into the sampled update pipeline
		_perfMetricPOCOSubject.OnNext(poco);
		return Task.CompletedTask;
	}
}
