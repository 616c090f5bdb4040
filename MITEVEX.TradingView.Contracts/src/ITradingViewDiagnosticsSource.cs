namespace MITEVEX.TradingView;

/// <summary>
/// Read-only access to diagnostics emitted by one TradingView session.
/// </summary>
public interface ITradingViewDiagnosticsSource
{
    /// <summary>
    /// Raised after a diagnostic record is accepted by the session.
    /// </summary>
    event EventHandler<TradingViewDiagnosticEventArgs>? Diagnostic;
}
