/*
 * Hosts a TradingViewChart as the view of a ChartPresentationHost and forwards every chart
 * operation, the state and its change event to that chart. The presentation owns the chart: it
 * creates the chart in the constructor and disposes it in DisposeAsync before detaching the view.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.TradingView;

public sealed class TradingViewChartPresentation : ChartPresentationHost, ITradingViewChart, System.IAsyncDisposable
{
    private readonly TradingViewChart _chart;
    /// <summary>
    /// The chart is built from the factory and installed as the view at once, so the host shows it
    /// from construction on.
    /// </summary>
    public TradingViewChartPresentation(ITradingViewChartSessionFactory factory) { _chart = new TradingViewChart(factory); SetView(_chart); }
    public TradingViewChartState State => _chart.State;
    /// <summary>
    /// Handlers are attached to and removed from the inner chart directly, so they receive the
    /// events the chart raises.
    /// </summary>
    public event System.EventHandler<TradingViewChartStateChangedEventArgs>? StateChanged { add => _chart.StateChanged += value; remove => _chart.StateChanged -= value; }
    public Task InitializeAsync(TradingViewChartOptions options, ITradingViewDatafeed datafeed, CancellationToken cancellationToken = default) => _chart.InitializeAsync(options, datafeed, cancellationToken);
    public Task SetSymbolAsync(TradingViewSymbol symbol, string resolution, CancellationToken cancellationToken = default) => _chart.SetSymbolAsync(symbol, resolution, cancellationToken);
    public Task ClearSymbolAsync(CancellationToken cancellationToken = default) => _chart.ClearSymbolAsync(cancellationToken);
    public Task ChangeThemeAsync(TradingViewTheme theme, CancellationToken cancellationToken = default) => _chart.ChangeThemeAsync(theme, cancellationToken);
    public Task InvalidateBackendSubscriptionsAsync(CancellationToken cancellationToken = default) => _chart.InvalidateBackendSubscriptionsAsync(cancellationToken);
    public Task PublishTradingStateAsync(CancellationToken cancellationToken = default) => _chart.PublishTradingStateAsync(cancellationToken);
    public Task PublishTradingExecutionsAsync(CancellationToken cancellationToken = default) => _chart.PublishTradingExecutionsAsync(cancellationToken);
    public Task PublishTradingExecutionDeltaAsync(TradingViewBrokerExecutionDelta delta, CancellationToken cancellationToken = default) => _chart.PublishTradingExecutionDeltaAsync(delta, cancellationToken);
    public Task PublishTicketPreviewAsync(CancellationToken cancellationToken = default) => _chart.PublishTicketPreviewAsync(cancellationToken);
    public async ValueTask DisposeAsync()
    {
        // ConfigureAwait(false) can resume off the UI thread, so the view is detached afterwards
        // through the Avalonia UI dispatcher, because Avalonia objects must be changed on that
        // thread.
        await _chart.DisposeAsync().ConfigureAwait(false);
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => SetView(null));
    }
}
