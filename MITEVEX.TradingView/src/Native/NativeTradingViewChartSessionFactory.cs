/*
 * Builds chart sessions for the native engine only, passing on whether the session owns the
 * runtime and the optional diagnostic sink. Any other engine mode throws NotSupportedException.
 */
using MITEVEX.TradingView.Interop;
using MITEVEX.TradingView.Native;

namespace MITEVEX.TradingView.Native;

public sealed class NativeTradingViewChartSessionFactory(bool ownsRuntime=true,
    ITradingViewDiagnosticSink? diagnosticSink=null):ITradingViewChartSessionFactory {
    private readonly bool _ownsRuntime=ownsRuntime;
    private readonly ITradingViewDiagnosticSink? _diagnosticSink=diagnosticSink;
    public ITradingViewChartSession Create(TradingViewEngineMode mode)=>mode==TradingViewEngineMode.Native
        ?new NativeTradingViewChartSession(_ownsRuntime,_diagnosticSink)
        :throw new NotSupportedException("The standalone probe factory only supplies the native engine session.");
}
