/*
 * Provides the shared lifetime for native spread chart sessions: it owns the native view, a
 * lifetime cancellation source and the diagnostics adapter, whose records are re-raised as this
 * object's events. Subclasses call LoadAsync first. LoadAsync loads the document, creates the
 * JavaScript invoker and starts a once-a-second monitor that checks for dropped diagnostics and a
 * faulted callback pump. DisposeAsync tears everything down in a fixed order and lets subclasses
 * release their handles through DisposeGeneratedHandlesAsync.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using MITEVEX.TradingView.Native;
using System.Threading.Tasks;
using SytaZa.Backends.Avalonia.Native;
using SytaZa.JavaScript.Interop;

namespace MITEVEX.TradingView.Native;

internal abstract class NativeSpreaderChartSessionBase:IAsyncDisposable, ITradingViewDiagnosticsSource, IChartSessionView {
    public event EventHandler<TradingViewDiagnosticEventArgs>? Diagnostic;
    public event EventHandler<TradingViewConsoleMessageEventArgs>? ConsoleMessage;
    public event EventHandler<TradingViewJavaScriptExceptionEventArgs>? JavaScriptException;
    public Control View=>NativeView;
    public event EventHandler? ViewDisposed;
    protected readonly CancellationTokenSource LifetimeCancellation=new();
    protected readonly NativeSytaZaView NativeView=new();
    private protected readonly NativeChartDiagnostics _diagnostics;
    private Task? _diagnosticsTask;
    private int _disposed;
    protected NativeJavaScriptInvoker? Interop;
    protected JavaScriptCallbackPump? CallbackPump;
    protected NativeSpreaderChartSessionBase(ITradingViewDiagnosticSink? diagnosticSink) {
        // The lambdas read the event fields when a record arrives, so handlers attached after
        // construction still receive it.
        _diagnostics=new(NativeView,diagnosticSink,record=>NativeChartDiagnostics.Deliver(Diagnostic,this,record),
            error=>NativeChartDiagnostics.Deliver(JavaScriptException,this,error),
            message=>NativeChartDiagnostics.Deliver(ConsoleMessage,this,message));
    }
    protected async Task LoadAsync(string documentUrl,string nativeLibraryPath,string compilationCacheDirectory,
        CancellationToken cancellationToken) {
        // Either the caller's token or disposal cancels the load.
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,LifetimeCancellation.Token);
        // Without a sink, console capture stays off; with a sink, the sink's own setting decides.
        _diagnostics.Start(false); _diagnostics.Stage("load-started");
        try {
            await NativeView.LoadAsync(documentUrl,nativeLibraryPath,compilationCacheDirectory,linked.Token).ConfigureAwait(false);
            Interop=NativeView.CreateJavaScriptInvoker();
            // Monitoring starts only after a successful load, so a failed load leaves no
            // background task.
            _diagnosticsTask=MonitorDiagnosticsAsync(LifetimeCancellation.Token);
            _diagnostics.Stage("document-loaded");
        } catch (Exception error) {
            // A load cut short by disposal is rethrown without being reported.
            if (LifetimeCancellation.IsCancellationRequested) throw;
            // Flushing first lets runtime diagnostics from the failed load arrive before the
            // failure record.
            await _diagnostics.FlushAsync().ConfigureAwait(false);
            // Caller cancellation becomes a load-incomplete warning, and any other exception
            // becomes a load-failed error.
            _diagnostics.Report(error is OperationCanceledException?"load-incomplete":"load-failed",
                error is OperationCanceledException?TradingViewDiagnosticSeverity.Warning:TradingViewDiagnosticSeverity.Error,
                new { error.Message,error.StackTrace });
            throw;
        }
    }
    public async ValueTask DisposeAsync() {
        if (Interlocked.Exchange(ref _disposed,1)!=0) return;
        // Cancelling ends the monitor loop, and its cancellation exception is expected below.
        LifetimeCancellation.Cancel();
        if (_diagnosticsTask is not null) {
            try { await _diagnosticsTask.ConfigureAwait(false); }
            catch(OperationCanceledException) { }
            catch(Exception error) { _diagnostics.Report("diagnostics-monitor-failed",TradingViewDiagnosticSeverity.Error,new { error.Message,error.StackTrace }); }
        }
        // The pump stops before the subclass releases its bridge and host, and those are released
        // before the invoker they were registered through.
        if (CallbackPump is not null) { await _diagnostics.StopCallbackPumpAsync(CallbackPump).ConfigureAwait(false); CallbackPump=null; }
        await DisposeGeneratedHandlesAsync().ConfigureAwait(false);
        Interop?.Dispose(); Interop=null; await _diagnostics.DisposeAsync().ConfigureAwait(false);
        await NativeView.DisposeAsync().ConfigureAwait(false);
        // ViewDisposed is raised on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(()=>ViewDisposed?.Invoke(this,EventArgs.Empty));
        // The source is disposed last, after everything that reads its token has finished.
        LifetimeCancellation.Dispose();
    }
    protected virtual ValueTask DisposeGeneratedHandlesAsync()=>ValueTask.CompletedTask;
    private async Task MonitorDiagnosticsAsync(CancellationToken cancellationToken) {
        bool callbackPumpFailureReported=false;
        using var timer=new PeriodicTimer(TimeSpan.FromSeconds(1));
        while(await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false)) {
            _diagnostics.ReportLoss();
            // The pump is checked once per tick. The local flag stops repeat reports here, and
            // CallbackPumpFailed also guards against reports from other callers.
            if (!callbackPumpFailureReported && CallbackPump?.Completion.IsFaulted==true) {
                callbackPumpFailureReported=true;
                _diagnostics.CallbackPumpFailed(CallbackPump.Completion.Exception?.GetBaseException());
            }
        }
    }
}
