/*
 * Hosts a spread candle chart in the native web view. After the shared page load, it fetches the
 * chart window object and registers a bridge that forwards the page's bar requests and
 * subscriptions to the supplied data source. It then starts the callback pump and hands the bridge
 * to the page. InitializeAsync must complete before any other method runs, because each one calls
 * through the stored host. Results travel back through the Publish methods, keyed by request id or
 * subscriber uid.
 */
using MITEVEX.TradingView.Interop;
using SytaZa.JavaScript.Interop;

namespace MITEVEX.TradingView.Native;

internal sealed class NativeSpreadCandleChartSession(ITradingViewDiagnosticSink? sink=null):NativeSpreaderChartSessionBase(sink),ISpreadCandleChartSession {
    private IxnorenSpreadCandleChartHost? _host;
    private IxnorenSpreadCandleBridge? _bridge;
    public async Task InitializeAsync(string documentUrl,string nativeLibraryPath,string compilationCacheDirectory,
        ISpreadCandleChartDataSource dataSource,CancellationToken cancellationToken=default) {
        await LoadAsync(documentUrl,nativeLibraryPath,compilationCacheDirectory,cancellationToken).ConfigureAwait(false);
        var host=await TradingViewGlobals.GetSpreadCandleChartWindowAsync(Interop!,cancellationToken).ConfigureAwait(false);
        // The host is stored before the later steps, so disposal still releases it if registration
        // or the pump start fails.
        _host=host;
        var bridge=new CandleBridge(dataSource);
        _bridge=bridge;
        await bridge.RegisterAsync(Interop!,cancellationToken).ConfigureAwait(false);
        // The pump is tied to the session lifetime rather than the caller's token, so it keeps
        // running after InitializeAsync returns and stops when the session is disposed.
        CallbackPump=JavaScriptCallbackPump.Start(Interop!,cancellationToken:LifetimeCancellation.Token);
        // This is the last step: the page receives the bridge only after the bridge is registered
        // and the pump is running.
        await host.SetDotnetSpreadBridgeAsync(bridge.JavaScriptReference,cancellationToken).ConfigureAwait(false);
    }
    public ValueTask SetBotAsync(string botGuid,string displayName,double priceScale,string[] supportedResolutions,string theme,CancellationToken cancellationToken=default)=>_host!.OnSpreadBotChangedAsync(botGuid,displayName,priceScale,supportedResolutions,theme,cancellationToken);
    public ValueTask SetThemeAsync(string theme,CancellationToken cancellationToken=default)=>_host!.OnSpreadThemeChangedAsync(theme,cancellationToken);
    public ValueTask InvalidateSubscriptionsAsync(CancellationToken cancellationToken=default)=>_host!.OnSpreadBackendSubscriptionsInvalidatedAsync(cancellationToken);
    public ValueTask PublishRealtimeAsync(string subscriberUid,TradingViewSpreadCandleBar bar,CancellationToken cancellationToken=default)=>_host!.OnSpreadRealtimeUpdateAsync(subscriberUid,bar,cancellationToken);
    public ValueTask PublishHistoryAsync(string requestId,TradingViewSpreadCandleBar[] bars,CancellationToken cancellationToken=default)=>_host!.OnSpreadHistoryResponseAsync(requestId,bars,cancellationToken);
    public ValueTask PublishHistoryErrorAsync(string requestId,string? message,CancellationToken cancellationToken=default)=>_host!.OnSpreadHistoryErrorAsync(requestId,message,cancellationToken);
    protected override async ValueTask DisposeGeneratedHandlesAsync() {
        // The fields are cleared before awaiting, so a second call finds nothing to release. The
        // bridge is released before the host.
        var bridge=_bridge; var host=_host; _bridge=null; _host=null;
        if(bridge is not null) await bridge.DisposeAsync().ConfigureAwait(false);
        if(host is not null) await host.DisposeAsync().ConfigureAwait(false);
    }
    private sealed class CandleBridge(ISpreadCandleChartDataSource dataSource):IxnorenSpreadCandleBridge {
        /// <summary>
        /// This call returns no bars itself, so results reach the page through PublishHistoryAsync
        /// or PublishHistoryErrorAsync, matched by requestId.
        /// </summary>
        public override ValueTask GetBarsAsync(string requestId,string ticker,string resolution,double from,double to,CancellationToken cancellationToken=default)=>dataSource.GetBarsAsync(requestId,ticker,resolution,from,to,cancellationToken);
        public override ValueTask SubscribeBarsAsync(string ticker,string resolution,string subscriberUid,CancellationToken cancellationToken=default)=>dataSource.SubscribeBarsAsync(ticker,resolution,subscriberUid,cancellationToken);
        public override ValueTask UnsubscribeBarsAsync(string subscriberUid,CancellationToken cancellationToken=default)=>dataSource.UnsubscribeBarsAsync(subscriberUid,cancellationToken);
    }
}
