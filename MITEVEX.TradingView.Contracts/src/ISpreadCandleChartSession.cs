namespace MITEVEX.TradingView;

/// <summary>
/// This is the backend the candle session calls into. Every method returns only a ValueTask with no
/// data, so results go back through the session's Publish methods.
/// </summary>
public interface ISpreadCandleChartDataSource
{
    /// <summary>
    /// No bars are returned here. The session's PublishHistoryAsync takes the same requestId to
    /// deliver candles, and PublishHistoryErrorAsync takes it to fail the request, so keep
    /// requestId until one of them is sent.
    /// </summary>
    ValueTask GetBarsAsync(
        string requestId,
        string ticker,
        string resolution,
        double from,
        double to,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// subscriberUid is the only key that the session's PublishRealtimeAsync and
    /// UnsubscribeBarsAsync receive. Record ticker and resolution against it here, or later calls
    /// cannot tell which stream they mean.
    /// </summary>
    ValueTask SubscribeBarsAsync(
        string ticker,
        string resolution,
        string subscriberUid,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Only the uid arrives, so unsubscribe cannot be resolved without the mapping stored at
    /// subscribe time.
    /// </summary>
    ValueTask UnsubscribeBarsAsync(
        string subscriberUid,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Owns one isolated native YSpreadCandleChart runtime and its JavaScript execution.
/// </summary>
public interface ISpreadCandleChartSession : IAsyncDisposable
{
    /// <summary>
    /// Raised when JavaScript writes console output.
    /// </summary>
    event EventHandler<TradingViewConsoleMessageEventArgs>? ConsoleMessage;

    /// <summary>
    /// Raised when JavaScript throws an uncaught exception or rejection.
    /// </summary>
    event EventHandler<TradingViewJavaScriptExceptionEventArgs>? JavaScriptException;

    /// <summary>
    /// Creates the isolated QuickJS runtime, executes the embedded chart, and mounts it.
    /// </summary>
    /// <param name="documentUrl">Stable logical document URL.</param>
    /// <param name="nativeLibraryPath">QuickJS native library path.</param>
    /// <param name="compilationCacheDirectory">Native compiled-bundle cache directory.</param>
    /// <param name="dataSource">The consumer-owned candle backend/datafeed boundary.</param>
    /// <param name="cancellationToken">Cancellation for the initialization operation.</param>
    Task InitializeAsync(
        string documentUrl,
        string nativeLibraryPath,
        string compilationCacheDirectory,
        ISpreadCandleChartDataSource dataSource,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears cached candles and binds the session to a logical bot.
    /// </summary>
    /// <param name="botGuid">Bot identity/account scope.</param>
    /// <param name="displayName">User-facing bot display name.</param>
    /// <param name="priceScale">Native tick-size numerator used by MITEVEX.Spread.PriceScale.</param>
    /// <param name="supportedResolutions">Resolutions this bot can serve.</param>
    /// <param name="theme">Initial chart theme.</param>
    /// <param name="cancellationToken">Cancellation for the RPC operation.</param>
    ValueTask SetBotAsync(
        string botGuid,
        string displayName,
        double priceScale,
        string[] supportedResolutions,
        string theme,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the native chart theme.
    /// </summary>
    ValueTask SetThemeAsync(string theme, CancellationToken cancellationToken = default);

    /// <summary>
    /// Invalidates all active TradingView bar/quote subscriptions.
    /// </summary>
    ValueTask InvalidateSubscriptionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes a native server-time-aligned realtime candle.
    /// </summary>
    ValueTask PublishRealtimeAsync(
        string subscriberUid,
        TradingViewSpreadCandleBar bar,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes native server-time-aligned history candles.
    /// </summary>
    ValueTask PublishHistoryAsync(
        string requestId,
        TradingViewSpreadCandleBar[] bars,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Completes a native history request with an error.
    /// </summary>
    ValueTask PublishHistoryErrorAsync(
        string requestId,
        string message,
        CancellationToken cancellationToken = default);
}
