/*
 * Serves spread candles from an attached bot to a chart session. The host creates the session
 * through AttachChartAsync, which hands it a SpreadChartBridge as its data source. AttachBotAsync
 * and PushBotAsync then announce the bot's guid, name, price scale, resolutions and theme. The
 * session asks the bridge for history through GetBarsAsync, which filters the bot's candle lists,
 * and registers realtime listeners through SubscribeBars; OnSpreadCandleAsync forwards each new
 * candle to matching listeners through DispatchCandleAsync. _chartGate lets only one of start-up
 * and StopAsync run at a time, and _chartLifetimeCancellation lets StopAsync abort a pending
 * start-up.
 */
using System.Collections.Concurrent;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.TradingView;
using MITEVEX.ViewModels.Services;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

/// <summary>
/// Hosts a TradingView Datafeed chart that serves spread candles (OFFER/BID) from an <see cref="ISpreaderBot"/>.
/// The embedding application supplies the disposable chart session; this ViewModel bridges the candle data
/// and exposes the chart state through <see cref="IsChartLoaded"/>, <see cref="ChartError"/> and
/// <see cref="ChartErrorText"/>.
/// </summary>
public partial class SpreadCandleChartViewModel : ViewModelBase
{
    private const string ChartUrl = "https://tv.charting-host.example/spreader/spreadcandles.html";
    /// <summary>
    /// Order in which resolutions are offered to the chart; GetSupportedResolutionsForTradingView
    /// keeps only the entries that also appear as values in IntervalToResolutionMap.
    /// </summary>
    private static readonly string[] ResolutionDisplayOrder = ["1S", "1", "10"];
    /// <summary>
    /// Intervals the chart can show, with their resolution strings; TryMapResolutionToInterval does
    /// the reverse mapping with its own switch, so the two must be kept in step.
    /// </summary>
    private static readonly Dictionary<Interval, string> IntervalToResolutionMap = new()
    {
        [Interval.S1] = "1S",
        [Interval.M1] = "1",
        [Interval.M10] = "10"
    };
    /// <summary>
    /// Sent to the session as the bot's price scale in PushBotAsync.
    /// </summary>
    private const int SpreadPriceScale = 100;
    /// <summary>
    /// Side tokens accepted as the third ticker part; in GetBarsAsync OFFER selects candle series
    /// index 0 and BID selects index 1.
    /// </summary>
    private const string OfferSide = "OFFER";
    private const string BidSide = "BID";
    /// <summary>
    /// Data source handed to the current session; OnSpreadCandleAsync reads it, and
    /// DisposeChartSessionAsync clears it.
    /// </summary>
    private SpreadChartBridge? _bridge;
    /// <summary>
    /// Lets only one AttachChartAsync or StopAsync body run at a time.
    /// </summary>
    private readonly SemaphoreSlim _chartGate = new(1, 1);
    /// <summary>
    /// Cancelled by StopAsync and never recreated, so after a stop any later AttachChartAsync is
    /// cancelled while it waits for the gate.
    /// </summary>
    private readonly CancellationTokenSource _chartLifetimeCancellation = new();
    private ISpreadCandleChartSession? _session;
    private ISpreaderBot? _bot;
    /// <summary>
    /// Guid that candles and tickers are compared against; it keeps its default until
    /// AttachBotAsync runs, and StopAsync does not reset it.
    /// </summary>
    private Guid _botGuid;
    private string _displayName = "Spread";
    private bool _isDarkTheme;

    [ObservableProperty]
    public partial bool IsChartLoaded { get; set; }

    [ObservableProperty]
    public partial bool HasBot { get; private set; }

    [ObservableProperty]
    public partial bool ChartError { get; private set; }

    [ObservableProperty]
    public partial string? ChartErrorText { get; set; } = "The spread candle chart failed to start.";

