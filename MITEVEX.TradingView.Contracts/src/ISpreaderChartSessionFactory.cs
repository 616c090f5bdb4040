namespace MITEVEX.TradingView;

// SpreaderChart is one intentionally shared chart type. Line and Candle remain
// separate runtimes because QuickJS-ng's limits/native interrupt state are
// per-context; sharing one context would let one drawing's execution budget or
// timeout fault the other drawing.
public interface ISpreaderChartSessionFactory
{
    /// <summary>
    /// Sessions are IAsyncDisposable, and the caller disposes each one it creates.
    /// </summary>
    ISpreaderLineChartSession CreateLineChartSession();

    ISpreadCandleChartSession CreateCandleChartSession();
}
