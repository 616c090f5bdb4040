/*
 * Creates native line and candle spread chart sessions, passing the factory's single diagnostic
 * sink, or none, to every session it makes.
 */
using MITEVEX.TradingView.Interop;
using MITEVEX.TradingView.Native;

namespace MITEVEX.TradingView.Native;

/// <summary>Native implementation of spread charts.</summary>
public sealed class NativeSpreaderChartSessionFactory(ITradingViewDiagnosticSink? diagnosticSink=null):ISpreaderChartSessionFactory {
    public ISpreaderLineChartSession CreateLineChartSession()=>new NativeSpreaderLineChartSession(diagnosticSink);
    public ISpreadCandleChartSession CreateCandleChartSession()=>new NativeSpreadCandleChartSession(diagnosticSink);
}
