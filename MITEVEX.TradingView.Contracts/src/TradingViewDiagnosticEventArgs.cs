namespace MITEVEX.TradingView;

/// <summary>
/// Represents a diagnostic log event emitted during a TradingView request.
/// </summary>
/// <param name="SessionId">The session identifier associated with the diagnostic event.</param>
/// <param name="Kind">The request kind being diagnosed.</param>
/// <param name="Stage">The processing stage reported by the runtime.</param>
/// <param name="Severity">The diagnostic severity.</param>
/// <param name="Details">The detailed message associated with the diagnostic event.</param>
/// <param name="Timestamp">The timestamp of the diagnostic event.</param>
/// <param name="ElapsedMilliseconds">The elapsed time associated with the diagnostic event.</param>
/// <param name="IsTerminal">
/// Indicates whether this is the final diagnostic event for the operation.
/// </param>
public sealed record TradingViewDiagnosticEventArgs(
    string SessionId,
    string Kind,
    string Stage,
    TradingViewDiagnosticSeverity Severity,
    string Details,
    DateTimeOffset Timestamp,
    double ElapsedMilliseconds,
    bool IsTerminal = false);
