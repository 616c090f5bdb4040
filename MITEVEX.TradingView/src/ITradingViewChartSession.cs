namespace MITEVEX.TradingView;

using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Represents an interactive Trading Vue.js chart session in an app-owned host.
/// </summary>
public interface ITradingViewChartSession : IAsyncDisposable
{
    /// <summary>
    /// Gets the Avalonia chart control.
    /// </summary>
    Avalonia.Controls.Control View { get; }

    /// <summary>
    /// Occurs after the browser chart has been constructed.
    /// </summary>
    event EventHandler ChartReady;

    /// <summary>
    /// Occurs when the hosted app emits browser diagnostics.
    /// </summary>
    event EventHandler<TradingViewConsoleMessageEventArgs> ConsoleMessage;

    /// <summary>
    /// Occurs when an unhandled browser JavaScript exception is reported.
    /// </summary>
    event EventHandler<TradingViewJavaScriptExceptionEventArgs> JavaScriptException;

    /// <summary>
    /// Initializes the chart with then-current options and an app-owned datafeed.
    /// </summary>
    /// <param name="options">The chart options to construct with.</param>
    /// <param name="datafeed">The optional app-owned datafeed.</param>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>A task that completes when initialization has been published.</returns>
    Task InitializeAsync(
        TradingViewChartOptions options,
        ITradingViewDatafeed? datafeed,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the current symbol and resolution.
    /// </summary>
    /// <param name="symbol">The chart symbol.</param>
    /// <param name="resolution">The chart resolution.</param>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>A task that completes when the command is applied.</returns>
    Task SetSymbolAsync(
        TradingViewSymbol symbol,
        string resolution,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears the current symbol.
    /// </summary>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>A task that completes when the command is applied.</returns>
    Task ClearSymbolAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the chart theme.
    /// </summary>
    /// <param name="theme">The chart theme.</param>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>A task that completes when the command is applied.</returns>
    Task ChangeThemeAsync(
        TradingViewTheme theme,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies Trading Vue chart overrides.
    /// </summary>
    /// <param name="values">The supported override values.</param>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>A task that completes when the command is applied.</returns>
    Task ApplyOverridesAsync(
        IReadOnlyDictionary<string, object?> values,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resets the chart datafeed request state.
    /// </summary>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>A task that completes when the command is applied.</returns>
    Task ResetDataAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Invalidates legacy and current transport-local backend subscription IDs.
    /// </summary>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>A task that completes when the command is applied.</returns>
    Task InvalidateBackendSubscriptionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes the current full app-owned snapshot through a state delta.
    /// </summary>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>A task that completes when the command has been acknowledged for delivery.</returns>
    Task PublishTradingStateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes the current app-owned execution snapshot to Trading Vue.
    /// </summary>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>A task that completes when the command is applied.</returns>
    Task PublishTradingExecutionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes an incremental app-owned execution change to Trading Vue.
    /// </summary>
    /// <param name="delta">The delta transaction to publish.</param>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>A task that completes when the command has been acknowledged for delivery.</returns>
    Task PublishTradingExecutionDeltaAsync(
        TradingViewBrokerExecutionDelta delta,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes preview state for the active full-ticket drag, if any.
    /// </summary>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>A task that completes when the command has been acknowledged for delivery.</returns>
    Task PublishTicketPreviewAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Evaluates a JavaScript expression and returns its clone-safe JSON value.
    /// </summary>
    /// <param name="expression">The JavaScript expression.</param>
    /// <param name="documentName">The diagnostic source name.</param>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>The completed JSON document.</returns>
    Task<JsonDocument> EvaluateJsonAsync(
        string expression,
        string documentName,
        CancellationToken cancellationToken = default);
}
