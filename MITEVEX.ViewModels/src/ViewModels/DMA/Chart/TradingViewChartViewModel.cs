/*
 * Exposes a chart content view model as dockable content. Start and pause do nothing. The first
 * resume initializes the chart, and stop shuts it down once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Docking;

namespace MITEVEX.ViewModels.ViewModels.DMA.Chart;

public class TradingViewChartViewModel : ViewModelBase, IDockableContent
{
    public TradingViewChartContentViewModel Chart { get; }

    public TradingViewChartViewModel(TradingViewChartContentViewModel chartContent)
    {
        Chart = chartContent;
    }

    public Task InitializeAsync() => Task.CompletedTask;
    public Task StartAsync() => Task.CompletedTask;
    public Task PauseAsync() => Task.CompletedTask;

    private int _initializationState;

    public async Task ResumeAsync()
    {
        // A stop blocks any later initialization. The compare-exchange lets only the first resume
        // reach Chart.InitializeAsync.
        if (Volatile.Read(ref _stopState) != 0 || Interlocked.CompareExchange(ref _initializationState, 1, 0) != 0)
            return;

        await Chart.InitializeAsync();
    }

    private int _stopState;

    public async Task StopAsync()
    {
        if (Interlocked.Exchange(ref _stopState, 1) != 0)
            return;

        await Chart.StopAsync();
    }
}
