/*
 * Immutable event payloads for JavaScript console output and uncaught JavaScript exceptions, each
 * holding strings and a timestamp that are set once in its constructor.
 */
namespace MITEVEX.TradingView;

public sealed class TradingViewConsoleMessageEventArgs : EventArgs
{
    public TradingViewConsoleMessageEventArgs(
        string level,
        string message,
        DateTimeOffset timestamp)
    {
        Level = level;
        Message = message;
        Timestamp = timestamp;
    }

    /// <summary>
    /// Level is a plain string rather than an enum, so any console level name is kept as given.
    /// </summary>
    public string Level { get; }

    public string Message { get; }

    public DateTimeOffset Timestamp { get; }
}

public sealed class TradingViewJavaScriptExceptionEventArgs : EventArgs
{
    public TradingViewJavaScriptExceptionEventArgs(
        string message,
        string documentName,
        string stack,
        DateTimeOffset timestamp)
    {
        Message = message;
        DocumentName = documentName;
        Stack = stack;
        Timestamp = timestamp;
    }

    public string Message { get; }

    public string DocumentName { get; }

    /// <summary>
    /// Stack is stored exactly as the caller passed it.
    /// </summary>
    public string Stack { get; }

    public DateTimeOffset Timestamp { get; }
}
