/*
 * Turns events from the native web view into uniform diagnostic records and fans each record out
 * to an optional sink and to a publish callback. JavaScript exceptions and console messages also
 * go to their own callbacks. Each record carries a per-instance session id, the current startup
 * stage, a UTC timestamp and the milliseconds since Start. Start should run before other reports,
 * because it restarts the clock and decides whether console messages are captured. Consumer
 * exceptions are caught and written to Trace, and once DisposeAsync has begun every later report
 * is dropped.
 */
using Avalonia.Threading;
using MITEVEX.TradingView.Native;
using System.Diagnostics;
using System.Text.Json;
using SytaZa.Backends.Avalonia.Native;
using SytaZa.Backends.Native;

namespace MITEVEX.TradingView.Native;

/// <summary>Normalises native web engine diagnostics into the public diagnostic boundary.</summary>
internal sealed class NativeChartDiagnostics : IAsyncDisposable {
    private readonly NativeSytaZaView _view; private readonly ITradingViewDiagnosticSink? _sink;
    private readonly Action<TradingViewDiagnosticEventArgs> _publish;
    private readonly Action<TradingViewJavaScriptExceptionEventArgs> _exception;
    private readonly Action<TradingViewConsoleMessageEventArgs> _console;
    /// <summary>
    /// Elapsed is measured from the last Start call and reads zero before it.
    /// </summary>
    private readonly Stopwatch _clock=new();
    private bool _consoleEnabled;
    /// <summary>
    /// Both are 0/1 flags switched with Interlocked.Exchange, so each guarded action runs once even
    /// across threads.
    /// </summary>
    private int _disposed,_callbackFailureReported;
    private string _stage="created";
    /// <summary>
    /// The highest dropped-diagnostic count already reported, so ReportLoss only reports increases.
    /// </summary>
    private long _reportedLoss;
    internal string SessionId { get; } = Guid.NewGuid().ToString("N");
    internal bool CaptureConsole=>_consoleEnabled;

    internal NativeChartDiagnostics(NativeSytaZaView view,ITradingViewDiagnosticSink? sink,
        Action<TradingViewDiagnosticEventArgs> publish,Action<TradingViewJavaScriptExceptionEventArgs> exception,
        Action<TradingViewConsoleMessageEventArgs> console) {
        _view=view; _sink=sink; _publish=publish; _exception=exception; _console=console;
        // These stay attached for the whole lifetime, and DisposeAsync removes the same three
        // handlers.
        view.ResourceFailed+=OnResourceFailed; view.RuntimeFailed+=OnRuntimeFailed; view.JavaScriptException+=OnJavaScriptException;
    }