    /// <summary>
    /// Reads the current theme once and subscribes to settings changes; StopAsync unsubscribes the
    /// same handler.
    /// </summary>
    public SpreadCandleChartViewModel()
    {
        UISettingsDTO uiSettings = DesktopServices.UISettingsService.GetUISettingsClone();
        _isDarkTheme = uiSettings.DarkTheme;
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Self, OnUISettingsChanged);
    }

    public Task InitializeAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Boots the chart. The embedding application supplies the disposable session implementation;
    /// this method owns platform-neutral lifecycling and ViewModel state transitions.
    /// </summary>
    public async Task AttachChartAsync(
        ISpreaderChartSessionFactory sessionFactory,
        string? nativeLibraryPath,
        string? compilationCacheDirectory,
        CancellationToken cancellationToken = default)
    {
        // Either the caller's token or StopAsync cancels both the gate wait and the session
        // start-up; the linked source is disposed in the finally block.
        CancellationTokenSource linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            _chartLifetimeCancellation.Token,
            cancellationToken);
        await _chartGate.WaitAsync(linkedCancellation.Token);
        try
        {
            // Rechecks after the gate is acquired, so a cancellation that lands just then stops
            // the start-up, and the finally block still releases the gate.
            linkedCancellation.Token.ThrowIfCancellationRequested();

            _bridge = new SpreadChartBridge(this);

            // The bridge is created first because the session needs it as its data source.
            _session = sessionFactory.CreateCandleChartSession();
            // Only sessions that expose diagnostics get the handler.
            if (_session is ITradingViewDiagnosticsSource diagnostics)
                diagnostics.Diagnostic += OnChartDiagnostic;
            // The view is marked loaded before the session finishes initializing.
            IsChartLoaded = true;
            ChartError = false;
            ChartErrorText = string.Empty;

            await _session.InitializeAsync(ChartUrl, nativeLibraryPath!, compilationCacheDirectory!, _bridge, linkedCancellation.Token);
            // Delivers a bot that AttachBotAsync stored before any session existed, when its own
            // push was skipped.
            await PushBotAsync();
        }
        finally
        {
            _chartGate.Release();
            linkedCancellation.Dispose();
        }
    }

    /// <summary>
    /// Terminal diagnostics move the view into the error state on the dispatcher; the sender check
    /// drops events from a session that has since been replaced or cleared.
    /// </summary>
    private void OnChartDiagnostic(object? sender, TradingViewDiagnosticEventArgs diagnostic)
    {
        if (!diagnostic.IsTerminal)
        {
            return;
        }

        PlatformServices.Dispatcher.Post(() =>
        {
            if (sender != _session)
            {
                return;
            }

            IsChartLoaded = false;
            ChartErrorText = "The chart runtime failed. See Logs for details.";
            ChartError = true;
        });
    }

    /// <summary>Reports a failure to create the host-side disposable chart session.</summary>
    public void ReportChartStartupError(Exception error)
    {
        // The message shows the standard start-up failure text with the exception message on the
        // next line.
        IsChartLoaded = false;
        ChartErrorText = $"The spread candle chart failed to start.{Environment.NewLine}{error.Message}";
        ChartError = true;
        GlobalServices.Logger.Error_UI(error, nameof(ReportChartStartupError));
    }

    /// <summary>
    /// Attaches (or replaces) the <see cref="ISpreaderBot"/> whose spread candles should be
    /// served to the chart, and pushes its identity + supported resolutions through to the chart.
    /// </summary>
    public async Task AttachBotAsync(ISpreaderBot bot, string displayName)
    {

        // Failures are logged rather than passed to the caller.
        try
        {
            _bot = bot;
            // OnSpreadCandleAsync and the bridge compare against this cached guid.
            _botGuid = bot.GetBotGuid();
            // Blank or whitespace names fall back to "Spread".
            _displayName = string.IsNullOrWhiteSpace(displayName) ? "Spread" : displayName;
            // HasBot is set through the dispatcher, while the other fields are set on the calling
            // thread.
            PlatformServices.Dispatcher.Post(() => HasBot = true);

            // Without a session this does nothing, and AttachChartAsync pushes the bot later.
            await PushBotAsync();
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(AttachBotAsync));
        }
    }

    /// <summary>
    /// Pushes a newly published spread candle to the chart.
    /// No-ops while no chart is attached or the candle belongs to a different bot.
    /// </summary>
    public Task OnSpreadCandleAsync(SpreadCandleDTOExtended candle)
    {
        // Reads the field once, so a concurrent disposal cannot clear it between the check and the
        // call.
        SpreadChartBridge? bridge = _bridge;
        // Candles for another bot, or candles that arrive before a chart is attached, are dropped.
        if (candle.BotGuid != _botGuid || bridge is null)
        {
            return Task.CompletedTask;
        }

        return bridge.DispatchCandleAsync(candle);
    }

    /// <summary>
    /// Tells the TradingView Datafeed runtime that existing realtime subscriptions need to be reset.
    /// </summary>
    public async Task NotifySubscriptionsInvalidatedAsync()
    {
        // Session errors are logged, not rethrown; without a session nothing happens.
        try
        {
            if (_session is not null)
            {
                await _session.InvalidateSubscriptionsAsync();
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(NotifySubscriptionsInvalidatedAsync));
        }
    }

    /// <summary>
    /// Cancels pending chart start-up, stops following the UI settings, releases the bot reference
    /// and disposes the chart session.
    /// </summary>
    public async Task StopAsync()
    {
        // Cancelling first lets an AttachChartAsync that is waiting for the gate, or initializing
        // with the linked token, end early before this method waits for the gate.
        _chartLifetimeCancellation.Cancel();
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnUISettingsChanged);

        await _chartGate.WaitAsync();
        try
        {
            // With the bot cleared, PushBotAsync does nothing and GetBarsAsync answers with an
            // error.
            _bot = null;
            await DisposeChartSessionAsync();
        }
        finally
        {
            _chartGate.Release();
        }
    }

    /// <summary>
    /// Does nothing until both a bot and a session exist; it is called from both AttachChartAsync
    /// and AttachBotAsync, so whichever of them runs second delivers the bot.
    /// </summary>
    private async Task PushBotAsync()
    {
        if (_bot is null || _session is null)
        {
            return;
        }

        // With the current tables this yields ["1S", "1", "10"].
        List<string> supportedResolutions = GetSupportedResolutionsForTradingView();
        await _session.SetBotAsync(
            _botGuid.ToString(),
            _displayName,
            SpreadPriceScale,
            supportedResolutions.ToArray(),
            _isDarkTheme ? "Dark" : "Light");
    }

    private async Task PushThemeAsync()
    {
        if (_session is not null)
        {
            await _session.SetThemeAsync(_isDarkTheme ? "Dark" : "Light");
        }
    }

    /// <summary>
    /// Fields are cleared before any await, so OnSpreadCandleAsync, PushBotAsync and the bridge's
    /// notify helpers find no session while disposal runs.
    /// </summary>
    private async Task DisposeChartSessionAsync()
    {
        ISpreadCandleChartSession? session = _session;
        SpreadChartBridge? bridge = _bridge;
        _session = null;
        _bridge = null;
        IsChartLoaded = false;

        if (session is not null)
        {
            await session.DisposeAsync();
        }

        if (bridge is not null)
        {
            // Subscriptions are cleared only after the session has been disposed.
            await bridge.UnsubscribeAllAsync();
        }
    }

    private async Task OnUISettingsChanged(UISettingsDTO uiSettings)
    {
        try
        {
            // Only a change of the dark-theme flag is pushed; other settings changes are ignored.
            if (_isDarkTheme == uiSettings.DarkTheme)
            {
                return;
            }

            _isDarkTheme = uiSettings.DarkTheme;
            await PushThemeAsync();
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(OnUISettingsChanged));
        }
    }

    /// <summary>
    /// Example: each of "1S", "1" and "10" is a map value, so all three are kept in display order;
    /// an entry with no map value would be left out.
    /// </summary>
    private static List<string> GetSupportedResolutionsForTradingView() =>
        [.. ResolutionDisplayOrder.Where(IntervalToResolutionMap.Values.ToHashSet().Contains)];

    /// <summary>
    /// Input is trimmed and upper-cased, so " 1s " maps to S1; null becomes empty and fails.
    /// </summary>
    private static bool TryMapResolutionToInterval(
        string? resolution,
        out Interval interval)
    {
        switch ((resolution ?? string.Empty).Trim().ToUpperInvariant())
        {
            case "1S":
                interval = Interval.S1;
                return true;
            case "1":
                interval = Interval.M1;
                return true;
            case "10":
                interval = Interval.M10;
                return true;
            default:
                interval = default;
                return false;
        }
    }

    /// <summary>
    /// Parses a tab ticker of the form "sp:{botGuid}:{OFFER|BID}".
    /// </summary>
    private static bool TryParseTicker(string ticker, out Guid botGuid, out string side)
    {
        botGuid = Guid.Empty;
        side = string.Empty;

        if (string.IsNullOrWhiteSpace(ticker))
        {
            return false;
        }

        // Example: "sp:<guid>:bid" splits into three parts; the first part is not checked, and
        // "bid" is upper-cased to BID.
        string[] parts = ticker.Split(':');
        if (parts.Length != 3)
        {
            return false;
        }

        // On failure botGuid holds the default value that TryParse wrote.
        if (!Guid.TryParse(parts[1], out botGuid))
        {
            return false;
        }

        side = parts[2].Trim().ToUpperInvariant();
        return side is OfferSide or BidSide;
    }

    private static long ToUnixTimeMillisecondsUtc(DateTime dateTime)
    {
        // Values of unspecified kind are taken as already UTC rather than converted.
        DateTime utcDateTime = dateTime.Kind switch
        {
            DateTimeKind.Utc => dateTime,
            DateTimeKind.Local => dateTime.ToUniversalTime(),
            _ => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)
        };

        // Example: one second after the Unix epoch gives 1000.
        return new DateTimeOffset(utcDateTime).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// The data source the session calls into: it answers history requests from the bot's candle
    /// lists and records the realtime subscriptions that DispatchCandleAsync serves. It reads the
    /// parent's bot, guid and session fields directly.
    /// </summary>
    public class SpreadChartBridge(SpreadCandleChartViewModel parent) : ISpreadCandleChartDataSource
    {
        /// <summary>
        /// Keyed by subscriber uid; subscribing the same uid again replaces its entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, SpreadSeriesSubscription> _subscriptions = new();

        public async ValueTask GetBarsAsync(
            string requestId,
            string ticker,
            string resolution,
            double from,
            double to,
            CancellationToken cancellationToken = default)
        {
            // While a session exists, each request gets one answer, either bars or an error
            // message; cancellation is the only exception.
            try
            {
                ISpreaderBot? bot = parent._bot;
                if (bot is null)
                {
                    await NotifyHistoryErrorAsync(requestId, "No bot attached to the spread chart");
                    return;
                }

                if (!TryParseTicker(ticker, out Guid botGuid, out string side))
                {
                    await NotifyHistoryErrorAsync(requestId, $"Could not parse spread ticker '{ticker}'");
                    return;
                }

                // A ticker for another bot gets an empty bar list rather than an error.
                if (botGuid != parent._botGuid)
                {
                    await NotifyHistoryResponseAsync(requestId, []);
                    return;
                }

                if (!TryMapResolutionToInterval(resolution, out Interval interval))
                {
                    await NotifyHistoryErrorAsync(requestId, $"Resolution '{resolution}' is not supported for spread candles");
                    return;
                }

                // from and to are Unix seconds, and the cast truncates any fraction, so 1.9
                // becomes 1.
                DateTime fromUtc = DateTimeOffset.FromUnixTimeSeconds((long)from).UtcDateTime;
                DateTime toUtc = DateTimeOffset.FromUnixTimeSeconds((long)to).UtcDateTime;

                List<List<SpreadCandleDTO>> candleSeries = bot.GetCandles(interval);
                int sideIndex = side == OfferSide ? 0 : 1;
                // A missing series yields no bars instead of an index error.
                List<SpreadCandleDTO> candles = candleSeries.Count > sideIndex ? candleSeries[sideIndex] : [];

                // Both range ends are inclusive; bars are sorted by start time, and times are sent
                // in milliseconds.
                TradingViewSpreadCandleBar[] bars = candles
                    .Where(c => c.StartDateTimeUTC >= fromUtc && c.StartDateTimeUTC <= toUtc)
                    .OrderBy(c => c.StartDateTimeUTC)
                    .Select(c => new TradingViewSpreadCandleBar(
                        ToUnixTimeMillisecondsUtc(c.StartDateTimeUTC),
                        (double)c.Open,
                        (double)c.High,
                        (double)c.Low,
                        (double)c.Close))
                    .ToArray();

                await NotifyHistoryResponseAsync(requestId, bars);
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller instead of being reported as a history error.
                throw;
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex, nameof(GetBarsAsync));
                await NotifyHistoryErrorAsync(requestId, ex.Message);
            }
        }

        /// <summary>
        /// The subscription stores the guid from the ticker, so it may name a bot other than the
        /// attached one; such a subscription matches no candles that OnSpreadCandleAsync passes on.
        /// </summary>
        public void SubscribeBars(string ticker, string resolution, string subscriberUid)
        {
            GlobalServices.Logger.Info($"Subscribing spread bars for {subscriberUid} ticker: {ticker} resolution: {resolution}");

            // Blank uids are dropped after logging.
            if (string.IsNullOrWhiteSpace(subscriberUid))
            {
                return;
            }

            if (!TryParseTicker(ticker, out Guid botGuid, out string side))
            {
                GlobalServices.Logger.Error($"Could not parse spread ticker '{ticker}' when subscribing bars");
                return;
            }

            if (!TryMapResolutionToInterval(resolution, out Interval interval))
            {
                GlobalServices.Logger.Error($"Resolution '{resolution}' is not supported for spread candles");
                return;
            }

            // Maps the validated side string to the enum that DispatchCandleAsync compares with
            // candle.Side.
            SpreadSide spreadSide = side == OfferSide ? SpreadSide.Offer : SpreadSide.Bid;
            _subscriptions[subscriberUid] = new SpreadSeriesSubscription(
                botGuid,
                interval,
                spreadSide);
        }

        public void UnsubscribeBars(string subscriberUid)
        {
            GlobalServices.Logger.Info($"Unsubscribing spread bars for {subscriberUid}");
            // Unknown uids are ignored.
            _subscriptions.TryRemove(subscriberUid, out _);
        }

        public ValueTask SubscribeBarsAsync(
            string ticker,
            string resolution,
            string subscriberUid,
            CancellationToken cancellationToken = default)
        {
            // The cancellation token is not used.
            SubscribeBars(ticker, resolution, subscriberUid);
            return ValueTask.CompletedTask;
        }

        public ValueTask UnsubscribeBarsAsync(
            string subscriberUid,
            CancellationToken cancellationToken = default)
        {
            UnsubscribeBars(subscriberUid);
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Called from DisposeChartSessionAsync after the session is disposed.
        /// </summary>
        public Task UnsubscribeAllAsync()
        {
            _subscriptions.Clear();
            return Task.CompletedTask;
        }

        internal async Task DispatchCandleAsync(SpreadCandleDTOExtended candle)
        {
            try
            {
                // Matching uids are copied to a list first, so subscriptions that change during
                // the awaits below do not alter this loop.
                List<string> matchingSubscribers = _subscriptions
                    .Where(kvp =>
                        kvp.Value.BotGuid == candle.BotGuid &&
                        kvp.Value.Interval == candle.Interval &&
                        kvp.Value.Side == candle.Side)
                    .Select(kvp => kvp.Key)
                    .ToList();

                if (matchingSubscribers.Count is 0)
                {
                    return;
                }
                    
                TradingViewSpreadCandleBar bar = new(
                    ToUnixTimeMillisecondsUtc(candle.StartDateTimeUTC),
                    (double)candle.Open,
                    (double)candle.High,
                    (double)candle.Low,
                    (double)candle.Close);

                foreach (string subscriberUid in matchingSubscribers)
                {
                    // The session is read again for each subscriber, so publishing stops once
                    // disposal clears it.
                    if (parent._session is not null)
                    {
                        await parent._session.PublishRealtimeAsync(subscriberUid, bar);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged as a warning and not rethrown, so one failed publish skips the
                // remaining subscribers for this candle.
                GlobalServices.Logger.LogWarningMessageOnce($"There was an error updating the spread candles for bot {candle.BotGuid}. Message: {ex.Message}");
            }
        }

        private async Task NotifyHistoryResponseAsync(
            string requestId,
            TradingViewSpreadCandleBar[] bars)
        {
            // Both notify helpers send nothing once the session has been cleared.
            if (parent._session is null)
            {
                return;
            }

            await parent._session.PublishHistoryAsync(requestId, bars);
        }

        private async Task NotifyHistoryErrorAsync(string requestId, string message)
        {
            if (parent._session is not null)
            {
                await parent._session.PublishHistoryErrorAsync(requestId, message);
            }
        }

        /// <summary>
        /// Filter for one realtime listener; a candle is sent only when all three fields match.
        /// </summary>
        private sealed record SpreadSeriesSubscription(Guid BotGuid, Interval Interval, SpreadSide Side);
    }
}
