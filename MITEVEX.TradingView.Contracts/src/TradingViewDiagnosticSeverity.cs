namespace MITEVEX.TradingView;

/// <summary>
/// Information has ordinal zero and is the default for an unset severity.
/// </summary>
public enum TradingViewDiagnosticSeverity
{
    Information,

    Warning,

    Error,

    Success,
}
