namespace MITEVEX.TradingView;

/// <summary>
/// NotInitialized has ordinal zero, so an unset field or default(TradingViewChartState) reads as
/// NotInitialized.
/// </summary>
public enum TradingViewChartState
{
    /// <summary>No native runtime has been created.</summary>
    NotInitialized,

    /// <summary>The isolated runtime and chart bundle are being initialized.</summary>
    Initializing,

    /// <summary>The chart was opened; symbol/theme/wrapper APIs are available.</summary>
    Ready,

    /// <summary>Initialization or a JavaScript call failed; recreate the instance.</summary>
    Faulted,

    /// <summary>Native close/destruction is in progress.</summary>
    Disposing,

    /// <summary>Native resources and confinement have been released.</summary>
    Disposed,
}
