/*
 * Drives the spreader bot document from start to finish on two newly loaded simulated accounts,
 * with the perpetual on one as the anchor leg and the spot on the other as the contra leg. The
 * test creates the bot, starts monitoring and places a manual order on the contra leg. A third
 * account then trades the spot so that the bot's spread snapshots reach the chart.
 * RecordingChartSessions takes the chart's place: it returns itself as the line-chart session and
 * queues every point it is given, and the test polls that queue.
 */
using System.Collections.Concurrent;
using Avalonia.Headless.XUnit;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.TradingView;
using MITEVEX.WebService.Models;
using MITEVEX.ViewModels.ViewModels.BotsProto;

namespace MITEVEX.ViewModels.Algos.Tests;

/// <summary>
/// The spreader bot document as the program opens it, over the engine's bot father on two
/// accounts of the simulated exchange.
/// </summary>
[Collection(ProgramCollection.Name)]
public class SpreaderBotDocumentTests(ProgramFixture fixture)
{
    [AvaloniaFact]
    public async Task The_spreader_document_creates_its_bot_places_an_order_on_a_leg_and_charts_the_spread()
    {
        // Each LoadAccount call makes a new account and halts trading on every simulated
        // instrument before the key is loaded.
        var anchorAccount = await fixture.LoadAccount();
        var contraAccount = await fixture.LoadAccount();
        // Single throws unless the account lists exactly one instrument with this exchange symbol.
        // The spreader is given the program's own symbol, SymbolSW.
        string perpetual = anchorAccount.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP").SymbolSW;
        string spot = contraAccount.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT").SymbolSW;

        var document = fixture.Get<SpreaderBotProtoDocumentViewModel>();
        var spreader = document.Content;
        await spreader.InitializeAsync();
        var chart = new RecordingChartSessions();
        // The recording session's InitializeAsync ignores every argument, so these strings have no
        // effect on what this test records.
        await spreader.SpreaderLineChart.AttachChartAsync(chart, "quickjs", Path.GetTempPath());

        // The spreader keeps its own account objects, so each account is matched by its key's
        // UniqueId.
        spreader.SelectedAnchorAccount = spreader.Accounts.Single(a => a.SWExchangeInfo.KeyDTO.UniqueId == anchorAccount.SWExchangeInfo.KeyDTO.UniqueId);
        spreader.SelectedAnchorInstrument = perpetual;
        spreader.SelectedContraAccount = spreader.Accounts.Single(a => a.SWExchangeInfo.KeyDTO.UniqueId == contraAccount.SWExchangeInfo.KeyDTO.UniqueId);
        spreader.SelectedContraInstrument = spot;
        Assert.Contains(perpetual, spreader.AnchorInstruments);
        // Values are set as text, as the form's boxes hold them.
        spreader.QtyBuy = "1000";
        spreader.MinClip = "200";
        spreader.MaxClip = "400";
        await spreader.CreateCommand.ExecuteAsync(null);

        Assert.True(spreader.IsBotCreated);
        var sim = ExchangeName.SimExchange;
        // The legs are listed anchor first, then contra, so index 1 below is the contra leg.
        Assert.Equal([$"Anchor - {sim} - {perpetual}", $"Contra - {sim} - {spot}"], spreader.BotLegDescriptions);
        await spreader.StartMonitoringCommand.ExecuteAsync(null);
        Assert.Equal($"Anchor - {sim} - {perpetual}", spreader.AnchorOrderbookTitle);

        // A manual order on the contra leg goes to that leg's account.
        spreader.SelectedBotLegDescription = spreader.BotLegDescriptions[1];
        // The text size of a one-off order placed by hand on the selected leg.
        spreader.PlaceBotLegOrderSize = "100";
        await spreader.PlaceBotLegOrderCommand.ExecuteAsync(null);
        // The fill must show on the contra account, which shows the order went to that leg's
        // account.
        await ProgramFixture.Eventually(() => contraAccount.GetFills().Any(f => f.SymbolSW == spot), "The leg order did not fill.");

        // The halted books move when someone trades; the bot's spread snapshots reach the chart.
        var other = await fixture.LoadAccount();
        // A small market buy by an unrelated account moves the halted spot book and gives the bot
        // a spread to report.
        await other.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = spot, Quantity = 0.001m });
        await ProgramFixture.Eventually(() => chart.Points.Any(p => p.SpreadBidPriceInBps is not null), "No spread reached the chart.", seconds: 10);
        // The name comes from SetBotAsync: the anchor leg first, then the contra leg.
        Assert.Equal($"{sim} {perpetual} / {sim} {spot}", chart.BotName);

        await spreader.StopCommand.ExecuteAsync(null);
        await spreader.StopAsync();
    }

    /// <summary>
    /// The chart sessions the spreader view hands its charts, recording what they are given.
    /// </summary>
    private sealed class RecordingChartSessions : ISpreaderChartSessionFactory, ISpreaderLineChartSession
    {
        /// <summary>
        /// A ConcurrentQueue lets Eventually read the points while the chart calls add to it,
        /// without a lock.
        /// </summary>
        public ConcurrentQueue<TradingViewSpreaderLinePoint> Points { get; } = new();
        public string? BotName { get; private set; }

        public ISpreaderLineChartSession CreateLineChartSession() => this;
        /// <summary>
        /// Only the line chart is expected. A request for a candle chart throws.
        /// </summary>
        public ISpreadCandleChartSession CreateCandleChartSession() => throw new NotSupportedException();

        /// <summary>
        /// The empty accessors drop any handler, so these events are never raised.
        /// </summary>
        public event EventHandler<TradingViewConsoleMessageEventArgs>? ConsoleMessage { add { } remove { } }
        public event EventHandler<TradingViewJavaScriptExceptionEventArgs>? JavaScriptException { add { } remove { } }

        public Task InitializeAsync(string documentUrl, string nativeLibraryPath, string compilationCacheDirectory, ISpreaderLineChartDataSource dataSource, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public ValueTask ResetAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

        public ValueTask SetBotAsync(string displayName, CancellationToken cancellationToken = default)
        {
            BotName = displayName;
            return ValueTask.CompletedTask;
        }

        public ValueTask SetThemeAsync(string theme, CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
        public ValueTask SetMaxPointsAsync(int maxPoints, CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

        /// <summary>
        /// Appends rather than replaces, and ResetAsync does nothing, so Points keeps every point
        /// ever sent.
        /// </summary>
        public ValueTask SetDataAsync(TradingViewSpreaderLinePoint[] points, CancellationToken cancellationToken = default)
        {
            foreach (var point in points)
                Points.Enqueue(point);
            return ValueTask.CompletedTask;
        }

        public ValueTask AddPointAsync(TradingViewSpreaderLinePoint point, CancellationToken cancellationToken = default)
        {
            Points.Enqueue(point);
            return ValueTask.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
