namespace MITEVEX.TradingView;

/// <summary>
/// This is the backend the line session calls into. The request returns no points, so replies
/// travel back as session calls.
/// </summary>
public interface ISpreaderLineChartDataSource
{
    /// <summary>
    /// Nothing is returned here. Answer by calling the session's SetDataAsync with the snapshot,
    /// then AddPointAsync for later observations. The session's ResetAsync clears points before
    /// asking for this snapshot, so a reply that arrives late after a reset still replaces the
    /// retained dataset.
    /// </summary>
    ValueTask RequestDataAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Owns one isolated native YSpreaderLineChart runtime and its JavaScript execution.
/// </summary>
public interface ISpreaderLineChartSession : IAsyncDisposable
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
    Task InitializeAsync(
        string documentUrl,
        string nativeLibraryPath,
        string compilationCacheDirectory,
        ISpreaderLineChartDataSource dataSource,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears points and asks the backend for a fresh snapshot.
    /// </summary>
    ValueTask ResetAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Binds the session to a bot display name.
    /// </summary>
    ValueTask SetBotAsync(string displayName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the native chart theme.
    /// </summary>
    ValueTask SetThemeAsync(string theme, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the native retained-point cap.
    /// </summary>
    ValueTask SetMaxPointsAsync(int maxPoints, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the native retained dataset.
    /// </summary>
    ValueTask SetDataAsync(
        TradingViewSpreaderLinePoint[] points,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds one spread observation through the native ring buffer.
    /// </summary>
    ValueTask AddPointAsync(
        TradingViewSpreaderLinePoint point,
        CancellationToken cancellationToken = default);
}
