namespace MITEVEX.TradingView;

/// <summary>
/// Info has ordinal zero and is the default for an unset severity.
/// </summary>
public enum TradingViewDiagnosticSeverity
{
    Info,

    Warning,

    Error,
}
