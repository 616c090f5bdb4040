namespace MITEVEX.TradingView;

/// <summary>
/// Selects the package's runtime strategy. Native is intentionally the only mode.
/// </summary>
public enum TradingViewEngineMode
{
    /// <summary>
    /// Dedicated thread-affine quickjs-ng runtime with Intl, bounded memory,
    /// fail-closed host imports, and in-memory Compartment module confinement.
    /// </summary>
    Native = 0,
}
