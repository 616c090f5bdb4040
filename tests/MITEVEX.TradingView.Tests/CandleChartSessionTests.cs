/*
 * Drives a TradingViewChartPresentation over the native session factory inside an Avalonia
 * headless host. OpenAsync attaches it to a ContentControl, then initializes it with options, an
 * InMemoryDatafeed and an optional InMemoryBroker, which record what they receive. Page.Of(host)
 * reaches the page: CallDotnetAsync plays the page calling "dotnetBridge" methods, and LastCall
 * reads the newest call of a named page function. Tests check the chart relays history, live bars,
 * trading state and cancels, turns failures into page errors and cleans up on disposal.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MITEVEX.TradingView.Native;

namespace MITEVEX.TradingView.Tests;

/// <summary>
/// The DMA price chart as the program builds it: a presentation over the product session factory,
/// shown in a host, initialized with the datafeed and broker the view model hands it.
/// </summary>
public class CandleChartSessionTests
{
    /// <summary>
    /// BTCUSDT is the symbol the page must be told through onInstrumentChanged once the chart is
    /// ready.
    /// </summary>
    private static readonly TradingViewSymbol Instrument = new("BTCUSDT", "BTC / USDT", "Bybit", 0.5m, ["60"], "acct-1");

    /// <summary>
    /// Native engine mode with a local library path and the temp folder as compilation cache; the
    /// broker is null unless a test passes one.
    /// </summary>
    private static TradingViewChartOptions Options(ITradingViewBroker? broker = null) => new()
    {
        EngineMode = TradingViewEngineMode.Native,
        DocumentUrl = "https://127.0.0.1/tp-v3/index.html",
        NativeLibraryPath = "libsytaza_native_engine.so",
        CompilationCacheDirectory = Path.GetTempPath(),
        InitialSymbol = Instrument,
        Broker = broker,
    };

    private static async Task<(TradingViewChartPresentation Presentation, ContentControl Host)> OpenAsync(
        ITradingViewDatafeed datafeed, ITradingViewBroker? broker = null)
    {
        // The factory is made with ownsRuntime true and a RecordingSink.
        var presentation = new TradingViewChartPresentation(new NativeTradingViewChartSessionFactory(ownsRuntime: true, new RecordingSink()));
        var host = new ContentControl();
        // Attach runs before InitializeAsync, so the session is created with its host already set.
        presentation.Attach(host);
        await presentation.InitializeAsync(Options(broker), datafeed);
        return (presentation, host);
    }

    [AvaloniaFact]
    public async Task A_candle_chart_opens_for_an_instrument_and_receives_history_and_live_bars()
    {
        // Only the first two bars are expected in the history answer; the third, far later bar
        // must be left out.
        var datafeed = new InMemoryDatafeed(new TradingViewBar(60_000, 1, 3, 0.5, 2, 10), new TradingViewBar(120_000, 2, 4, 1, 3, 12),
            new TradingViewBar(999_000_000, 9, 9, 9, 9, 9));
        var (presentation, host) = await OpenAsync(datafeed);
        await using var _ = presentation;
        Assert.Equal(TradingViewChartState.Ready, presentation.State);
        var page = Page.Of(host);
        Assert.Equal("BTCUSDT", page.LastCall("onInstrumentChanged").GetArrayItem(0).GetString());

        // The arguments are symbol, resolution, 0 and 600, and request id "7". The datafeed must
        // see that id as the number 7, with FirstDataRequest true.
        await page.CallDotnetAsync("dotnetBridge", "GetBars", "BTCUSDT", "60", 0, 600, "7");
        var request = Assert.Single(datafeed.Requests);
        Assert.Equal((7L, "BTCUSDT", "60", true), (request.RequestId, request.Symbol, request.Resolution, request.FirstDataRequest));
        var history = page.LastCall("onHistoryResponse");
        Assert.Equal("7", history.GetArrayItem(0).GetString());
        Assert.Equal(2, history.GetArrayItem(1).Count);
        // The second history bar carries the time 120,000 of the second bar given.
        Assert.Equal(120_000, history.GetArrayItem(1).GetArrayItem(1).GetRequiredProperty("time"u8).GetNumber());

        await page.CallDotnetAsync("dotnetBridge", "SubscribeBars", "BTCUSDT", "60", "uid-1");
        // A pushed bar reaches the page as onRealtimeUpdate, tagged with the subscriber uid
        // "uid-1" and its close of 4.
        await datafeed.PushAsync(new TradingViewBar(180_000, 3, 5, 2, 4, 7));
        var live = page.LastCall("onRealtimeUpdate");
        Assert.Equal("uid-1", live.GetArrayItem(0).GetString());
        Assert.Equal(4, live.GetArrayItem(1).GetRequiredProperty("close"u8).GetNumber());

        await page.CallDotnetAsync("dotnetBridge", "UnsubscribeBars", "uid-1");
        // UnsubscribeBars with that uid must reach the datafeed.
        Assert.True(datafeed.Unsubscribed);
    }

    [AvaloniaFact]
    public async Task The_accounts_orders_and_positions_reach_the_chart_and_its_cancel_reaches_the_broker()
    {
        var broker = new InMemoryBroker();
        var (presentation, host) = await OpenAsync(new InMemoryDatafeed(), broker);
        await using var _ = presentation;
        var page = Page.Of(host);

        // Publishing sends the broker's account "Main", its order "order-1" and a position with
        // average price 48,500 to the page.
        await presentation.PublishTradingStateAsync();
        var state = page.LastCall("onTradingStateChanged").GetArrayItem(0);
        Assert.Equal("Main", state.GetRequiredProperty("account"u8).GetRequiredProperty("name"u8).GetString());
        Assert.Equal("order-1", state.GetRequiredProperty("orders"u8).GetArrayItem(0).GetRequiredProperty("id"u8).GetString());
        Assert.Equal(48_500, state.GetRequiredProperty("positions"u8).GetArrayItem(0).GetRequiredProperty("averagePrice"u8).GetNumber());

        // A cancel from the page reaches the broker with the order id. The page gets an
        // "executing" progress call and a result under the same request id "req-1".
        await page.CallDotnetAsync("dotnetBridge", "CancelOrder", "req-1", "order-1");
        Assert.Equal(["order-1"], broker.Canceled);
        Assert.Equal("executing", page.LastCall("onTradingCommandProgress").GetArrayItem(1).GetString());
        var result = page.LastCall("onTradingCommandResult");
        Assert.Equal("req-1", result.GetArrayItem(0).GetString());
        Assert.True(result.GetArrayItem(1).GetRequiredProperty("succeeded"u8).GetBoolean());

        // The page asks for the state again; the broker is told which orders the chart shows.
        await page.CallDotnetAsync("dotnetBridge", "RequestTradingState");
        Assert.Equal(["order-1"], broker.KnownOrderIds!);
        // After the cancel the state shows no orders. The broker was given the ids the chart had
        // shown, here "order-1".
        Assert.Equal(0, page.LastCall("onTradingStateChanged").GetArrayItem(0).GetRequiredProperty("orders"u8).Count);
    }

    [AvaloniaFact]
    public async Task Failing_datafeed_and_broker_calls_reach_the_page_as_errors()
    {
        // Both fakes throw on use, so each call from the page takes its failure path.
        var datafeed = new InMemoryDatafeed { Failure = new InvalidOperationException("No market-data backend is available.") };
        var broker = new InMemoryBroker { Failure = new InvalidOperationException("The exchange refused.") };
        var (presentation, host) = await OpenAsync(datafeed, broker);
        await using var _ = presentation;
        var page = Page.Of(host);

        await page.CallDotnetAsync("dotnetBridge", "GetBars", "BTCUSDT", "60", 0, 600, "8");
        var error = page.LastCall("onHistoryError");
        // A failing history request reaches the page as onHistoryError, keyed by request id "8",
        // with the exception's message as the text.
        Assert.Equal(("8", "No market-data backend is available."), (error.GetArrayItem(0).GetString(), error.GetArrayItem(1).GetString()));

        await page.CallDotnetAsync("dotnetBridge", "CancelOrder", "req-2", "order-1");
        var result = page.LastCall("onTradingCommandResult").GetArrayItem(1);
        Assert.False(result.GetRequiredProperty("succeeded"u8).GetBoolean());
        // A failing cancel comes back as an unsuccessful result carrying the broker's message.
        Assert.Equal("The exchange refused.", result.GetRequiredProperty("message"u8).GetString());
        // Neither failure moves the chart out of Ready.
        Assert.Equal(TradingViewChartState.Ready, presentation.State);
    }

    [AvaloniaFact]
    public async Task Disposing_the_chart_ends_its_datafeed_subscriptions_and_clears_the_host()
    {
        var datafeed = new InMemoryDatafeed();
        var (presentation, host) = await OpenAsync(datafeed);
        await Page.Of(host).CallDotnetAsync("dotnetBridge", "SubscribeBars", "BTCUSDT", "60", "uid-1");

        // Disposed explicitly so the effects can be checked afterwards: the subscription ends, the
        // state is Disposed and the host's content is cleared.
        await presentation.DisposeAsync();

        Assert.True(datafeed.Unsubscribed);
        Assert.Equal(TradingViewChartState.Disposed, presentation.State);
        Assert.Null(host.Content);
    }
}
