namespace MITEVEX.TradingView;

/// <summary>
/// Creates chart sessions bound to a selected Backend.Avalonia engine mode.
/// </summary>
public interface ITradingViewChartSessionFactory
{
    /// <summary>
    /// Creates a chart session.
    /// </summary>
    /// <param name="mode">The backing Backend.Avalonia engine mode.</param>
    /// <returns>The chart session.</returns>
    ITradingViewChartSession Create(TradingViewEngineMode mode);
}
