namespace MITEVEX.TradingView;

/// <summary>
/// Owns one isolated chart instance and its JavaScript execution confinement.
/// </summary>
public interface ITradingViewChart : IAsyncDisposable
{
    /// <summary>
    /// The current chart lifecycle state.
    /// </summary>
    TradingViewChartState State { get; }

    /// <summary>
    /// Raised when the session transitions between states.
    /// </summary>
    event EventHandler<TradingViewChartStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Creates runtime resources, executes the chart bundle once, and mounts the chart.
    /// </summary>
    /// <param name="options">The stable chart configuration.</param>
    /// <param name="datafeed">The consumer-supplied data adapter.</param>
    /// <param name="cancellationToken">Cancellation for the initialization operation.</param>
    Task InitializeAsync(
        TradingViewChartOptions options,
        ITradingViewDatafeed datafeed,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the chart symbol and resolution. The chart must already be initialized.
    /// </summary>
    Task SetSymbolAsync(
        TradingViewSymbol symbol,
        string resolution,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the current symbol while preserving the mounted chart instance.
    /// </summary>
    Task ClearSymbolAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies the selected chart theme while preserving the current instance.
    /// </summary>
    Task ChangeThemeAsync(
        TradingViewTheme theme,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Invalidates every native datafeed subscription (send before reconnect,
    /// rebind and replay).
    /// </summary>
    Task InvalidateBackendSubscriptionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes the full account-state snapshot (once per sync cycle).
    /// </summary>
    Task PublishTradingStateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes the cached execution snapshot.
    /// </summary>
    Task PublishTradingExecutionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies a narrow execution delta (ticket fill path).
    /// </summary>
    Task PublishTradingExecutionDeltaAsync(
        TradingViewBrokerExecutionDelta delta,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Recomputes the advisory preview against cached state (ticket edits only).
    /// </summary>
    Task PublishTicketPreviewAsync(CancellationToken cancellationToken = default);
}
