/*
 * Tests the memory guard on its own and through a chart. Direct Observe calls show when the guard
 * reports an overrun: after enough budget overruns in a row, or at once at the critical level, and
 * never while it is disabled. A chart is expected to turn a simulated overrun into a Faulted state
 * with the budget exception and a terminal diagnostic, and to refuse to initialize with a budget
 * above its critical level.
 */
using Avalonia.Headless.XUnit;
using MITEVEX.TradingView.Native;

namespace MITEVEX.TradingView.Tests;

public class MemoryGuardTests
{
    [Fact]
    public void Budget_overruns_count_only_in_a_row_and_the_critical_level_trips_at_once()
    {
        // These results hold only if a sample exactly at the budget counts as an overrun and the
        // 99 sample resets the run. Then 100, 150 and 199 make three overruns in a row on the last
        // call, while each stays below the critical 200.
        var guard = new TradingViewMemoryGuard(new TradingViewMemoryGuardOptions { BudgetBytes = 100, CriticalBytes = 200, ConsecutiveSamples = 3 });
        Assert.False(guard.Observe(60, 40));
        Assert.False(guard.Observe(100, 0));
        Assert.False(guard.Observe(99, 0));
        Assert.False(guard.Observe(100, 0));
        Assert.False(guard.Observe(150, 0));
        Assert.True(guard.Observe(199, 0));

        var critical = new TradingViewMemoryGuard(new TradingViewMemoryGuardOptions { BudgetBytes = 100, CriticalBytes = 200, ConsecutiveSamples = 3 });
        // The two values together pass ulong.MaxValue, and a wrapping sum would come to 9 and miss
        // the critical level. The assertion therefore expects the guard to trip on this very first
        // sample.
        Assert.True(critical.Observe(ulong.MaxValue - 10, 20));
        // A disabled guard reports nothing, even at the largest possible value.
        Assert.False(new TradingViewMemoryGuard(new TradingViewMemoryGuardOptions { Enabled = false }).Observe(ulong.MaxValue, 0));
    }

    [AvaloniaFact]
    public async Task A_memory_overrun_faults_the_chart_with_the_budget_error()
    {
        var sink = new RecordingSink();
        var chart = new TradingViewChart(new NativeTradingViewChartSessionFactory(ownsRuntime: true, sink));
        await chart.InitializeAsync(new TradingViewChartOptions { DocumentUrl = "https://127.0.0.1/tp-v3/index.html" }, new InMemoryDatafeed());
        var faulted = new TaskCompletionSource<TradingViewChartStateChangedEventArgs>();
        // Subscribed after initialization but before the simulation, so the Faulted transition is
        // caught. TrySetResult keeps any repeated Faulted change from throwing.
        chart.StateChanged += (_, change) => { if (change.Current == TradingViewChartState.Faulted) faulted.TrySetResult(change); };

        chart.SimulateMemoryLimitForDiagnostics();

        var fault = await faulted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.IsType<TradingViewMemoryBudgetExceededException>(fault.Error);
        // The sink must hold a terminal record of kind "memory-budget-exceeded", not only the
        // state change.
        Assert.Contains(sink.Records, record => record.Kind == "memory-budget-exceeded" && record.IsTerminal);
        await chart.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task A_chart_with_an_inverted_budget_does_not_open()
    {
        var chart = new TradingViewChart(new NativeTradingViewChartSessionFactory(ownsRuntime: true, new RecordingSink()));
        var options = new TradingViewChartOptions
        {
            DocumentUrl = "https://127.0.0.1/tp-v3/index.html",
            MemoryGuard = new TradingViewMemoryGuardOptions { BudgetBytes = 10, CriticalBytes = 9 },
        };

        // BudgetBytes 10 is above CriticalBytes 9. Initialization must throw
        // ArgumentOutOfRangeException and leave the chart in the Faulted state.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => chart.InitializeAsync(options, new InMemoryDatafeed()));
        Assert.Equal(TradingViewChartState.Faulted, chart.State);
    }
}
