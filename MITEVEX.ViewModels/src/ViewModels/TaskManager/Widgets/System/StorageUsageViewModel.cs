/*
 * Shows disk capacity from a shared system monitor as a two-slice pie chart, used versus
 * available, in gigabytes. Each of two ObservableValue instances sits alone in its own series.
 * UpdateValues recomputes both from a snapshot and writes them on the UI thread. InitializeAsync
 * seeds the slices from the current snapshot and then registers for updates, while StopAsync
 * removes that registration and disposes the chart.
 */
using System.Reactive.Concurrency;
using DynamicData.Binding;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.Charts;


namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;

public sealed class StorageUsageViewModel : ViewModelBase, IDockableContent
{
    private readonly INanny<SystemPerformanceSnapshot, NannyStatus> _systemNanny;

    public PieChartViewModel Chart { get; }

    /// <summary>
    /// Both start at 0, so the pie shows empty slices until a snapshot carrying both storage
    /// metrics arrives.
    /// </summary>
    private readonly ObservableValue _usedValue = new(0);
    private readonly ObservableValue _availableValue = new(0);

    private readonly ObservableCollectionExtended<ChartSeries<ObservableValue>> _series = new();

    public StorageUsageViewModel(INanny<SystemPerformanceSnapshot, NannyStatus> systemNanny)
    {
        _systemNanny = systemNanny;

        var usedSeries = new SwChartSeries<ObservableValue>() {
            Name = "Used",
            Type = SwChartSeriesType.StorageUsed};
        // The series holds this instance itself, so later writes to _usedValue.Value change the
        // slice without replacing the series.
        usedSeries.Add(_usedValue);
        _series.Add(usedSeries);

        var availableSeries = new SwChartSeries<ObservableValue>() {
            Name = "Available", 
            Type = SwChartSeriesType.StorageAvailable};
        availableSeries.Add(_availableValue);
        _series.Add(availableSeries);

        Chart = new PieChartViewModel(_series.ToObservableChangeSet(), Services.Charts.LiveChartsSwPieChartService.CreateSeries);
    }

    public Task InitializeAsync()
    {
        // Seeding before subscribing gives the pie values without waiting for the monitor's next
        // update.
        UpdateValues(_systemNanny.Snapshot);

        _systemNanny.SubscribeToDataUpdated(
            SWSubscribeType.ConstantlyFromAnotherThread,
            OnDataChanged);

        return Task.CompletedTask;
    }

    public Task StartAsync() => Task.CompletedTask;

    public Task StopAsync()
    {
        _systemNanny.SubscribeToDataUpdated(
            SWSubscribeType.Remove,
            OnDataChanged);

        Chart.Dispose();
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called from the monitor's thread, as registered in InitializeAsync.
    /// </summary>
    private Task OnDataChanged(SystemPerformanceSnapshot snapshot)
    {
        UpdateValues(snapshot);
        return Task.CompletedTask;
    }

    private void UpdateValues(SystemPerformanceSnapshot snapshot)
    {
        snapshot.Metrics.TryGetValue("Storage (a): Available capacity in Gb on disk running Ixnoren", out var availableGb);
        snapshot.Metrics.TryGetValue("Storage (b): Total capacity in Gb on disk running Ixnoren", out var totalGb);

        // If either metric is missing, both slices keep their previous values.
        if (availableGb is null || totalGb is null)
            return;

        var available = Math.Max(0, (double)availableGb.Value);
        // Example: a total of 500 and 120 available give 380 used; if available reads above total,
        // used clamps to 0 instead of going negative.
        var used      = Math.Max(0, (double)(totalGb.Value - availableGb.Value));

        // Marshal to UI thread
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            // Only these assignments are scheduled on the UI thread; the numbers were computed on
            // the calling thread and captured by the closure.
            _usedValue.Value      = used;
            _availableValue.Value = available;
        });
    }
}
