/*
 * Registers a headless Avalonia application for the test assembly and supplies the in-memory
 * collaborators that the chart tests hand to a chart or session. The datafeed serves bars from a
 * fixed list, records every history request and keeps the realtime callback from its last
 * subscription. The broker holds one account, order and position and records cancellations. The
 * sink keeps each diagnostic it receives. Tests drive the chart, then read these recordings, and
 * set Failure to make the next bar request or cancel throw. PushAsync works only after the chart
 * has subscribed, because the realtime callback is stored at that point.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using MITEVEX.TradingView.Tests;
using SytaZa.Backends.Avalonia.Native;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace MITEVEX.TradingView.Tests;

public sealed class TestApp : Application
{
    /// <summary>
    /// Uses the headless platform with default options, so the UI tests run without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The page of the chart a presentation shows in its host.</summary>
internal static class Page
{
    /// <summary>
    /// Finds the native window whether the host holds a TradingViewChart wrapping the view or holds
    /// the view directly. Any other content throws InvalidCastException, and empty content throws
    /// NullReferenceException, so call it only after the chart or session has put its view in the
    /// host.
    /// </summary>
    public static SytaZaWindow Of(ContentControl host) => host.Content switch
    {
        TradingViewChart chart => ((NativeSytaZaView)chart.Content!).Window!,
        var view => ((NativeSytaZaView)view!).Window!,
    };
}

/// <summary>Bars for one instrument, served the way the program's datafeed serves them.</summary>
internal sealed class InMemoryDatafeed(params TradingViewBar[] bars) : ITradingViewDatafeed
{
    /// <summary>
    /// Holds the realtime callback from the most recent SubscribeBarsAsync. It stays null until the
    /// chart subscribes, and a later subscription replaces it.
    /// </summary>
    private Func<TradingViewBar, CancellationToken, ValueTask>? _live;

    /// <summary>
    /// Each history request is added in arrival order before the failure check, so a request that
    /// throws is still recorded.
    /// </summary>
    public List<TradingViewHistoryRequest> Requests { get; } = [];
    /// <summary>
    /// Set when any subscription handle is disposed, and never cleared.
    /// </summary>
    public bool Unsubscribed { get; private set; }
    /// <summary>
    /// When set, GetBarsAsync throws this exception synchronously after recording the request.
    /// </summary>
    public Exception? Failure { get; set; }

    /// <summary>
    /// Advertises a single resolution, "60".
    /// </summary>
    public ValueTask<TradingViewDatafeedConfiguration> GetConfigurationAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new TradingViewDatafeedConfiguration(["60"]));

    /// <summary>
    /// Throws NotSupportedException, so a chart that resolves a symbol through this feed fails.
    /// </summary>
    public ValueTask<TradingViewSymbol> ResolveSymbolAsync(string symbol, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    public ValueTask<TradingViewHistoryResult> GetBarsAsync(TradingViewHistoryRequest request, CancellationToken cancellationToken = default)
    {
        Requests.Add(request);
        if (Failure is not null) throw Failure;
        // The range is inclusive at both ends in Unix milliseconds. For example, bars at 0, 60000
        // and 120000 asked for From 60000 To 120000 return the last two. NoData is true whenever
        // nothing falls in the range, including for a feed built with no bars.
        var inRange = bars.Where(bar => bar.TimeMilliseconds >= request.From.ToUnixTimeMilliseconds()
            && bar.TimeMilliseconds <= request.To.ToUnixTimeMilliseconds()).ToArray();
        return ValueTask.FromResult(new TradingViewHistoryResult(inRange, NoData: inRange.Length == 0));
    }

    public ValueTask<IAsyncDisposable> SubscribeBarsAsync(TradingViewRealtimeRequest request,
        Func<TradingViewBar, CancellationToken, ValueTask> onRealtimeBar, Func<CancellationToken, ValueTask> onResetCacheNeeded,
        CancellationToken cancellationToken = default)
    {
        // Only the bar callback is kept; the request and the reset-cache callback are ignored.
        _live = onRealtimeBar;
        return ValueTask.FromResult<IAsyncDisposable>(new Subscription(this));
    }

    /// <summary>
    /// Delivers a bar as if it came from the live feed. It throws NullReferenceException if the
    /// chart never subscribed.
    /// </summary>
    public ValueTask PushAsync(TradingViewBar bar) => _live!(bar, CancellationToken.None);

    /// <summary>
    /// Disposing this handle only marks its owner unsubscribed, so disposing it more than once is
    /// harmless.
    /// </summary>
    private sealed class Subscription(InMemoryDatafeed owner) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            owner.Unsubscribed = true;
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>An account with its orders and positions, traded the way the program's broker trades.</summary>
internal sealed class InMemoryBroker : ITradingViewBroker
{
    /// <summary>
    /// A fixed account whose "BTCUSDT" symbol matches the seeded order and position.
    /// </summary>
    public TradingViewBrokerAccount Account { get; } = new("acct-1", "Main", "BTCUSDT", true, null, 0.5, 0.001, 0.001, null, "BTC", "BTC", "USDT", true);
    /// <summary>
    /// One working buy limit order, "order-1", which a successful CancelOrderAsync removes.
    /// </summary>
    public List<TradingViewBrokerOrder> Orders { get; } =
        [new("order-1", "BTCUSDT", "limit", "buy", 1, 0, "working", 49_000, null, 1_000, true, true, "Main", null)];
    public List<TradingViewBrokerPosition> Positions { get; } =
        [new("position-1", "BTCUSDT", "long", 2, 48_500, 150, 1_000, true, "Main", null)];
    /// <summary>
    /// Order ids in the order they were cancelled. An id is recorded even when no order matched it.
    /// </summary>
    public List<string> Canceled { get; } = [];
    /// <summary>
    /// The set passed to the most recent two-argument GetStateAsync call; it is null until that
    /// overload is called or when null is passed.
    /// </summary>
    public IReadOnlySet<string>? KnownOrderIds { get; private set; }
    public Exception? Failure { get; set; }

    public ValueTask<TradingViewBrokerState> GetStateAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new TradingViewBrokerState(Account, Orders.ToArray(), Positions.ToArray()));

    public ValueTask<TradingViewBrokerState> GetStateAsync(IReadOnlySet<string>? knownOrderIds, CancellationToken cancellationToken)
    {
        KnownOrderIds = knownOrderIds;
        return GetStateAsync(cancellationToken);
    }

    public async ValueTask<TradingViewBrokerCommandResult> CancelOrderAsync(string orderId,
        Func<string, CancellationToken, ValueTask> onProgress, CancellationToken cancellationToken = default)
    {
        // A set Failure throws before any progress is reported, so a failed cancel reports nothing
        // and removes nothing.
        if (Failure is not null) throw Failure;
        // Progress is awaited before the order is removed, so a state read during the "executing"
        // report still lists the order.
        await onProgress("executing", cancellationToken);
        Canceled.Add(orderId);
        Orders.RemoveAll(order => order.Id == orderId);
        return new TradingViewBrokerCommandResult(true);
    }

    public ValueTask<IReadOnlyList<TradingViewBrokerExecution>> GetExecutionsAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<TradingViewBrokerExecution>>([]);

    /// <summary>
    /// Returns a null preview.
    /// </summary>
    public ValueTask<TradingViewTicketPreview> GetTicketPreviewAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult<TradingViewTicketPreview>(null!);

    public ValueTask<TradingViewBrokerCommandResult> ModifyOrderPriceAsync(string orderId, double requestedPrice,
        Func<string, CancellationToken, ValueTask> onProgress, CancellationToken cancellationToken = default) => throw new NotSupportedException();

    public ValueTask<TradingViewBrokerCommandResult> ClosePositionAsync(string positionId,
        Func<string, CancellationToken, ValueTask> onProgress, CancellationToken cancellationToken = default) => throw new NotSupportedException();

    public ValueTask MoveTicketPreviewLinePriceAsync(string lineId, double requestedPrice, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    public ValueTask<System.Text.Json.JsonElement> ExecutePersistenceCommandAsync(string operation, System.Text.Json.JsonElement payload,
        CancellationToken cancellationToken = default) => throw new NotSupportedException();
}

/// <summary>
/// Keeps every diagnostic record in arrival order and asks for no console capture.
/// </summary>
internal sealed class RecordingSink : ITradingViewDiagnosticSink
{
    public List<TradingViewDiagnosticEventArgs> Records { get; } = [];
    public bool CaptureConsoleMessages => false;

    public void Report(TradingViewDiagnosticEventArgs record)
    {
        // Report locks the list, so records arriving on different threads cannot corrupt it.
        lock (Records) Records.Add(record);
    }

    /// <summary>
    /// Completes at once, since each record is stored as soon as it is reported.
    /// </summary>
    public Task FlushAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
