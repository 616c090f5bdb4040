/*
 * Drives both spreader chart sessions through a headless host. The test plays the page by calling
 * the .NET bridges on the native window, and checks that those calls reach fake bot data sources.
 * It also checks that the session's publish and set methods reach the page, by reading the last
 * recorded JavaScript call of each name. A session must be initialized before Page.Of can find its
 * window. Disposing the candle session empties the host.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MITEVEX.TradingView.Native;

namespace MITEVEX.TradingView.Tests;

/// <summary>
/// The spreader bot's two charts as the program builds them: a presentation over the product's
/// spreader factory, shown in a host, each session fed by its bot's data source.
/// </summary>
public class SpreaderChartSessionTests
{
    /// <summary>
    /// Records each bar request as one formatted string and keeps the live subscriber ids. It
    /// returns no bars itself, since the answers go back through the session's Publish methods.
    /// </summary>
    private sealed class CandleSource : ISpreadCandleChartDataSource
    {
        public List<string> Requests { get; } = [];
        public List<string> Subscribers { get; } = [];

        public ValueTask GetBarsAsync(string requestId, string ticker, string resolution, double from, double to, CancellationToken cancellationToken = default)
        {
            // For example, "req-1", "BTC-ETH", "1", 0 and 60 become "req-1 BTC-ETH 1 0-60",
            // because whole doubles format without decimals.
            Requests.Add($"{requestId} {ticker} {resolution} {from}-{to}");
            return ValueTask.CompletedTask;
        }

        public ValueTask SubscribeBarsAsync(string ticker, string resolution, string subscriberUid, CancellationToken cancellationToken = default)
        {
            Subscribers.Add(subscriberUid);
            return ValueTask.CompletedTask;
        }

        public ValueTask UnsubscribeBarsAsync(string subscriberUid, CancellationToken cancellationToken = default)
        {
            // Removes the first matching id; an unknown id is ignored.
            Subscribers.Remove(subscriberUid);
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Counts how often the page asked for its snapshot.
    /// </summary>
    private sealed class LineSource : ISpreaderLineChartDataSource
    {
        public int Requests { get; private set; }

        public ValueTask RequestDataAsync(CancellationToken cancellationToken = default)
        {
            Requests++;
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Builds a presentation over the native spreader factory, with a sink whose records go
    /// unchecked, and attaches it to a fresh host so its sessions have somewhere to show their
    /// views.
    /// </summary>
    private static (SpreaderChartPresentation Presentation, ContentControl Host) Present()
    {
        var presentation = new SpreaderChartPresentation(new NativeSpreaderChartSessionFactory(new RecordingSink()));
        var host = new ContentControl();
        presentation.Attach(host);
        return (presentation, host);
    }

    [AvaloniaFact]
    public async Task The_spread_candle_chart_asks_its_bot_for_bars_and_shows_what_the_bot_publishes()
    {
        var (presentation, host) = Present();
        var source = new CandleSource();
        var session = presentation.CreateCandleChartSession();
        await session.InitializeAsync("spreadcandles.html", "libsytaza_native_engine.so", Path.GetTempPath(), source);
        var page = Page.Of(host);

        // The page receives onSpreadBotChanged with the display name as its second argument.
        await session.SetBotAsync("bot-1", "BTC spread", 0.5, ["1", "5"], "Dark");
        Assert.Equal("BTC spread", page.LastCall("onSpreadBotChanged").GetArrayItem(1).GetString());

        // Acts as the page asking the bot for bars; the session passes the request to the data
        // source unchanged.
        await page.CallDotnetAsync("dotnetSpreadBridge", "GetBars", "req-1", "BTC-ETH", "1", 0, 60);
        Assert.Equal(["req-1 BTC-ETH 1 0-60"], source.Requests);
        // The reply is matched to the page's request by its id. The fourth bar value comes back as
        // "low", just as the fifth comes back as "close" in the realtime update below.
        await session.PublishHistoryAsync("req-1", [new TradingViewSpreadCandleBar(60_000, 1, 2, 0.5, 1.5)]);
        var history = page.LastCall("onSpreadHistoryResponse");
        Assert.Equal("req-1", history.GetArrayItem(0).GetString());
        Assert.Equal(0.5, history.GetArrayItem(1).GetArrayItem(0).GetRequiredProperty("low"u8).GetNumber());

        // The realtime bar is published to the subscriber id the page registered here.
        await page.CallDotnetAsync("dotnetSpreadBridge", "SubscribeBars", "BTC-ETH", "1", "uid-1");
        await session.PublishRealtimeAsync("uid-1", new TradingViewSpreadCandleBar(120_000, 1.5, 2, 1, 1.75));
        Assert.Equal(1.75, page.LastCall("onSpreadRealtimeUpdate").GetArrayItem(1).GetRequiredProperty("close"u8).GetNumber());
        await page.CallDotnetAsync("dotnetSpreadBridge", "UnsubscribeBars", "uid-1");
        Assert.Empty(source.Subscribers);

        // Disposing the session clears the host's content.
        await session.DisposeAsync();
        Assert.Null(host.Content);
    }

    [AvaloniaFact]
    public async Task The_spreader_line_chart_asks_for_its_snapshot_and_takes_points()
    {
        var (presentation, host) = Present();
        var source = new LineSource();
        // await using disposes the line session when the test ends.
        await using var session = presentation.CreateLineChartSession();
        await session.InitializeAsync("spreaderline.html", "libsytaza_native_engine.so", Path.GetTempPath(), source);
        var page = Page.Of(host);

        await page.CallDotnetAsync("dotnetSpreaderLineChartBridge", "RequestData");
        Assert.Equal(1, source.Requests);
        // Both points arrive as one array in the first argument of onSpreaderLineChartData.
        await session.SetDataAsync([new(1_000, 1.5, 2.5, 3, 4), new(2_000, 1.6, 2.6, 3.1, 4.1)]);
        Assert.Equal(2, page.LastCall("onSpreaderLineChartData").GetArrayItem(0).Count);

        await session.AddPointAsync(new TradingViewSpreaderLinePoint(3_000, 1.7, null, null, null));
        var point = page.LastCall("onSpreaderLineChartPoint").GetArrayItem(0);
        Assert.Equal(1.7, point.GetRequiredProperty("spreadBidPriceInBps"u8).GetNumber());
        // A null field may reach the page either as a missing property or as a JavaScript null;
        // the test accepts both.
        Assert.True(!point.TryGetProperty("spreadOfferPriceInBps"u8, out var offer) || offer.Kind is SytaZa.JavaScript.Interop.JavaScriptBinaryValueKind.Null);

        // The maximum reaches the page as a plain number.
        await session.SetMaxPointsAsync(500);
        Assert.Equal(500, page.LastCall("onSpreaderLineChartMaxPointsChanged").GetArrayItem(0).GetNumber());
    }
}
