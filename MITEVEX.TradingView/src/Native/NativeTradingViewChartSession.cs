using System.Collections.Concurrent;
using System.Text.Json;
using MITEVEX.TradingView.Interop;
using SytaZa.Backends.Avalonia.Native;
using SytaZa.JavaScript.Interop;

namespace MITEVEX.TradingView.Native;

/// <summary>
/// The TradingView chart on the native engine. Initialisation loads the page, fetches its window
/// host, registers the .NET bridge, starts the callback pump, hands the bridge to the page, then
/// sends theme, overrides and the initial symbol. The page asks the bridge for bars and trading
/// state; the datafeed and broker answer through the host.
/// </summary>
internal sealed class NativeTradingViewChartSession(bool ownsRuntime,ITradingViewDiagnosticSink? sink=null)
    :NativeSpreaderChartSessionBase(sink),ITradingViewChartSession {
    public event EventHandler? ChartReady;
    private readonly ConcurrentDictionary<string,IAsyncDisposable> _subscriptions=new();
    private readonly ConcurrentDictionary<string,byte> _requestedHistories=new();
    private TradingViewHost? _host;
    private ChartBridge? _bridge;
    private ITradingViewDatafeed? _datafeed;
    private ITradingViewBroker? _broker;
    private TradingViewChartOptions? _options;
    private IReadOnlySet<string>? _publishedOrderIds;
    private Task? _memoryTask;
    private TradingViewHost Host=>_host??throw new InvalidOperationException("The chart session is not initialized.");

    public async Task InitializeAsync(TradingViewChartOptions options,ITradingViewDatafeed? datafeed,CancellationToken cancellationToken=default) {
        // Invalid memory budgets fail here, before anything is loaded.
        var guard=new TradingViewMemoryGuard(options.MemoryGuard);
        // A session that owns its runtime starts it itself instead of relying on the host program.
        if (ownsRuntime) await NativeSytaZaRuntime.PrewarmAsync(options.NativeLibraryPath??"").ConfigureAwait(false);
        await LoadAsync(options.DocumentUrl,options.NativeLibraryPath??"",options.CompilationCacheDirectory??"",cancellationToken).ConfigureAwait(false);
        _diagnostics.Start(options.CaptureConsoleMessages);
        _options=options; _datafeed=datafeed; _broker=options.Broker;
        // Stored before the later steps so disposal still releases it if one of them fails.
        _host=await TradingViewGlobals.GetWindowAsync(Interop!,cancellationToken).ConfigureAwait(false);
        var bridge=new ChartBridge(this);
        _bridge=bridge;
        await bridge.RegisterAsync(Interop!,cancellationToken).ConfigureAwait(false);
        CallbackPump=JavaScriptCallbackPump.Start(Interop!,cancellationToken:LifetimeCancellation.Token);
        await _host.SetDotnetBridgeAsync(bridge.JavaScriptReference,cancellationToken).ConfigureAwait(false);
        await _host.OnThemeChangedAsync(options.Theme.ToString(),cancellationToken).ConfigureAwait(false);
        if (options.Overrides.Count>0) await ApplyOverridesAsync(options.Overrides,cancellationToken).ConfigureAwait(false);
        if (options.InitialSymbol is not null) await SetSymbolAsync(options.InitialSymbol,options.InitialResolution,cancellationToken).ConfigureAwait(false);
        if (options.MemoryGuard.Enabled) _memoryTask=WatchMemoryAsync(guard,LifetimeCancellation.Token);
        _diagnostics.Stage("chart-ready");
        ChartReady?.Invoke(this,EventArgs.Empty);
    }

    /// <summary>
    /// The page has no resolution argument: it takes the symbol's supported resolutions and keeps
    /// its own selection.
    /// </summary>
    public Task SetSymbolAsync(TradingViewSymbol symbol,string resolution,CancellationToken cancellationToken=default)=>
        Host.OnInstrumentChangedAsync(symbol.Symbol,symbol.DisplayName,symbol.Exchange,(double)(symbol.PriceStepSize??0m),symbol.SupportedResolutions,
            new JavaScriptOptional<string>(symbol.AccountId),new JavaScriptOptional<TradingViewInstrumentInfo>(symbol.InstrumentInfo),cancellationToken).AsTask();
    public Task ClearSymbolAsync(CancellationToken cancellationToken=default)=>Host.OnInstrumentSelectionClearedAsync(cancellationToken).AsTask();
    public Task ChangeThemeAsync(TradingViewTheme theme,CancellationToken cancellationToken=default)=>Host.OnThemeChangedAsync(theme.ToString(),cancellationToken).AsTask();

    /// <summary>
    /// Overrides go to the chart widget; before the chart bundle has created it there is nothing
    /// to apply them to.
    /// </summary>
    public async Task ApplyOverridesAsync(IReadOnlyDictionary<string,object?> values,CancellationToken cancellationToken=default) {
        var widget=await TradingViewGlobals.GetWidgetAsync(Interop!,cancellationToken).ConfigureAwait(false);
        if (widget is null) return;
        await using (widget) await widget.ApplyOverridesAsync(JsonSerializer.SerializeToElement(values),cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The page drops its cached bars and asks again, so the next request counts as a first one.
    /// </summary>
    public Task ResetDataAsync(CancellationToken cancellationToken=default) {
        _requestedHistories.Clear();
        return Host.OnSubscriptionsResetNeededAsync(default,cancellationToken).AsTask();
    }

    /// <summary>
    /// Every datafeed subscription ends before the page is told, and the page subscribes again.
    /// </summary>
    public async Task InvalidateBackendSubscriptionsAsync(CancellationToken cancellationToken=default) {
        await DisposeSubscriptionsAsync().ConfigureAwait(false);
        await Host.OnBackendSubscriptionsInvalidatedAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The broker gets the order ids last published, so it can keep those orders in step.
    /// </summary>
    public async Task PublishTradingStateAsync(CancellationToken cancellationToken=default) {
        var state=_broker is null?TradingViewBrokerState.Empty:await _broker.GetStateAsync(_publishedOrderIds,cancellationToken).ConfigureAwait(false);
        await Host.OnTradingStateChangedAsync(state,cancellationToken).ConfigureAwait(false);
        _publishedOrderIds=state.Orders.Select(order=>order.Id).ToHashSet();
    }
    public async Task PublishTradingExecutionsAsync(CancellationToken cancellationToken=default) {
        var executions=_broker is null?[]:await _broker.GetExecutionsAsync(cancellationToken).ConfigureAwait(false);
        await Host.OnTradingExecutionsSnapshotAsync(executions,cancellationToken).ConfigureAwait(false);
    }
    public Task PublishTradingExecutionDeltaAsync(TradingViewBrokerExecutionDelta delta,CancellationToken cancellationToken=default)=>
        Host.OnTradingExecutionsDeltaAsync(delta,cancellationToken).AsTask();

    /// <summary>
    /// No preview is sent as null, which clears the page's preview lines.
    /// </summary>
    public async Task PublishTicketPreviewAsync(CancellationToken cancellationToken=default) {
        TradingViewTicketPreview? preview=_broker is null?null:await _broker.GetTicketPreviewAsync(cancellationToken).ConfigureAwait(false);
        await Host.OnTicketPreviewChangedAsync(new JavaScriptOptional<TradingViewTicketPreview>(preview),cancellationToken).ConfigureAwait(false);
    }

    public async Task<JsonDocument> EvaluateJsonAsync(string expression,string documentName,CancellationToken cancellationToken=default)=>
        JsonDocument.Parse(await NativeView.EvaluateJsonAsync(expression,documentName,cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Raises the terminal memory diagnostic the guard raises, so the chart faults as it would on a
    /// real overrun.
    /// </summary>
    internal void SimulateMemoryLimitForDiagnostics()=>
        _diagnostics.Report("memory-budget-exceeded",TradingViewDiagnosticSeverity.Error,new { simulated=true },true);

    /// <summary>
    /// Samples the page's memory every SampleInterval and stops after the first overrun, which is
    /// reported as a terminal diagnostic.
    /// </summary>
    private async Task WatchMemoryAsync(TradingViewMemoryGuard guard,CancellationToken cancellationToken) {
        using var timer=new PeriodicTimer(TradingViewMemoryGuard.SampleInterval);
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false)) {
            var usage=NativeView.MemoryUsage;
            if (!guard.Observe(usage.UsedHeapBytes,usage.ExternalBytes)) continue;
            _diagnostics.Report("memory-budget-exceeded",TradingViewDiagnosticSeverity.Error,
                new { usage.UsedHeapBytes,usage.ExternalBytes,_options!.MemoryGuard.BudgetBytes,_options.MemoryGuard.CriticalBytes },true);
            return;
        }
    }

    private async Task DisposeSubscriptionsAsync() {
        foreach (var uid in _subscriptions.Keys)
            if (_subscriptions.TryRemove(uid,out var subscription)) await subscription.DisposeAsync().ConfigureAwait(false);
    }

    protected override async ValueTask DisposeGeneratedHandlesAsync() {
        if (_memoryTask is not null) {
            try { await _memoryTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        await DisposeSubscriptionsAsync().ConfigureAwait(false);
        // Fields are cleared before awaiting, so a second call finds nothing to dispose; the
        // bridge is released before the host.
        var bridge=_bridge; var host=_host; _bridge=null; _host=null;
        if (bridge is not null) await bridge.DisposeAsync().ConfigureAwait(false);
        if (host is not null) await host.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The page's calls into .NET. Answers go back through the host, keyed by the page's request
    /// id; a failing datafeed or broker call is answered as an error, not thrown at the page.
    /// </summary>
    private sealed class ChartBridge(NativeTradingViewChartSession session):IxnorenDotNetBridge {
        /// <summary>
        /// from and to are the page's Unix times in seconds.
        /// </summary>
        public override async ValueTask GetBarsAsync(string symbol,string resolution,double from,double to,string requestId,CancellationToken cancellationToken=default) {
            try {
                var datafeed=session._datafeed??throw new InvalidOperationException("The chart has no datafeed.");
                var request=new TradingViewHistoryRequest(long.TryParse(requestId,out var id)?id:0,symbol,resolution,
                    DateTimeOffset.FromUnixTimeSeconds((long)from),DateTimeOffset.FromUnixTimeSeconds((long)to),0,
                    session._requestedHistories.TryAdd(symbol+"|"+resolution,0));
                var result=await datafeed.GetBarsAsync(request,cancellationToken).ConfigureAwait(false);
                await session.Host.OnHistoryResponseAsync(requestId,result.Bars,cancellationToken).ConfigureAwait(false);
            } catch (Exception error) when (error is not OperationCanceledException) {
                await session.Host.OnHistoryErrorAsync(requestId,error.Message,cancellationToken).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// A second subscription under the same uid ends and replaces the first.
        /// </summary>
        public override async ValueTask SubscribeBarsAsync(string symbol,string resolution,string subscriberUid,JavaScriptOptional<double?> requestId,CancellationToken cancellationToken=default) {
            var datafeed=session._datafeed??throw new InvalidOperationException("The chart has no datafeed.");
            var subscription=await datafeed.SubscribeBarsAsync(new TradingViewRealtimeRequest(subscriberUid,symbol,resolution),
                (bar,token)=>session.Host.OnRealtimeUpdateAsync(subscriberUid,bar,token),
                token=>session.Host.OnSubscriptionsResetNeededAsync(new JavaScriptOptional<string>(subscriberUid),token),
                cancellationToken).ConfigureAwait(false);
            if (session._subscriptions.TryRemove(subscriberUid,out var replaced)) await replaced.DisposeAsync().ConfigureAwait(false);
            session._subscriptions[subscriberUid]=subscription;
        }
        public override async ValueTask UnsubscribeBarsAsync(string subscriberUid,CancellationToken cancellationToken=default) {
            if (session._subscriptions.TryRemove(subscriberUid,out var subscription)) await subscription.DisposeAsync().ConfigureAwait(false);
        }
        public override async ValueTask RequestTradingStateAsync(CancellationToken cancellationToken=default)=>
            await session.PublishTradingStateAsync(cancellationToken).ConfigureAwait(false);
        public override ValueTask CancelOrderAsync(string requestId,string orderId,CancellationToken cancellationToken=default)=>
            RunCommandAsync(requestId,(broker,progress,token)=>broker.CancelOrderAsync(orderId,progress,token),cancellationToken);
        public override ValueTask ClosePositionAsync(string requestId,string positionId,CancellationToken cancellationToken=default)=>
            RunCommandAsync(requestId,(broker,progress,token)=>broker.ClosePositionAsync(positionId,progress,token),cancellationToken);
        public override ValueTask ModifyOrderPriceAsync(string requestId,string orderId,double requestedPrice,CancellationToken cancellationToken=default)=>
            RunCommandAsync(requestId,(broker,progress,token)=>broker.ModifyOrderPriceAsync(orderId,requestedPrice,progress,token),cancellationToken);
        public override async ValueTask ExecuteTradingViewPersistenceCommandAsync(string requestId,string operation,string payloadJson,CancellationToken cancellationToken=default) {
            try {
                var broker=session._broker??throw new InvalidOperationException("The chart has no broker.");
                using var payload=JsonDocument.Parse(payloadJson);
                var result=await broker.ExecutePersistenceCommandAsync(operation,payload.RootElement,cancellationToken).ConfigureAwait(false);
                await session.Host.OnTradingViewPersistenceResultAsync(requestId,true,result,default,cancellationToken).ConfigureAwait(false);
            } catch (Exception error) when (error is not OperationCanceledException) {
                await session.Host.OnTradingViewPersistenceResultAsync(requestId,false,default,new JavaScriptOptional<string>(error.Message),cancellationToken).ConfigureAwait(false);
            }
        }
        public override async ValueTask MoveTicketPreviewLinePriceAsync(string lineId,double requestedPrice,CancellationToken cancellationToken=default) {
            if (session._broker is { } broker) await broker.MoveTicketPreviewLinePriceAsync(lineId,requestedPrice,cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// A drag of the whole preview moves its first editable line.
        /// </summary>
        public override async ValueTask MoveTicketPreviewPriceAsync(double requestedPrice,CancellationToken cancellationToken=default) {
            if (session._broker is not { } broker) return;
            var preview=await broker.GetTicketPreviewAsync(cancellationToken).ConfigureAwait(false);
            if (preview?.Lines.FirstOrDefault(line=>line.Editable) is { } line)
                await broker.MoveTicketPreviewLinePriceAsync(line.Id,requestedPrice,cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Progress stages reach the page as they come; the result always follows, a thrown error
        /// as a failed result.
        /// </summary>
        private async ValueTask RunCommandAsync(string requestId,
            Func<ITradingViewBroker,Func<string,CancellationToken,ValueTask>,CancellationToken,ValueTask<TradingViewBrokerCommandResult>> command,
            CancellationToken cancellationToken) {
            TradingViewBrokerCommandResult result;
            try {
                result=session._broker is { } broker
                    ?await command(broker,(stage,token)=>session.Host.OnTradingCommandProgressAsync(requestId,stage,token),cancellationToken).ConfigureAwait(false)
                    :TradingViewBrokerCommandResult.Failed("The chart has no broker.");
            } catch (Exception error) when (error is not OperationCanceledException) {
                result=TradingViewBrokerCommandResult.Failed(error.Message);
            }
            await session.Host.OnTradingCommandResultAsync(requestId,result,cancellationToken).ConfigureAwait(false);
        }
    }
}
