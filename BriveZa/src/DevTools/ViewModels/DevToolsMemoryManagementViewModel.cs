/*
 * Lists the TradingView charts open in the desktop windows, lets a developer pick one, and
 * triggers diagnostic failures on it: a simulated memory limit or a JavaScript exception. It also
 * records the chart's state changes in a short recent-events log and offers manual garbage
 * collection and a one-time large-object-heap compaction. Each target holds its chart weakly, so a
 * chart whose window has closed can be collected and then reads as unavailable. Changing the
 * selection moves the StateChanged subscription to the new chart. UpdateChartStatus runs after
 * every action to refresh the status text and the enabled state of both failure commands.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.TradingView;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.DevTools;
using MITEVEX.ViewModels.ViewModels.DMA;

namespace BriveZa.DevTools.ViewModels;

[DevToolName("Memory Management")]
public partial class DevToolsMemoryManagementViewModel : DevToolViewModelBase, IDisposable
{
    public ObservableCollection<DevToolsChartTarget> Charts { get; } = [];
    public ObservableCollection<string> ChartRecoveryEvents { get; } = [];

    /// <summary>
    /// Assigning this re-evaluates whether both failure commands can run, and the generated change
    /// hook moves the StateChanged subscription from the old chart to the new one.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SimulateChartMemoryLimitCommand))]
    [NotifyCanExecuteChangedFor(nameof(TriggerChartJavaScriptExceptionCommand))]
    private DevToolsChartTarget? _selectedChart;

    [ObservableProperty]
    private string _selectedChartStatus = "Open a chart, then refresh the list.";

    public DevToolsMemoryManagementViewModel()
        : base(null)
    {
        // Fills the list at construction, so a chart that is already open is preselected.
        RefreshCharts();
    }

    public override bool ShowAsDialog => false;

    [RelayCommand]
    private void RefreshCharts()
    {
        // The old selection is remembered and then cleared before the rebuild, which detaches the
        // handler from its chart. It is matched again by chart instance, because every rebuilt
        // target is a new object.
        var previousTarget = SelectedChart;
        SelectedChart = null;
        Charts.Clear();
        // Only a classic desktop lifetime exposes a window list; under any other lifetime the list
        // stays empty.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            foreach (var window in lifetime.Windows)
            {
                foreach (var chart in window.GetVisualDescendants().OfType<TradingViewChart>())
                {
                    // The nearest ancestor whose DataContext is a DMAViewModel supplies the
                    // exchange and symbol for the label; without one the label just says "Chart".
                    var viewModel = chart.GetVisualAncestors().OfType<Control>()
                        .Select(control => control.DataContext)
                        .OfType<DMAViewModel>()
                        .FirstOrDefault();
                    var exchange = viewModel == null ? "Chart" : $"{viewModel.ExchangeName} {viewModel.SymbolSW}";
                    // The number is taken from the count before adding and runs across all
                    // windows, so the third chart found anywhere is labelled "chart 3".
                    var target = new DevToolsChartTarget($"{window.Title} · {exchange} · chart {Charts.Count + 1}", chart);
                    Charts.Add(target);
                    // The previous selection is restored only if its chart is still alive and is
                    // this same instance.
                    if (previousTarget?.Chart.TryGetTarget(out var previous) == true && ReferenceEquals(previous, chart))
                    {
                        SelectedChart = target;
                    }
                }
            }
        }
        // Falls back to the first chart when the old one was not found, or stays null when no
        // charts exist.
        SelectedChart ??= Charts.FirstOrDefault();
        UpdateChartStatus();
    }

    /// <summary>
    /// A failure can be triggered only while the chart is still alive, in the Ready state and
    /// attached to a top-level.
    /// </summary>
    private bool CanTriggerChartFailure()
        => SelectedChart?.Chart.TryGetTarget(out var chart) == true
            && chart.State == TradingViewChartState.Ready
            && TopLevel.GetTopLevel(chart) != null;

    [RelayCommand(CanExecute = nameof(CanTriggerChartFailure))]
    private void SimulateChartMemoryLimit()
    {
        // Checked again because the chart may have changed state or been collected since
        // CanExecute was last evaluated.
        if (!CanTriggerChartFailure()
            || SelectedChart is not { } target
            || !target.Chart.TryGetTarget(out var chart))
        {
            UpdateChartStatus();
            return;
        }
        try
        {
            // The event is recorded before the call, so the attempt is logged even when the call
            // throws.
            RecordChartEvent($"Simulating memory limit for {target.Label}");
            chart.SimulateMemoryLimitForDiagnostics();
        }
        catch (Exception exception)
        {
            RecordChartEvent($"Simulation failed: {exception.Message}");
        }
        UpdateChartStatus();
    }

    [RelayCommand(CanExecute = nameof(CanTriggerChartFailure))]
    private async Task TriggerChartJavaScriptExceptionAsync()
    {
        if (!CanTriggerChartFailure()
            || SelectedChart is not { } target
            || !target.Chart.TryGetTarget(out var chart))
        {
            UpdateChartStatus();
            return;
        }
        try
        {
            RecordChartEvent($"Triggering JavaScript exception for {target.Label}");
            await chart.TriggerJavaScriptExceptionForDiagnosticsAsync();
        }
        catch (Exception exception)
        {
            RecordChartEvent($"Could not trigger JavaScript exception: {exception.Message}");
        }
        UpdateChartStatus();
    }

    /// <summary>
    /// This keeps a single subscription: the handler is detached from the old chart and attached to
    /// the new one. A chart that was already collected cannot be detached and needs no detaching.
    /// </summary>
    partial void OnSelectedChartChanged(DevToolsChartTarget? oldValue, DevToolsChartTarget? newValue)
    {
        if (oldValue?.Chart.TryGetTarget(out var oldChart) == true)
        {
            oldChart.StateChanged -= OnChartStateChanged;
        }
        if (newValue?.Chart.TryGetTarget(out var newChart) == true)
        {
            newChart.StateChanged += OnChartStateChanged;
        }
        UpdateChartStatus();
    }

    private void OnChartStateChanged(object? sender, TradingViewChartStateChangedEventArgs args)
    {
        // Ignores events from any chart that is no longer the selected one.
        var target = SelectedChart;
        if (target == null || !target.Chart.TryGetTarget(out var chart) || !ReferenceEquals(sender, chart))
        {
            return;
        }
        RecordChartEvent($"Generation {chart.Generation}: {args.Previous} → {args.Current}");
        UpdateChartStatus();
    }

    /// <summary>
    /// Commands are notified here as well, because changes in a chart's state do not pass through
    /// SelectedChart.
    /// </summary>
    private void UpdateChartStatus()
    {
        SelectedChartStatus = SelectedChart?.Chart.TryGetTarget(out var chart) == true
            ? $"{chart.State} · generation {chart.Generation}"
            : "Open a chart, then refresh the list.";
        SimulateChartMemoryLimitCommand.NotifyCanExecuteChanged();
        TriggerChartJavaScriptExceptionCommand.NotifyCanExecuteChanged();
    }

    private void RecordChartEvent(string message)
    {
        // The newest event goes first. When an eleventh entry is inserted, the oldest entry at the
        // end is removed, so the log never holds more than 10.
        ChartRecoveryEvents.Insert(0, $"{DateTime.Now:HH:mm:ss} {message}");
        while (ChartRecoveryEvents.Count > 10)
        {
            ChartRecoveryEvents.RemoveAt(ChartRecoveryEvents.Count - 1);
        }
    }

    public void Dispose()
    {
        // Clearing the selection through the property runs the change hook, which detaches the
        // StateChanged handler.
        SelectedChart = null;
        Charts.Clear();
        ChartRecoveryEvents.Clear();
    }


    [RelayCommand]
    public async Task RunGarbageCollection()
    {
        try
        {
            await GlobalServices.Logger.Info("Starting Manual Garbage Collection.");
            // Collect, wait for finalizers, then collect again, so objects released by finalizers
            // are reclaimed in the second pass.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            await GlobalServices.Logger.Info("Completed Manual Garbage Collection.");
        }
        catch (Exception ex)
        {
            // Logging failures are swallowed, so the command never throws.
            try
            {
                await GlobalServices.Logger.Error(ex, nameof(RunGarbageCollection));
            }
            catch
            {
            }
        }
    }


    [RelayCommand]
    public async Task SetLOHCompactOnce()
    {
        try
        {
            // CompactOnce takes effect on the next blocking full collection, after which the
            // runtime resets the mode to Default. The RunGarbageCollection command can trigger
            // that collection.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            await GlobalServices.Logger.Info("Succesfully set the Garbage Collection Mode to compact the Large Object Heap the next time GC runs. Run Garbage Collector manually now.");
        }
        catch (Exception ex)
        {
            try
            {
                await GlobalServices.Logger.Error(ex, nameof(SetLOHCompactOnce));
            }
            catch
            {
            }
        }
    }
}

/// <summary>
/// Pairs a display label with a weak reference to the chart.
/// </summary>
public sealed class DevToolsChartTarget(string label, TradingViewChart chart)
{
    public string Label { get; } = label;
    internal WeakReference<TradingViewChart> Chart { get; } = new(chart);
}
