/*
 * Hosts a spread line chart in the native web view. InitializeAsync loads the page through the
 * base class, fetches the chart window object and registers a bridge through which the page asks
 * the supplied data source for data. It then starts the callback pump and gives the page the
 * bridge. The remaining methods push resets, bot, theme, point limit and data to the page through
 * the stored host, so they need InitializeAsync to have finished.
 */
using MITEVEX.TradingView.Interop;
using SytaZa.JavaScript.Interop;

namespace MITEVEX.TradingView.Native;

internal sealed class NativeSpreaderLineChartSession(ITradingViewDiagnosticSink? sink=null):NativeSpreaderChartSessionBase(sink),ISpreaderLineChartSession {
    private IxnorenSpreaderLineChartHost? _host;
    private IxnorenSpreaderLineChartBridge? _bridge;
    public async Task InitializeAsync(string documentUrl,string nativeLibraryPath,string compilationCacheDirectory,
        ISpreaderLineChartDataSource dataSource,CancellationToken cancellationToken=default) {
        await LoadAsync(documentUrl,nativeLibraryPath,compilationCacheDirectory,cancellationToken).ConfigureAwait(false);
        var host=await TradingViewGlobals
            .GetSpreaderLineChartWindowAsync(Interop!,cancellationToken).ConfigureAwait(false);
        // The host is kept before the bridge steps, so disposal can release it if a later step
        // fails.
        _host=host;
        var bridge=new LineBridge(dataSource);
        _bridge=bridge;
        await bridge.RegisterAsync(Interop!,cancellationToken).ConfigureAwait(false);
        // The pump runs on the session lifetime token rather than the caller's, so it outlives
        // this call.
        CallbackPump=JavaScriptCallbackPump.Start(Interop!,cancellationToken:LifetimeCancellation.Token);
        await host.SetDotnetSpreaderLineChartBridgeAsync(bridge.JavaScriptReference,cancellationToken).ConfigureAwait(false);
    }
    public ValueTask ResetAsync(CancellationToken cancellationToken=default)=>_host!.OnSpreaderLineChartResetAsync(cancellationToken);
    public ValueTask SetBotAsync(string? displayName,CancellationToken cancellationToken=default)=>_host!.OnSpreaderLineChartBotChangedAsync(displayName,cancellationToken);
    public ValueTask SetThemeAsync(string theme,CancellationToken cancellationToken=default)=>_host!.OnSpreaderLineChartThemeChangedAsync(theme,cancellationToken);
    public ValueTask SetMaxPointsAsync(int maxPoints,CancellationToken cancellationToken=default)=>_host!.OnSpreaderLineChartMaxPointsChangedAsync(maxPoints,cancellationToken);
    public ValueTask SetDataAsync(TradingViewSpreaderLinePoint[] points,CancellationToken cancellationToken=default)=>_host!.OnSpreaderLineChartDataAsync(points,cancellationToken);
    public ValueTask AddPointAsync(TradingViewSpreaderLinePoint point,CancellationToken cancellationToken=default)=>_host!.OnSpreaderLineChartPointAsync(point,cancellationToken);
    protected override async ValueTask DisposeGeneratedHandlesAsync() {
        // The fields are cleared first, so a second call releases nothing. The bridge is released
        // before the host.
        var bridge=_bridge; var host=_host; _bridge=null; _host=null;
        if(bridge is not null) await bridge.DisposeAsync().ConfigureAwait(false);
        if(host is not null) await host.DisposeAsync().ConfigureAwait(false);
    }
    private sealed class LineBridge(ISpreaderLineChartDataSource dataSource):IxnorenSpreaderLineChartBridge {
        /// <summary>
        /// This call returns no data itself, so points reach the page through SetDataAsync or
        /// AddPointAsync.
        /// </summary>
        public override ValueTask RequestDataAsync(CancellationToken cancellationToken=default)=>dataSource.RequestDataAsync(cancellationToken);
    }
}
