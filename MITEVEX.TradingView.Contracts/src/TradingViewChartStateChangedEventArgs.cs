/*
 * Immutable event payload holding the state a chart left, the state it entered, and an optional
 * exception.
 */
namespace MITEVEX.TradingView;

public sealed class TradingViewChartStateChangedEventArgs : EventArgs
{
    public TradingViewChartStateChangedEventArgs(
        TradingViewChartState previous,
        TradingViewChartState current,
        Exception? error = null)
    {
        Previous = previous;
        Current = current;
        // Error stays null unless the caller passes an exception.
        Error = error;
    }

    public TradingViewChartState Previous { get; }

    public TradingViewChartState Current { get; }

    public Exception? Error { get; }
}
