namespace MITEVEX.TradingView;

using Avalonia.Controls;

/// <summary>
/// Exposes the Avalonia control hosting a chart session.
/// </summary>
public interface IChartSessionView
{
    /// <summary>
    /// Gets the chart control.
    /// </summary>
    Control View { get; }

    /// <summary>
    /// Occurs when <see cref="View"/> is disposed.
    /// </summary>
    event EventHandler ViewDisposed;
}
