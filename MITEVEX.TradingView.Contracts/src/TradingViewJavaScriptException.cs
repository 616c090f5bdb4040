/*
 * Exception that wraps JavaScript error event args and reuses their message.
 */
namespace MITEVEX.TradingView;

public sealed class TradingViewJavaScriptException(TradingViewJavaScriptExceptionEventArgs error)
    : Exception(error.Message)
{
    public TradingViewJavaScriptExceptionEventArgs Error { get; } = error;
}