    internal void Start(bool captureConsole) {
        _clock.Restart();
        // A sink's own setting wins over the argument, which applies only when there is no sink.
        bool enabled=_sink?.CaptureConsoleMessages ?? captureConsole;
        // The handler is attached or removed only when the setting changes, so calling Start twice
        // does not attach OnConsole twice.
        if (enabled!=_consoleEnabled) {
            if (enabled) _view.ConsoleMessage+=OnConsole;
            else _view.ConsoleMessage-=OnConsole;
        }
        _consoleEnabled=enabled;
    }
    internal string RuntimeState=>_view.RuntimeState.ToString();
    internal void Stage(string stage) {
        // The volatile write lets reports raised on other threads read the new stage.
        Volatile.Write(ref _stage,stage); Report("startup",TradingViewDiagnosticSeverity.Information,new { stage,runtimeState=RuntimeState });
    }
    internal void Report(string kind,TradingViewDiagnosticSeverity severity,object? details,bool terminal=false) {
        if (Volatile.Read(ref _disposed)!=0) return;
        string serialized=JsonSerializer.Serialize(details);
        // For example, a 30,000-character payload keeps its first 24,000 characters, wrapped as a
        // string inside an object flagged truncated, so it no longer has the original JSON shape.
        if (serialized.Length>24_000) serialized=JsonSerializer.Serialize(new { truncated=true,json=serialized[..24_000] });
        var record=new TradingViewDiagnosticEventArgs(SessionId,kind,Volatile.Read(ref _stage),severity,serialized,DateTimeOffset.UtcNow,
            _clock.Elapsed.TotalMilliseconds,terminal);
        // Each consumer is guarded on its own, so a throwing sink does not stop the publish
        // callback.
        Safely(()=>_sink?.Report(record)); Safely(()=>_publish(record));
    }
    internal void CallbackPumpFailed(Exception? error) {
        // Only the first call per instance reports, and later failures are ignored.
        if (Interlocked.Exchange(ref _callbackFailureReported,1)!=0) return;
        Report("callback-pump-failed",TradingViewDiagnosticSeverity.Error,
            new { message=error?.Message,stack=error?.StackTrace },true);
        // The failure also surfaces as a JavaScript exception with no source, using a fixed
        // message when no exception object is given.
        Safely(()=>_exception(new TradingViewJavaScriptExceptionEventArgs(error?.Message??"The native callback pump failed.",null,error?.StackTrace,DateTimeOffset.UtcNow)));
    }
    internal async Task StopCallbackPumpAsync(SytaZa.JavaScript.Interop.JavaScriptCallbackPump? pump) {
        if (pump is null) return;
        try { await pump.DisposeAsync().ConfigureAwait(false); }
        catch(OperationCanceledException) { }
        catch(Exception error) { CallbackPumpFailed(error); }
    }
    internal void Console(TradingViewConsoleMessageEventArgs message) {
        // Messages are dropped while console capture is off, matching the subscription state that
        // Start set.
        if (!_consoleEnabled) return;
        Report("console",ConsoleSeverity(message.Level),message);
        Safely(()=>_console(message));
    }
    /// <summary>
    /// The match ignores case: "ERROR" maps to Error, "Warn" maps to Warning, and anything else,
    /// such as "info" or "debug", maps to Information.
    /// </summary>
    private static TradingViewDiagnosticSeverity ConsoleSeverity(string level)=>level.ToLowerInvariant() switch {
        "error" => TradingViewDiagnosticSeverity.Error,
        "warn" or "warning" => TradingViewDiagnosticSeverity.Warning,
        _ => TradingViewDiagnosticSeverity.Information
    };
    private void OnResourceFailed(SytaZaResourceFailure failure)=>Report("resource-failed",TradingViewDiagnosticSeverity.Warning,failure);
    private void OnRuntimeFailed(SytaZaRuntimeFailure failure)=>Report("runtime-failed",TradingViewDiagnosticSeverity.Error,failure,true);
    private void OnJavaScriptException(SytaZaJavaScriptException error) {
        Report("javascript-exception",TradingViewDiagnosticSeverity.Error,error);
        Safely(()=>_exception(new TradingViewJavaScriptExceptionEventArgs(error.Message,error.Context.Source,error.Stack,error.Context.Timestamp)));
    }
    private void OnConsole(SytaZaConsoleMessage message) {
        Report("console",ConsoleSeverity(message.Level),message);
        Safely(() => _console(new TradingViewConsoleMessageEventArgs(message.Level,message.Message,message.Context.Timestamp)));
    }
    internal void ReportLoss() {
        // For example, counts of 3, then 3, then 5 produce reports with total 3 and total 5, and
        // the repeated 3 is skipped.
        long total=_view.DroppedDiagnosticCount;
        if (total>Interlocked.Read(ref _reportedLoss)) {
            Interlocked.Exchange(ref _reportedLoss,total);
            Report("diagnostics-dropped",TradingViewDiagnosticSeverity.Warning,new { total });
        }
    }
    internal async Task FlushAsync() {
        // One two-second budget covers both the view flush and the sink flush.
        using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // Loss is checked after the runtime flush, so diagnostics dropped during the flush are
        // counted.
        try { await _view.FlushRuntimeDiagnosticsAsync(deadline.Token).ConfigureAwait(false); ReportLoss(); if (_sink is not null) await _sink.FlushAsync(deadline.Token).ConfigureAwait(false); }
        catch(OperationCanceledException) { Report("diagnostics-flush-incomplete",TradingViewDiagnosticSeverity.Warning,new { }); }
        catch(Exception error) { ReportConsumerFailure(error); }
    }
    public async ValueTask DisposeAsync() {
        // Setting the flag first makes any Report issued during or after disposal a no-op.
        if (Interlocked.Exchange(ref _disposed,1)!=0) return;
        _view.ResourceFailed-=OnResourceFailed; _view.RuntimeFailed-=OnRuntimeFailed; _view.JavaScriptException-=OnJavaScriptException;
        // The console handler is removed only when Start attached it.
        if (_consoleEnabled) _view.ConsoleMessage-=OnConsole;
        using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(2));
        if (_sink is not null) {
            try { await _sink.FlushAsync(deadline.Token).ConfigureAwait(false); }
            catch(OperationCanceledException) { }
            catch(Exception error) { ReportConsumerFailure(error); }
        }
    }
    internal static void Deliver<T>(EventHandler<T>? handlers,object sender,T record) {
        if (handlers is null) return;
        // Each handler is invoked separately, so one throwing subscriber does not stop the rest.
        foreach (EventHandler<T> handler in handlers.GetInvocationList().Cast<EventHandler<T>>())
            Safely(()=>handler(sender,record));
    }
    internal static void Safely(Action action) { try { action(); } catch(Exception error) { ReportConsumerFailure(error); } }
    private static void ReportConsumerFailure(Exception error) {
        // Failures while tracing are swallowed too, so this method never throws.
        try { Trace.TraceError("TradingView diagnostic consumer failed: {0}",error); }
        catch { }
    }
}
