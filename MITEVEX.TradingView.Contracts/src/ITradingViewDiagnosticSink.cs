/*
 * Contract for a consumer that takes diagnostic records and can flush them.
 */
namespace MITEVEX.TradingView;

public interface ITradingViewDiagnosticSink
{
    bool CaptureConsoleMessages { get; }

    void Report(TradingViewDiagnosticEventArgs record);

    Task FlushAsync(CancellationToken cancellationToken = default);
}
