/*
 * Runs a two-leg spread trading bot. Each orderbook snapshot from either leg is combined with the
 * latest book of the other leg into a spread orderbook. That spread book is fanned out through
 * buffers to subscribers, to six candle series and to the bot feedback. When the bot is running,
 * each snapshot then decides, in a fixed priority, whether to rebalance, place final orders or
 * take the spread at market on both legs. Leg feedback comes back through
 * BotLegFeedBackUpdatedInternal, which aggregates both legs into the feedback the trading path
 * reads. Create must run before any start method because it builds the legs, and Validate gates
 * both Create and parameter edits.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Algos.Bots.Models;
using MITEVEX.Engine.Algos.Bots.Spreader.Legs;
using MITEVEX.Engine.Algos.Bots.Spreader.Models;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.DTO.Algo.Bots.Legs;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;
using MITEVEX.Models.DTO.Algo.Bots.Spreader.Legs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.Algos.Bots.Spreader;

public class SpreaderBot : Bot, ISpreaderBot
{
    #region Fields and Properties

    /// <summary>
    /// Every access casts the base feedback object. The constructor and
    /// ConstructBotFromSerialisedFileContents both assign a SpreaderBotFeedback, so the cast holds
    /// for bots built through either path.
    /// </summary>
    protected SpreaderBotFeedback _spreaderBotFeedback
                        => (SpreaderBotFeedback)_botFeedback;

    /// <summary>
    /// Every access casts the stored base parameters. Create and TryEditParams only store a DTO
    /// after Validate has passed, and Validate throws for a non-spreader DTO once its structural
    /// checks succeed.
    /// </summary>
    internal SpreaderBotParametersDTO SpreaderBotParameters
        => (SpreaderBotParametersDTO)_botParameters;

    /// <summary>
    /// Stamped when a market order cannot be built, is rejected or is unsupported.
    /// OnOrderbookSnapshot blocks all trading until UnsuccesfulOrderLockoutSeconds after this time.
    /// The MinValue start means there is no lockout before the first failure.
    /// </summary>
    private DateTime _lastUnsuccesfulOrderUTC = DateTime.MinValue;
    /// <summary>
    /// Stamped just before each leg.PlaceOrder call. It drives the OrderLockoutSeconds gate in
    /// OnOrderbookSnapshot and the ImbalanceRectificationSeconds window in
    /// ManageImbalanceOrWaitABit.
    /// </summary>
    private DateTime _lastTimePlacedOrders = DateTime.MinValue;
    /// <summary>
    /// Per-side lockout stamps. BuyTakerTaker and SellTakerTaker set them when usable power is
    /// below MinClipQuantityUserCurrency and a total quantity target exists for that side. That
    /// side is then skipped for InsufficientBalanceLockoutSeconds.
    /// </summary>
    private DateTime _lastInsufficientBalanceToBuySpreadUTC = DateTime.MinValue;
    private DateTime _lastInsufficientBalanceToSellSpreadUTC = DateTime.MinValue;
    /// <summary>
    /// Usable trading power is this factor times the smaller of the two legs' relevant powers.
    /// Example: a selling power of 10,000 and a buying power of 5,000 give 0.98 × 5,000 = 4,900.
    /// </summary>
    private decimal _tradingPowerAdjustmentFactor = new decimal(98) / new decimal(100);
    /// <summary>
    /// Half-width of the no-trade window around both the next and previous funding times of either
    /// leg, applied only when DontTradeCloseToPerpsFundingTime is set.
    /// </summary>
    private int _lockoutSecondsAroundFundingTime = 60;

    private AnchorLeg _anchorLeg;
    private ContraLeg _contraLeg;

    /// <summary>
    /// Latest spread book. It is written only inside the orderbook semaphore in
    /// OnOrderbookSnapshot.
    /// </summary>
    private SpreadOrderbookSnapshot _spreadOrderbookSnapshot;
    /// <summary>
    /// Feeds DispatchSpreadOrderbookSnapshot, which pushes spread books to the external snapshot
    /// subscribers.
    /// </summary>
    protected SWBuffer<SpreadOrderbookSnapshot> _spreadOrderbookSnapshotNotificationBuffer;
    /// <summary>
    /// Feeds UpdateSpreaderBotFeedbackFromSpreadOrderBookSnapshotAndNotifyIfNeeded with every
    /// spread book produced in OnOrderbookSnapshot.
    /// </summary>
    private SWBuffer<SpreadOrderbookSnapshot> _updateSpreaderBotFeedbackFromSpreadOrderBookSnapshot;

    /// <summary>
    /// Snapshot-driven and timer-driven candle work share this single buffer and its single
    /// handler, ProcessCandleWorkItem, so both kinds reach the candle series through the same path.
    /// </summary>
    private SWBuffer<CandleWorkItem> _candleWorkBuffer;

    /// <summary>
    /// Carries the per-candle notifications produced by the series to DispatchSpreadCandles.
    /// </summary>
    protected SWBuffer<SpreadCandleDTOExtended> _spreadCandleNotificationBuffer;

    /// <summary>
    /// A null Snapshot marks a timer pump item, whose time is the clock time at the tick. A
    /// snapshot item takes its time from the snapshot itself.
    /// </summary>
    private readonly record struct CandleWorkItem(
        SpreadOrderbookSnapshot? Snapshot,
        DateTime DateTimeUTC
    )
    {
        public static CandleWorkItem FromSnapshot(SpreadOrderbookSnapshot snapshot)
            => new(snapshot, snapshot.DateTimeUTC);

        public static CandleWorkItem FromTimer(DateTime dateTimeUTC)
            => new(null, dateTimeUTC);
    }

    /// <summary>
    /// Used with WaitAsync(0), so a snapshot arriving while another is still in the trading path is
    /// dropped rather than queued. The next snapshot recomputes from the latest books of both legs
    /// anyway.
    /// </summary>
    private SemaphoreSlim _orderbookSemaphore = new(1, 1);
    /// <summary>
    /// Serialises the three writers of the spreader feedback: the spread-book update, the
    /// leg-feedback aggregation and the parameter copy.
    /// </summary>
    private SemaphoreSlim _botFeedbackSemaphore = new(1, 1);

    /// <summary>
    /// Adding the same delegate twice keeps one entry. Subscribe then returns false for the second
    /// add.
    /// </summary>
    private ConcurrentHashSet<Func<SpreadOrderbookSnapshot, Task>> _spreadOrderbookSnapshotSubscribers = new();
    private ConcurrentHashSet<Func<SpreadCandleDTOExtended, Task>> _spreadCandlesSubscribers = new();

    /// <summary>
    /// Caps each series' queue. It also caps how many filler candles a long gap can create.
    /// </summary>
    private const int MaxCandlesCount = 300;
    /// <summary>
    /// Delay of the one-shot candle pump timer. CandlePumpTimerTick re-arms it with the same delay
    /// after every tick.
    /// </summary>
    private const int CandlePumpIntervalMilliseconds = 250;

    /// <summary>
    /// One series per side (bid and offer) per interval (one second, one minute, ten minutes), six
    /// in all. All are fed with the same times.
    /// </summary>
    private readonly SpreadCandleSeries _oneSecondBidCandles;
    private readonly SpreadCandleSeries _oneSecondOfferCandles;
    private readonly SpreadCandleSeries _oneMinuteBidCandles;
    private readonly SpreadCandleSeries _oneMinuteOfferCandles;
    private readonly SpreadCandleSeries _tenMinuteBidCandles;
    private readonly SpreadCandleSeries _tenMinuteOfferCandles;

    private readonly Timer _candlePumpTimer;

    /// <summary>
    /// Holds a rolling window of candles for one side and one interval. Apply moves the current
    /// candle forward in time and fills skipped intervals with flat candles at the last close. It
    /// returns the candles whose state changed since they were last reported.
    /// </summary>
    internal sealed class SpreadCandleSeries
    {
        private readonly Interval _interval;
        private readonly SpreadSide _side;
        private readonly Guid _botGuid;
        private readonly int _maxCandlesCount;
        /// <summary>
        /// Tick length of one candle, derived from the interval by GetIntervalTicks. It is used
        /// both to bucket times and to step from one candle to the next.
        /// </summary>
        private readonly long _intervalTicks;

        /// <summary>
        /// Holds every kept candle including the current one. CreateCandle enqueues a candle as
        /// soon as it is opened, and later updates mutate that same object in place.
        /// </summary>
        private readonly ConcurrentQueue<Engine.Models.Public.SpreadCandle> _candles = new();

        /// <summary>
        /// Stays null until the first Apply that carries a price. Until then, timer-only calls
        /// produce nothing.
        /// </summary>
        private Engine.Models.Public.SpreadCandle? _currentCandle;

        internal SpreadCandleSeries(
            Interval interval,
            SpreadSide side,
            Guid botGuid,
            int maxCandlesCount
        )
        {
            _interval = interval;
            _side = side;
            _botGuid = botGuid;

            // Zero or negative would break both the trim loop and the gap restart arithmetic, so
            // it is rejected at construction.
            if (maxCandlesCount <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxCandlesCount));

            _maxCandlesCount = maxCandlesCount;
            // Intervals other than the three mapped ones throw here, before any candle exists.
            _intervalTicks = GetIntervalTicks(interval);
        }

        /// <summary>
        /// A null price means a time-only pump that only rolls candles forward. The symbol is
        /// required only when the very first candle is opened. The returned list can be empty.
        /// </summary>
        internal IReadOnlyList<SpreadCandleDTOExtended> Apply(
            DateTime dateTimeUTC,
            decimal? price,
            string? symbolSW
        )
        {
            var notifications = new List<SpreadCandleDTOExtended>();
            // The bucket start this update belongs to. It is obtained by trimming the time to the
            // interval's tick length and is compared with the current candle's start.
            var currentStart = dateTimeUTC.Trim(_intervalTicks);

            if (_currentCandle is null)
            {
                // A pump before any price has been seen has no close to carry forward, so nothing
                // is created.
                if (price is null)
                    return notifications;

                if (string.IsNullOrWhiteSpace(symbolSW))
                    throw new ArgumentException("A spread symbol is required when creating the first candle.", nameof(symbolSW));

                _currentCandle = CreateCandle(symbolSW, currentStart, price.Value);
                // A first candle is reported at once if it is flagged dirty. Trimming keeps the
                // queue within the cap.
                CaptureIfDirty(_currentCandle, notifications);
                TrimQueue();

                return notifications;
            }

            // An update for an older bucket than the current candle would move the series
            // backwards. It is dropped and an empty list is returned.
            if (currentStart < _currentCandle.StartDateTimeUTC)
                // Late/stale update. Ignore it to preserve a monotonic current candle.
                return notifications;

            // Whole intervals between the current candle and the new bucket. Example: a one-second
            // series with the current candle at 12:00:00 and an update at 12:00:03.4 gives 3.
            var missingCandles = (currentStart.Ticks - _currentCandle.StartDateTimeUTC.Ticks) / _intervalTicks;

            // For gaps longer than the cap, the current candle is finalised and the series
            // restarts max − 1 intervals before the new bucket. With 300 and a one-minute series,
            // a 1,000-minute gap restarts 299 minutes back. The loop below then adds 299 candles,
            // so the gap yields at most 300 candles rather than 1,000.
            if (missingCandles > _maxCandlesCount)
            {
                var continuingPrice = _currentCandle.Close;
                var currentSymbol = _currentCandle.SymbolSW;

                _currentCandle.Final = true;
                CaptureIfDirty(_currentCandle, notifications);

                // The offset is computed in long arithmetic, so (max − 1) × ticks cannot overflow
                // int even for ten-minute candles.
                var restartStart = currentStart.AddTicks(-(_maxCandlesCount - 1L) * _intervalTicks);
                _currentCandle = CreateCandle(currentSymbol, restartStart, continuingPrice);
            }

            // Each skipped interval is finalised and reported. A flat candle at the previous close
            // then opens for the next interval. Example: close 12.5 at 12:00:00 and an update at
            // 12:00:03 finalise 12:00:00, 12:00:01 and 12:00:02, then leave 12:00:03 open at 12.5
            // before the price is applied.
            while (_currentCandle.StartDateTimeUTC < currentStart)
            {
                var continuingPrice = _currentCandle.Close;
                var nextStart = _currentCandle.StartDateTimeUTC.AddTicks(_intervalTicks);

                _currentCandle.Final = true;
                CaptureIfDirty(_currentCandle, notifications);

                _currentCandle = CreateCandle(_currentCandle.SymbolSW, nextStart, continuingPrice);
            }

            // Only priced calls touch OHLC. Pump calls stop after rolling, so the current candle
            // keeps its close.
            if (price is not null)
                UpdateCandle(_currentCandle, price.Value);

            // The current candle is reported again if the update changed it. The queue is then cut
            // back to the cap, oldest first.
            CaptureIfDirty(_currentCandle, notifications);
            TrimQueue();

            return notifications;
        }

        /// <summary>
        /// Snapshot of every kept candle in queue order (oldest first), including the current
        /// unfinished one, converted to DTOs.
        /// </summary>
        internal List<SpreadCandleDTO> GetCandles()
            => _candles
                .Select(x => x.GetDTO())
                .ToList();

        /// <summary>
        /// Opens a candle with open, high, low and close all at the given price. It is enqueued
        /// immediately so GetCandles sees it before it closes.
        /// </summary>
        private Engine.Models.Public.SpreadCandle CreateCandle(
            string symbolSW,
            DateTime startDateTimeUTC,
            decimal price
        )
        {
            var candle = new Engine.Models.Public.SpreadCandle
            {
                SymbolSW = symbolSW,
                Interval = _interval,
                StartDateTimeUTC = startDateTimeUTC,
                Open = price,
                High = price,
                Low = price,
                Close = price
            };

            _candles.Enqueue(candle);

            return candle;
        }

        /// <summary>
        /// Close always moves to the new price. High and low only widen. Example: a candle at
        /// 10/10/10/10 updated with 12 then 9 ends at high 12, low 9, close 9.
        /// </summary>
        private static void UpdateCandle(
            Engine.Models.Public.SpreadCandle candle,
            decimal price
        )
        {
            candle.Close = price;

            if (candle.High < price)
                candle.High = price;

            if (candle.Low > price)
                candle.Low = price;
        }

        /// <summary>
        /// Wraps the candle DTO with this series' side, interval and bot guid. It then clears the
        /// dirty flag so an unchanged candle is not reported again on the next Apply.
        /// </summary>
        private void CaptureIfDirty(
            Engine.Models.Public.SpreadCandle candle,
            ICollection<SpreadCandleDTOExtended> notifications
        )
        {
            if (!candle.IsDirty)
                return;

            notifications.Add(
                new SpreadCandleDTOExtended(
                    candle.GetDTO(),
                    _side,
                    _interval,
                    _botGuid
                )
            );

            candle.IsDirty = false;
        }

        /// <summary>
        /// Drops the oldest candles until the count is within the cap. The current candle is the
        /// newest, so it is never the one removed.
        /// </summary>
        private void TrimQueue()
        {
            while (_candles.Count > _maxCandlesCount)
            {
                // Intentionally discard the dequeued value.
                _candles.TryDequeue(out _);
            }
        }

        /// <summary>
        /// Maps the three supported intervals to tick lengths. Any other value throws, which the
        /// constructor relies on.
        /// </summary>
        private static long GetIntervalTicks(Interval interval)
            => interval switch
            {
                Interval.OneSecond => TimeSpan.FromSeconds(1).Ticks,
                Interval.OneMinute => TimeSpan.FromMinutes(1).Ticks,
                Interval.TenMinutes => TimeSpan.FromMinutes(10).Ticks,
                _ => throw new ArgumentOutOfRangeException(nameof(interval), $"Unsupported interval: {interval}")
            };
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Builds the bot's feedback, its four notification buffers, its six candle series and the
    /// candle pump timer. Legs are not created here; Create does that.
    /// </summary>
    public SpreaderBot(ILogger logger, IClock clock, BotServicePackage botsServicePackage, BotFather botFather)
        : base(logger, clock, botsServicePackage, botFather)
    {
        _botFeedback = new SpreaderBotFeedback(clock, GetBotGuid());


        // Buffer names join the type name, the first six characters of the bot guid and a purpose,
        // for example "SpreaderBot|1a2b3c|CandleWork", so buffers of different bots stay
        // distinguishable.
        var notificationBufferNamePrefix = GetType().Name + "|";
        var notificationBufferNameSuffix = _botInfo.BotGuid.ToString().Substring(0, 6) + "|";

        // Spread books for external subscribers go through a last-item buffer.
        _spreadOrderbookSnapshotNotificationBuffer = _botServicePackage.BufferManager
                                .CreateLastItemBuffer<SpreadOrderbookSnapshot>(DispatchSpreadOrderbookSnapshot, 50, notificationBufferNamePrefix + notificationBufferNameSuffix + $"SpreadOrderbookSnapshotNotification");

        // The feedback update gets every spread book, through an all-items buffer.
        _updateSpreaderBotFeedbackFromSpreadOrderBookSnapshot = _botServicePackage.BufferManager
                                .CreateAllItemsBuffer<SpreadOrderbookSnapshot>(UpdateSpreaderBotFeedbackFromSpreadOrderBookSnapshotAndNotifyIfNeeded, notificationBufferNamePrefix + notificationBufferNameSuffix + $"UpdateSpreaderBotFeedbackFromSpreadOrderBookSnapshot");

        // Snapshot and timer candle work share this buffer so one handler deals with both kinds of
        // item.
        _candleWorkBuffer = _botServicePackage.BufferManager
                                .CreateAllItemsBuffer<CandleWorkItem>(
                                    ProcessCandleWorkItem,
                                    notificationBufferNamePrefix + notificationBufferNameSuffix + "CandleWork"
                                );
        _spreadCandleNotificationBuffer = _botServicePackage.BufferManager
                                .CreateAllItemsBuffer<SpreadCandleDTOExtended>(
                                    DispatchSpreadCandles,
                                    notificationBufferNamePrefix +
                                    notificationBufferNameSuffix +
                                    "CandleNotifications"
                                );

        _oneSecondBidCandles = new(Interval.OneSecond, SpreadSide.Bid, GetBotGuid(), MaxCandlesCount);
        _oneSecondOfferCandles = new(Interval.OneSecond, SpreadSide.Offer, GetBotGuid(), MaxCandlesCount);

        _oneMinuteBidCandles = new(Interval.OneMinute, SpreadSide.Bid, GetBotGuid(), MaxCandlesCount);
        _oneMinuteOfferCandles = new(Interval.OneMinute, SpreadSide.Offer, GetBotGuid(), MaxCandlesCount);

        _tenMinuteBidCandles = new(Interval.TenMinutes, SpreadSide.Bid, GetBotGuid(), MaxCandlesCount);
        _tenMinuteOfferCandles = new(Interval.TenMinutes, SpreadSide.Offer, GetBotGuid(), MaxCandlesCount);

        // Period Infinite makes the timer fire once after 250 ms. CandlePumpTimerTick re-arms it
        // in its finally block, so ticks never overlap through the timer itself. Ticks start at
        // construction, but they only enqueue work while monitoring or running.
        _candlePumpTimer = new Timer(
            CandlePumpTimerTick,
            null,
            CandlePumpIntervalMilliseconds,
            Timeout.Infinite
        );
    }

    #endregion

    #region Public methods

    public override Type GetParamType()
                        => typeof(SpreaderBotParametersDTO);

    /// <summary>
    /// Returns a record copy of the parameters. A record copy of each leg parameter is then added
    /// under its BotLegGuid with TryAdd, which leaves any entry already present under that key as
    /// it is.
    /// </summary>
    public override BotParametersDTO GetParams()
    {
        var prmsToReturn = SpreaderBotParameters with { };

        foreach (var item in ((BotParametersDTO)SpreaderBotParameters).BotLegParameters.Values)
        {
            var real = item with { };

            ((BotParametersDTO)prmsToReturn).BotLegParameters.TryAdd(real.BotLegGuid, real);
        }

        return prmsToReturn;
    }

    public override Type GetFeedbackType()
                    => throw new NotImplementedException();

    public override Type GetExpectationsType()
                => throw new NotImplementedException();

    public override bool ManagesClientOrderId(string clientOrderId)
                => throw new NotImplementedException();

    /// <summary>
    /// Packs parameters, expectations, info, derived feedback, feedback snapshots and trade
    /// feedback into one object and serialises it. Each snapshot is cast to SpreaderBotFeedbackDTO,
    /// and that cast throws for any snapshot of another type.
    /// </summary>
    internal override string GetSerialisedBotToPersist()
    {
        var persister = new PersistedBot<SpreaderBotParametersDTO, SpreaderBotFeedbackDTO>
        {
            BotParameters = SpreaderBotParameters,
            BotExpectations = _botExpectations,
            BotInfo = _botInfo.GetDTO(),
            BotFeedback = _spreaderBotFeedback.GetDerivedDTO(),
            BotFeedbackSnapshots = _botFeedbackSnapshots
                                       .Select(x => (SpreaderBotFeedbackDTO)x)
                                       .ToList(),
            BotTradeFeedback = _botTradeFeedback.ToList()
        };

        return SWSerializer.Serialize(persister);
    }

    /// <summary>
    /// Restores parameters, expectations, info, feedback and the snapshot and trade queues from a
    /// serialised bot. Info and feedback are rebuilt around a newly created SWClock rather than the
    /// injected clock.
    /// </summary>
    internal override void ConstructBotFromSerialisedFileContents(string serializedFileContents)
    {
        var persister = SWSerializer.Deserialize<PersistedBot<SpreaderBotParametersDTO, SpreaderBotFeedbackDTO>>(serializedFileContents);

        _botParameters = persister.BotParameters;
        _botExpectations = persister.BotExpectations;
        IClock clock = new Engine.Time.SWClock();
        _botInfo = new BotInfo(clock, persister.BotInfo);
        _botFeedback = new SpreaderBotFeedback(clock, persister.BotFeedback);

        // Restored items are appended to the existing queues in the stored order.
        persister.BotFeedbackSnapshots.ForEach(x => _botFeedbackSnapshots.Enqueue(x));
        persister.BotTradeFeedback.ForEach(x => _botTradeFeedback.Enqueue(x));
    }


    /// <summary>
    /// Reads every log entry and copies same-named properties onto SpreaderBotCSV rows by
    /// reflection. It then writes one header row and one row per entry, tab-separated, to a file in
    /// a CSV folder under the bot persistence folder.
    /// </summary>
    public override async Task WriteBotLogsToCSV()
    {
        // Property lists are read once and reused for every entry. Matching is by exact property
        // name only.
        var sbcsvpis = typeof(SpreaderBotCSV).GetProperties();
        var blfpis = typeof(BotLegFeedbackDTO).GetProperties();
        var sbfpis = typeof(SpreaderBotFeedbackDTO).GetProperties();
        var log = await GetAllLogEntriesFromFile();
        var logEntries = new List<SpreaderBotCSV>();

        foreach (BotLogEntryDTO item in log)
        {
            var logEntryCSV = new SpreaderBotCSV()
            {
                DateTimeUTC = item.DateTimeUTC,
                BotLogEntryType = item.BotLogEntryType.ToString()
            };

            switch (item.BotLogEntryType)
            {
                case BotLogEntryType.BotLegFeedback:

                    var blfdto = SWSerializer.Deserialize<BotLegFeedbackDTO>(item.Entry);

                    // Leg names come from the current legs. An entry for a leg guid that is not
                    // found is labelled "Unknown".
                    if (TryGetBotLeg(blfdto.BotLegGuid, out BotLeg? bl))
                        logEntryCSV.LegName = bl.BotLegName;
                    else
                        logEntryCSV.LegName = "Unknown";

                    foreach (var blfpi in blfpis)
                    {
                        // Only DTO properties with a same-named CSV property are copied. Others
                        // are ignored.
                        var sbcsvp = sbcsvpis.Where(x => x.Name == blfpi.Name).FirstOrDefault();

                        if (sbcsvp != default(PropertyInfo))
                        {
                            sbcsvp.SetValue(logEntryCSV, blfpi.GetValue(blfdto));
                        }

                    }

                    break;
                case BotLogEntryType.BotFeedback:
                    var sbfdto = SWSerializer.Deserialize<SpreaderBotFeedbackDTO>(item.Entry);

                    foreach (var sbfpi in sbfpis)
                    {
                        var sbcsvp = sbcsvpis.Where(x => x.Name == sbfpi.Name).FirstOrDefault();

                        if (sbcsvp != default(PropertyInfo))
                        {
                            sbcsvp.SetValue(logEntryCSV, sbfpi.GetValue(sbfdto));
                        }

                    }

                    // Leg balances are looked up with the current legs' guids, so this branch
                    // needs the legs created by Create.
                    if (sbfdto.BotLegAvailableBalances.TryGetValue(_anchorLeg.BotLegGuid, out AvailableBalanceDTO? abal))
                    {
                        logEntryCSV.AnchorSymbolSW = abal.SymbolSW;
                        logEntryCSV.AnchorAvailableBalance1Currency = abal.AvailableBalance1Currency;
                        logEntryCSV.AnchorAvailableBalance1 = abal.AvailableBalance1;
                        logEntryCSV.AnchorAvailableBalance1InUserCurrency = abal.AvailableBalance1InUserCurrency;
                        logEntryCSV.AnchorAvailableBalance2Currency = abal.AvailableBalance2Currency;
                        logEntryCSV.AnchorAvailableBalance2 = abal.AvailableBalance2;
                        logEntryCSV.AnchorAvailableBalance2InUserCurrency = abal.AvailableBalance2InUserCurrency;
                        logEntryCSV.UserCurrency = abal.UserCurrency;
                        logEntryCSV.AnchorSpotAndNetModeBuyingPowerInUserCurrency = abal.SpotAndNetModeBuyingPowerInUserCurrency;
                        logEntryCSV.AnchorSpotAndNetModeSellingPowerInUserCurrency = abal.SpotAndNetModeSellingPowerInUserCurrency;
                    }
                    if (sbfdto.BotLegAvailableBalances.TryGetValue(_contraLeg.BotLegGuid, out AvailableBalanceDTO? cbal))
                    {
                        logEntryCSV.ContraSymbolSW = cbal.SymbolSW;
                        logEntryCSV.ContraAvailableBalance1Currency = cbal.AvailableBalance1Currency;
                        logEntryCSV.ContraAvailableBalance1 = cbal.AvailableBalance1;
                        logEntryCSV.ContraAvailableBalance1InUserCurrency = cbal.AvailableBalance1InUserCurrency;
                        logEntryCSV.ContraAvailableBalance2Currency = cbal.AvailableBalance2Currency;
                        logEntryCSV.ContraAvailableBalance2 = cbal.AvailableBalance2;
                        logEntryCSV.ContraAvailableBalance2InUserCurrency = cbal.AvailableBalance2InUserCurrency;
                        logEntryCSV.ContraSpotAndNetModeBuyingPowerInUserCurrency = cbal.SpotAndNetModeBuyingPowerInUserCurrency;
                        logEntryCSV.ContraSpotAndNetModeSellingPowerInUserCurrency = cbal.SpotAndNetModeSellingPowerInUserCurrency;
                    }
                    break;

                default:
                    // Other entry types keep their raw text, with commas turned into pipes.
                    logEntryCSV.Contents = item.Entry.Replace(",", "|");
                    break;
            }

            logEntries.Add(logEntryCSV);
        }

        var sb = new StringBuilder();
        var sep = "\t";

        // The header row lists the CSV property names in the same order used for every row, so
        // columns line up.
        foreach (var item in sbcsvpis)
        {
            sb.Append(item.Name);
            sb.Append(sep);
        }
        sb.AppendLine();

        foreach (var item in logEntries)
        {
            foreach (var pi in sbcsvpis)
            {
                var pivalue = pi.GetValue(item);

                // The value is boxed as object, so this compares against null only. Zero numbers
                // and false are still written; only null leaves an empty cell.
                if (pivalue != default)
                {
                    if (pivalue is DateTime)
                    {
                        DateTime dt = (DateTime)pivalue;

                        // Dates are written to the millisecond so entries within the same second
                        // stay distinguishable.
                        sb.Append(dt.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    }
                    else
                    {
                        sb.Append(pi.GetValue(item)?.ToString());
                    }
                }

                sb.Append(sep);
            }
            sb.AppendLine();
        }

        var csv = sb.ToString();

        // The folder is created on first use. WriteAllTextAsync then replaces any earlier file
        // with the same name.
        string botFeedbackFolder = Path.Combine(MITEVEX.Utilities.FilePathService.FilePathService.GetBotPersistenceFolder(), "CSV");

        if (!Directory.Exists(botFeedbackFolder))
        {
            Directory.CreateDirectory(botFeedbackFolder);
        }

        // The name joins the bot's construction day as yyyyMMdd, its name and its guid, so
        // repeated writes for one bot overwrite the same file.
        var fileName = $"{_botInfo.ConstructedUTC.ToString("yyyyMMdd")} - {_botInfo.BotName} - {_botInfo.BotGuid}.csv";

        await File.WriteAllTextAsync(Path.Combine(botFeedbackFolder, fileName), csv);
    }

    /// <summary>
    /// Checks run in a fixed order. Structural problems return at once, while warnings and some
    /// errors add to the list and checking goes on. Create treats any result that is not Success
    /// (a warning) as a failure.
    /// </summary>
    internal static async Task<List<ValidationFeedback>> Validate(BotParametersDTO prms, ISubWay subWay, ITheCurrencyConverter theCurrencyConverter, string userBaseCurrency)
    {
        var feedback = new List<ValidationFeedback>();

        // The leg checks below assume exactly one anchor and one other leg, so any other count
        // stops validation at once.
        if (prms.BotLegParameters.Count != 2)
        {
            feedback.Add(new() { PropertyName = "Bot Legs", Message = "This bot requires two sets of botlegparameters", ValidationFeedbackType = ValidationFeedbackType.Error });
            return feedback;
        }

        // The anchor is found by its parameter type. The contra is then whichever leg has a
        // different BotLegGuid, whatever its type.
        var anchorLegParameter = prms.BotLegParameters.Values.OfType<AnchorLegParameterDTO>().FirstOrDefault();

        if (anchorLegParameter is null)
        {
            feedback.Add(
                new()
                {
                    PropertyName = "Anchor Leg",
                    Message = "The SpreaderBot requires an AnchorLegParameter.",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                }
            );

            return feedback;
        }

        // A zero multiplier is an error, but checking goes on to collect further problems.
        if (anchorLegParameter.Multiplier == 0)
        {
            feedback.Add(
                new()
                {
                    PropertyName = "Anchor Leg Multiplier",
                    Message = "Anchor Leg multiplier cannot be zero. Try 'one' for a default value if you are not sure.",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                }
            );
        }

        var contraLegParameter = prms.BotLegParameters.Values.Where(x => x.BotLegGuid != anchorLegParameter.BotLegGuid).FirstOrDefault();

        if (contraLegParameter is null)
        {
            feedback.Add(
                new()
                {
                    PropertyName = "Contra Leg",
                    Message = "Could not find ContraLegParameter from params.",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                }
            );

            return feedback;
        }

        // QuoteCurrenciesAreSame looks up both accounts and instruments and throws if either is
        // missing. Validate can therefore throw here, before the per-leg AccountInstrument checks
        // below.
        if (!QuoteCurrenciesAreSame(anchorLegParameter, contraLegParameter, subWay))
        {
            feedback.Add(
                new()
                {
                    PropertyName = "Quote Currencies",
                    Message = "You have selected 2 instruments with different quote currencies.",
                    ValidationFeedbackType = ValidationFeedbackType.Warning
                }
            );
        }

        // The legs count as the same instrument only if exchange name, site and symbol all match.
        // That case is only a warning.
        if (anchorLegParameter.ExchangeName == contraLegParameter.ExchangeName &&
            anchorLegParameter.ExchangeSite == contraLegParameter.ExchangeSite &&
            anchorLegParameter.SymbolSW == contraLegParameter.SymbolSW)
        {
            feedback.Add(
                new()
                {
                    PropertyName = "Bot Leg Symbols",
                    Message = "It looks like you have set up the same instrument for both legs of this bot.",
                    ValidationFeedbackType = ValidationFeedbackType.Warning
                }
            );
        }


        // A non-spreader DTO throws rather than adding feedback. Create and TryEditParams only
        // reach this point after the structural checks above have passed.
        if (prms is not SpreaderBotParametersDTO spreaderSpecificPrms)
            throw new Exception("Bot parameters for spreader bot must be spreader specific");

        // A missing instrument is an error. An instrument found in hedge mode is a separate error,
        // because the bot only supports net (one-way) positions.
        if (!GetSWExchangeAndAccountInstrument(anchorLegParameter.ApiKeyUniqueId
            , anchorLegParameter.SymbolSW
            , subWay
            , out _
            , out var anchorAccountInstrument))
        {
            feedback.Add(
                       new()
                       {
                           PropertyName = "AccountInstrument",
                           Message = $"Unable to get Instrument from Exchange {anchorLegParameter.ExchangeName.ToString()} with symbol {anchorLegParameter.SymbolSW}.",
                           ValidationFeedbackType = ValidationFeedbackType.Error
                       }
                   );
        }
        else if (anchorAccountInstrument.HedgeMode)
        {
            feedback.Add(
new()
{
    PropertyName = "Hedge Mode",
    Message = $"The Anchor Instrument seems to be in Hedge Mode. Hedge mode not supported in spreader bot. Please put instrument in nett mode / one-way mode.",
    ValidationFeedbackType = ValidationFeedbackType.Error
}
);
        }

        if (!GetSWExchangeAndAccountInstrument(contraLegParameter.ApiKeyUniqueId
            , contraLegParameter.SymbolSW
            , subWay
            , out _
            , out var contraAccountInstrument))
        {
            feedback.Add(
                                   new()
                                   {
                                       PropertyName = "AccountInstrument",
                                       Message = $"Unable to get Instrument from Exchange {contraLegParameter.ExchangeName.ToString()} with symbol {contraLegParameter.SymbolSW}.",
                                       ValidationFeedbackType = ValidationFeedbackType.Error
                                   }
                               );
        }
        else if (contraAccountInstrument.HedgeMode)
        {
            feedback.Add(
new()
{
    PropertyName = "Hedge Mode",
    Message = $"The Contra Instrument seems to be in Hedge Mode. Hedge mode not supported in spreader bot. Please put instrument in nett mode / one-way mode.",
    ValidationFeedbackType = ValidationFeedbackType.Error
}
);
        }


        // Buying the spread at or above the sell threshold would let the two taker thresholds
        // cross. Example: buy at 20 bps and sell at 15 bps is rejected, while buy at 10 and sell
        // at 15 passes.
        if (DoSpreadsOverlap(spreaderSpecificPrms))
        {
            feedback.Add(
                new()
                {
                    PropertyName = "Spread Overlap",
                    Message = $"The taker taker spread parameters overlap",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                }
            );
        }

        feedback.Add(
            new()
            {
                PropertyName = "TODO",
                Message = $"Search for and fix this: There are currently no instances of min value currency being contracts but we probably should handle it.",
                ValidationFeedbackType = ValidationFeedbackType.Warning
            }
        );

        // The custom minimum is the larger of the two legs' minimums, each being twice that leg's
        // larger minimum quantity or value in user currency. Example: leg minimums of 10 and 25
        // require a minimum clip of at least 25.
        var customMinimumInUserCurrency = await GetCustomMinimumInUserCurrency(anchorLegParameter, contraLegParameter, userBaseCurrency, subWay, theCurrencyConverter);

        if (spreaderSpecificPrms.MinClipQuantityUserCurrency < customMinimumInUserCurrency)
        {
            feedback.Add(
                new()
                {
                    PropertyName = "Min Clip Size",
                    Message = $"Minimum clip size must be larger than minimum order quantity on both anchor and contra legs. Please increase min clip size and try again.",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                }
            );

            return feedback;
        }

        // The custom maximum is the smaller of the legs' maximums. A leg whose maximum is unknown
        // (0) is ignored, and null means neither leg gave one.
        var customMaximumInUserCurrency = await GetCustomMaximumInUserCurrency(anchorLegParameter, contraLegParameter, userBaseCurrency, subWay, theCurrencyConverter);

        if (customMaximumInUserCurrency is null || (customMaximumInUserCurrency is not null && customMaximumInUserCurrency <= 0))
        {
            feedback.Add(
                new()
                {
                    PropertyName = "Max Clip Size",
                    Message = $"Ixnoren cannot determine Max Clip Size for Spreader Bot. Unable to start Bot. Please contact Ixnoren support to look into this. Also include the exchanges and instruments you were intending to trade.",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                }
            );
            return feedback;
        }

        // Max must be strictly above min so there is a range for GetOrderQuantities to clamp into.
        if (spreaderSpecificPrms.MaxClipQuantityUserCurrency <= spreaderSpecificPrms.MinClipQuantityUserCurrency)
        {
            feedback.Add(
                new()
                {
                    PropertyName = "Max Clip Size",
                    Message = $"Maximum clip size must be more than than Minimum clip size. Please adjust and try again.",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                }
            );

            return feedback;
        }
        else if (spreaderSpecificPrms.MaxClipQuantityUserCurrency > customMaximumInUserCurrency)
        {
            feedback.Add(
                new()
                {
                    PropertyName = "Max Clip Size",
                    Message = $"Maximum clip size must be less than than maximum order quantity on both anchor and contra legs. Please adjust and try again.",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                }
            );

            return feedback;
        }


        // A null total means no target on that side. Only negative totals are rejected, so zero is
        // accepted.
        if (spreaderSpecificPrms.TotalQuantityToBuyUserCurrency.HasValue)
        {
            if (spreaderSpecificPrms.TotalQuantityToBuyUserCurrency.Value < 0)
            {
                feedback.Add(
                    new()
                    {
                        PropertyName = "Total Quantity To Buy",
                        Message = $"This cannot be a negative number",
                        ValidationFeedbackType = ValidationFeedbackType.Error
                    }
                );
            }
        }

        if (spreaderSpecificPrms.TotalQuantityToSellUserCurrency.HasValue)
        {
            if (spreaderSpecificPrms.TotalQuantityToSellUserCurrency.Value < 0)
            {
                feedback.Add(
                    new()
                    {
                        PropertyName = "Total Quantity To Sell",
                        Message = $"This cannot be a negative number",
                        ValidationFeedbackType = ValidationFeedbackType.Error
                    }
                );
            }
        }

        return feedback;
    }

    /// <summary>
    /// Creation runs in order: identity and logger, a once-only guard, validation, storing
    /// parameters, building both legs with their limits, state change, session registration,
    /// logging, and finally an unstarted data-capture timer. Any exception is logged and returned
    /// as creation feedback instead of being thrown.
    /// </summary>
    public override async Task<BotCreationFeedback> Create(BotParametersDTO parameters, WebService.Models.OrderCreationSource creationSource, bool addToSession = true)
    {
        try
        {
            // Identity and logger are set before the state check so the repeated-creation warning
            // can be logged for this bot.
            _botFeedback.BotGuid = GetBotGuid();
            _botInfo.CreationSource = creationSource;
            _botInfo.BotName = BotName.Spreader;
            CreateBotLogger();

            // Only a bot that has never been created may be created. A second call returns an
            // error result.
            if (_botInfo.State != BotState.Uninitiated)
            {
                var errorMessage = $"Cannot create {_botInfo.BotName} Bot more than once.";
                await AddWarningLogEntryAndNotify(errorMessage, dontPublish: false);
                return new BotCreationFeedback(new Exception(errorMessage));
            }

            // Any feedback that is not Success (a warning) aborts creation with the first
            // message.
            _ = (await Validate(parameters, _botServicePackage.SubWay, _botServicePackage.TheCurrencyConverter, _botServicePackage.EngineSettingsService.GetUserBaseCurrency()))
                                                .Where(f => f.ValidationFeedbackType != ValidationFeedbackType.Success)
                                                .ToList()
                                                is List<ValidationFeedback> feedback && feedback.Count > 0
                                ? throw new Exception(feedback.FirstOrDefault()?.Message ?? "null")
                                : "";

            // Parameters are stored only after validation, so SpreaderBotParameters below reads
            // the validated DTO.
            _botParameters = parameters;

            _userCurrencyAtCreation = _botServicePackage.EngineSettingsService.GetUserBaseCurrency();

            var anchorLegParameter = parameters.BotLegParameters.Values.OfType<AnchorLegParameterDTO>().FirstOrDefault();

            if (anchorLegParameter == default)
            {
                throw new Exception("The SpreaderBot requires an AnchorLegParameter.");
            }

            var contraLegParameter = parameters.BotLegParameters.Values.Where(x => x.BotLegGuid != anchorLegParameter.BotLegGuid).FirstOrDefault();

            if (contraLegParameter == default)
            {
                throw new Exception("Could not find ContraLegParameter from params.");
            }

            // The custom minimum is subtracted from the totals below, together with one minimum
            // clip, to set the legs' limits.
            var customMinimumInUserCurrency = await GetCustomMinimumInUserCurrency(anchorLegParameter, contraLegParameter, _userCurrencyAtCreation, _botServicePackage.SubWay, _botServicePackage.TheCurrencyConverter);

            // Buying the spread buys the contra leg and sells the anchor leg. The buy total
            // therefore limits contra purchases and, negated, anchor sales. Example: a total of
            // 10,000, a custom minimum of 20 and a minimum clip of 100 give a contra purchase
            // limit of 9,880 and an anchor sale limit of −9,880. Without a total the limits stay
            // unbounded.
            var contraLegMaxPurchaseAmount = decimal.MaxValue;
            if (SpreaderBotParameters.TotalQuantityToBuyUserCurrency.HasValue)
            {
                contraLegMaxPurchaseAmount = SpreaderBotParameters.TotalQuantityToBuyUserCurrency.Value - customMinimumInUserCurrency - SpreaderBotParameters.MinClipQuantityUserCurrency;
            }

            var contraLegMaxSaleAmount = decimal.MinValue;
            if (SpreaderBotParameters.TotalQuantityToSellUserCurrency.HasValue)
            {
                contraLegMaxSaleAmount = (-1 * SpreaderBotParameters.TotalQuantityToSellUserCurrency.Value) + customMinimumInUserCurrency + SpreaderBotParameters.MinClipQuantityUserCurrency;
            }

            // Selling the spread buys the anchor and sells the contra, so the sell total limits
            // those two sides the same way.
            var anchorLegMaxPurchaseAmount = decimal.MaxValue;
            if (SpreaderBotParameters.TotalQuantityToSellUserCurrency.HasValue)
            {
                anchorLegMaxPurchaseAmount = SpreaderBotParameters.TotalQuantityToSellUserCurrency.Value - customMinimumInUserCurrency - SpreaderBotParameters.MinClipQuantityUserCurrency;
            }

            var anchorLegMaxSaleAmount = decimal.MinValue;
            if (SpreaderBotParameters.TotalQuantityToBuyUserCurrency.HasValue)
            {
                anchorLegMaxSaleAmount = (-1 * SpreaderBotParameters.TotalQuantityToBuyUserCurrency.Value) + customMinimumInUserCurrency + SpreaderBotParameters.MinClipQuantityUserCurrency;
            }

            // Both legs are registered in _botLegs by BotLegGuid. Lookups in OnOrderbookSnapshot
            // and the feedback code rely on these guids.
            _anchorLeg = new AnchorLeg(_clock, _botServicePackage, this, anchorLegParameter, anchorLegMaxPurchaseAmount, anchorLegMaxSaleAmount, _userCurrencyAtCreation);
            _botLegs[_anchorLeg.Params.BotLegGuid] = _anchorLeg;

            _contraLeg = new ContraLeg(_clock, _botServicePackage, this, contraLegParameter, contraLegMaxPurchaseAmount, contraLegMaxSaleAmount, _userCurrencyAtCreation);
            _botLegs[_contraLeg.Params.BotLegGuid] = _contraLeg;

            // Initiated state and Creating display state are set before the bot joins the session
            // and before its info is published.
            _botInfo.State = BotState.Initiated;

            _botInfo.DisplayState = BotDisplayState.Creating;

            _botInfo.CreatedUTC = _clock.UTCNow;

            // Session registration can be skipped with addToSession set to false.
            if (addToSession)
            {
                await _botFather.AddBotToSession(this);
            }

            await AddLogEntryAndNotify(_botInfo);
            // The buy and sell thresholds are copied into the feedback before the first feedback
            // entry is logged.
            await UpdateSpreaderBotFeedbackFromSpreaderBotParameters();
            await AddLogEntryAndNotify(_botFeedback);

            // This constructor leaves the timer unscheduled. StartMonitoringOnly starts it with
            // Change(0, …).
            _dataCaptureAndFeedbackTimer = new Timer(DataCaptureAndFeedback_Timer_Tick);

            return new BotCreationFeedback(_botFeedback.BotGuid.ToString());
        }
        catch (Exception ex)
        {
            // The base handler runs first, then the current feedback is published, then the logger
            // made at the start is released.
            await HandleExceptionInMainCodePath(ex);
            await BotSpecificExceptionHandling(ex);
            DisposeOfBotLogger();
            return new BotCreationFeedback(ex);
        }
    }

    /// <summary>
    /// Runs full validation first and returns at once if any entry is not Success. It then rejects
    /// any change of account or symbol on either leg. Only after that are the new parameters stored
    /// and the feedback thresholds refreshed.
    /// </summary>
    public override async Task<List<ValidationFeedback>> TryEditParams(BotParametersDTO prms)
    {
        var feedback = await Validate(prms, _botServicePackage.SubWay, _botServicePackage.TheCurrencyConverter, _botServicePackage.EngineSettingsService.GetUserBaseCurrency());

        if (feedback.Any(f => f.ValidationFeedbackType != ValidationFeedbackType.Success))
        {
            return feedback;
        }

        // Validate has already thrown for non-spreader parameters, so this check is only reached
        // with a spreader DTO.
        var spreaderSpecificPrms = prms as SpreaderBotParametersDTO;

        if (spreaderSpecificPrms is null)
            throw new Exception("Bot parameters for spreader bot must be spreader specific");


        var anchorLegParameter = prms.BotLegParameters.Values.OfType<AnchorLegParameterDTO>().FirstOrDefault();

        if (anchorLegParameter == default)
        {
            throw new Exception("The SpreaderBot requires an AnchorLegParameter: could not find AnchorLegParameter from params.");
        }

        var contraLegParameter = prms.BotLegParameters.Values.Where(x => x.BotLegGuid != anchorLegParameter.BotLegGuid).FirstOrDefault();

        if (contraLegParameter == default)
        {
            throw new Exception("Could not find ContraLegParameter from params.");
        }

        // Accounts and symbols are compared with the live legs. Those legs were created with the
        // original instruments and are not rebuilt here.
        if (anchorLegParameter.ApiKeyUniqueId != _anchorLeg.Params.ApiKeyUniqueId)
        {
            feedback.Add(
                new()
                {
                    PropertyName = "ApiKeyUniqueId Anchor Leg",
                    Message = "Cannot change Accounts when editing bot parameters",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                }
            );

            return feedback;
        }

        if (contraLegParameter.ApiKeyUniqueId != _contraLeg.Params.ApiKeyUniqueId)
        {
            feedback.Add(
                new()
                {
                    PropertyName = "ApiKeyUniqueId Contra Leg",
                    Message = "Cannot change Accounts when editing bot parameters",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                }
            );

            return feedback;
        }

        if (anchorLegParameter.SymbolSW != _anchorLeg.Params.SymbolSW)
        {
            feedback.Add(
                new()
                {
                    PropertyName = "SymbolSW Anchor Leg",
                    Message = "Cannot change symbol when editing bot parameters",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                }
            );

            return feedback;
        }

        if (contraLegParameter.SymbolSW != _contraLeg.Params.SymbolSW)
        {
            feedback.Add(
                new()
                {
                    PropertyName = "SymbolSW Contra Leg",
                    Message = "Cannot change symbol when editing bot parameters",
                    ValidationFeedbackType = ValidationFeedbackType.Error
                }
            );

            return feedback;
        }

        // On success the returned list holds no error entries, which callers can take as
        // acceptance.
        _botParameters = spreaderSpecificPrms;

        await UpdateSpreaderBotFeedbackFromSpreaderBotParameters();

        // Marking info dirty makes the following log entry publish the edited bot.
        _botInfo.IsDirty = true;
        await AddLogEntryAndNotify(_botInfo);

        return feedback;
    }

    /// <summary>
    /// The base class goes first and can refuse. Then both legs start monitoring while conversion
    /// from each leg's quantity currency to the user currency is checked, all concurrently. Any
    /// failure is logged and returns false.
    /// </summary>
    public override async Task<bool> StartMonitoringOnly()
    {
        try
        {
            if (!await base.StartMonitoringOnly())
            {
                return false;
            }

            await Task.WhenAll
                                    (
                                        _anchorLeg.StartMonitoringOnly(),
                                        _contraLeg.StartMonitoringOnly(),
                                        EnsureThatCurrencyConversionWorks(_anchorLeg.AccountInstrument, _botServicePackage.EngineSettingsService.GetUserBaseCurrency(), _botServicePackage.TheCurrencyConverter),
                                        EnsureThatCurrencyConversionWorks(_contraLeg.AccountInstrument, _botServicePackage.EngineSettingsService.GetUserBaseCurrency(), _botServicePackage.TheCurrencyConverter)
                                    )
                                    .WithAggregatedExceptions();

            // A due time of 0 runs the first data-capture tick at once. Each tick schedules the
            // next one itself.
            _dataCaptureAndFeedbackTimer.Change(0, Timeout.Infinite);

            // Monitoring state lets the candle pump enqueue work. Trading still waits for
            // Running_I.
            _botInfo.State = BotState.Monitoring;

            await AddLogEntryAndNotify(_botInfo);

            return true;
        }
        catch (Exception ex)
        {
            await HandleExceptionInMainCodePath(ex);
            await BotSpecificExceptionHandling(ex);
            return false;
        }
    }

    /// <summary>
    /// After the base class and both legs have started, Running_I is set. OnOrderbookSnapshot
    /// checks for this state before it considers any trade.
    /// </summary>
    public override async Task<bool> StartRunning()
    {
        try
        {
            if (!await base.StartRunning())
            {
                return false;
            }

            await Task.WhenAll
                                    (
                                        _anchorLeg.StartRunning(),
                                        _contraLeg.StartRunning()
                                    )
                                    .WithAggregatedExceptions();

            _botInfo.State = BotState.Running_I;
            _botInfo.StartedUTC = _clock.UTCNow;

            await AddLogEntryAndNotify(_botInfo);

            return true;
        }
        catch (Exception ex)
        {
            await HandleExceptionInMainCodePath(ex);
            await BotSpecificExceptionHandling(ex);
            return false;
        }
    }

    /// <summary>
    /// Stops the base class and then both legs concurrently. In debug builds it then writes the CSV
    /// log after a delay, in the background, ignoring any error from that write.
    /// </summary>
    public override async Task<bool> Stop(BotStopReason stopReason)
    {
        try
        {
            if (!await base.Stop(stopReason))
            {
                return false;
            }

            await Task.WhenAll
                                    (
                                        _anchorLeg.Stop(stopReason),
                                        _contraLeg.Stop(stopReason)
                                    )
                                    .WithAggregatedExceptions();


            if (BuildConfigStatics.IsDebug)
            {
                // The write is not awaited, so Stop returns without waiting for the CSV.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(6000);
                        await WriteBotLogsToCSV();
                    }
                    catch (Exception)
                    {

                    }
                });
            }

            return true;
        }
        catch (Exception ex)
        {
            await HandleExceptionInMainCodePath(ex);
            await BotSpecificExceptionHandling(ex);
            return false;
        }


    }


    /// <summary>
    /// Returns whether the set changed. Subscribing an existing callback or unsubscribing an
    /// unknown one gives false.
    /// </summary>
    public virtual Task<bool> SubscribeToSpreadOrderBookSnapshots(SWSubscribeType subscribe, Func<SpreadOrderbookSnapshot, Task> callback)
    {
        if (subscribe == SWSubscribeType.SUBSCRIBE)
        {
            return Task.FromResult(_spreadOrderbookSnapshotSubscribers.Add(callback));
        }
        else
        {
            return Task.FromResult(_spreadOrderbookSnapshotSubscribers.TryRemove(callback));
        }
    }

    public virtual Task<bool> SubscribeToSpreaderBotCandles(SWSubscribeType subscribe, Func<SpreadCandleDTOExtended, Task> callback)
    {
        if (subscribe == SWSubscribeType.SUBSCRIBE)
        {
            return Task.FromResult(_spreadCandlesSubscribers.Add(callback));
        }
        else
        {
            return Task.FromResult(_spreadCandlesSubscribers.TryRemove(callback));
        }
    }

    /// <summary>
    /// Each channel with subscribers yields subscriptions built over a new set made from the
    /// current subscribers. Changes made after this call are not seen by the returned
    /// subscriptions.
    /// </summary>
    protected override List<SWSubscription> GetBotSpecificSubscriptions()
    {
        var subs = new List<SWSubscription>();

        if (!_spreadOrderbookSnapshotSubscribers.IsEmpty)
        {
            var spreadOrderbookSnapshotSubscribersCopy = new ConcurrentHashSet<Func<SpreadOrderbookSnapshot, Task>>(_spreadOrderbookSnapshotSubscribers);

            subs.AddRange(
                    ExchangeUtils.GetBasicSWSubscriptions
                        (
                            SWChannel.SpreadOrderbookSnapshot.ToString(),
                            spreadOrderbookSnapshotSubscribersCopy
                        )
                    );
        }

        if (!_spreadCandlesSubscribers.IsEmpty)
        {
            var spreadCandlesSubscribersCopy = new ConcurrentHashSet<Func<SpreadCandleDTOExtended, Task>>(_spreadCandlesSubscribers);

            subs.AddRange(
                 ExchangeUtils.GetBasicSWSubscriptions
                     (
                         SWChannel.SpreadCandles.ToString(),
                         spreadCandlesSubscribersCopy
                     )
                 );
        }

        return subs;
    }

    /// <summary>
    /// Same as the overload without a target, but the invocation target is passed through to
    /// ExchangeUtils.
    /// </summary>
    protected override List<SWSubscription> GetBotSpecificSubscriptions(object invocationTargetClass)
    {
        var subs = new List<SWSubscription>();

        if (!_spreadOrderbookSnapshotSubscribers.IsEmpty)
        {
            var spreadOrderbookSnapshotSubscribersCopy = new ConcurrentHashSet<Func<SpreadOrderbookSnapshot, Task>>(_spreadOrderbookSnapshotSubscribers);

            subs.AddRange(
                    ExchangeUtils.GetBasicSWSubscriptions
                        (
                            SWChannel.SpreadOrderbookSnapshot.ToString(),
                            spreadOrderbookSnapshotSubscribersCopy,
                            invocationTargetClass
                        )
                    );
        }

        if (!_spreadCandlesSubscribers.IsEmpty)
        {
            var spreadCandlesSubscribersCopy = new ConcurrentHashSet<Func<SpreadCandleDTOExtended, Task>>(_spreadCandlesSubscribers);

            subs.AddRange(
                 ExchangeUtils.GetBasicSWSubscriptions
                     (
                         SWChannel.SpreadCandles.ToString(),
                         spreadCandlesSubscribersCopy,
                         invocationTargetClass
                     )
                 );
        }

        return subs;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Subscribers are awaited one after another. An exception from one stops delivery of that
    /// snapshot to the rest.
    /// </summary>
    private async Task DispatchSpreadOrderbookSnapshot(SpreadOrderbookSnapshot sobs)
    {
        foreach (var item in _spreadOrderbookSnapshotSubscribers)
        {
            await item.Invoke(sobs);
        }
    }

    /// <summary>
    /// Candle notifications are delivered the same way, one subscriber at a time.
    /// </summary>
    private async Task DispatchSpreadCandles(SpreadCandleDTOExtended args)
    {
        foreach (var item in _spreadCandlesSubscribers)
        {
            await item.Invoke(args);
        }
    }

    /// <summary>
    /// The base handler runs for every snapshot, before the gate. After the gate, the latest books
    /// of both legs form a spread book, which is fanned out. Then, only when running, the trade
    /// gates and actions run in a fixed priority. Each action returns true when it acted or chose
    /// to wait, and that ends this pass.
    /// </summary>
    internal override async Task OnOrderbookSnapshot(Guid botLegGuid, OrderBookSnapshot obs)
    {
        await base.OnOrderbookSnapshot(botLegGuid, obs);

        // If a previous snapshot still holds the semaphore, this one skips the spread calculation
        // and trading entirely.
        if (!await _orderbookSemaphore.WaitAsync(0))
        {
            return;
        }

        try
        {
            // Both legs need a stored book before a spread can be formed. Until then each snapshot
            // returns here.
            if (!_botLegOrderbookSnapshots.TryGetValue(_anchorLeg.BotLegGuid, out OrderBookSnapshot? anchorObs))
            {
                return;
            }

            if (!_botLegOrderbookSnapshots.TryGetValue(_contraLeg.BotLegGuid, out OrderBookSnapshot? contraObs))
            {
                return;
            }

            if (_anchorLeg.Params is not AnchorLegParameterDTO prm)
            {
                throw new Exception("Unable to cast AnchorLegParameter into its required type.");
            }

            // The anchor multiplier is passed with the anchor book into the spread calculation,
            // together with the bot's maximum clip.
            var p = prm.Multiplier;

            var spreadOrderbookSnapshot = Engine.Components.Orderbooks.SpreadOrderbookCalculator.CalculateSpreadOrderBookSnapshot
                    (
                        anchorObs,
                        p,
                        contraObs,
                        GetBotGuid(),
                        SpreaderBotParameters.MaxClipQuantityUserCurrency,
                        new decimal(30)
                    );

            _spreadOrderbookSnapshot = spreadOrderbookSnapshot;

            // The fan-out happens before the state check, so subscribers, candles and spread
            // feedback update while monitoring as well as while running.
            await _spreadOrderbookSnapshotNotificationBuffer
                                .Enqueue(spreadOrderbookSnapshot);

            await _candleWorkBuffer.Enqueue(CandleWorkItem.FromSnapshot(spreadOrderbookSnapshot));

            await _updateSpreaderBotFeedbackFromSpreadOrderBookSnapshot
                                .Enqueue(spreadOrderbookSnapshot);

            // Everything after this point can place orders, so it only runs in Running_I.
            if (_botInfo.State != BotState.Running_I)
            {
                return;
            }

            var now = _clock.UTCNow;

            // Example: OrderLockoutSeconds of 2 and a last order at 10:00:00 block trading until
            // 10:00:02, whatever the spread.
            if (now < _lastTimePlacedOrders.AddSeconds(SpreaderBotParameters.OrderLockoutSeconds))
            {
                return;
            }

            if (now < _lastUnsuccesfulOrderUTC.AddSeconds(SpreaderBotParameters.UnsuccesfulOrderLockoutSeconds))
            {
                return;
            }

            // Both legs must have feedback of the spreader type. Otherwise the pass ends without
            // trading.
            if (!TryGetAnchorLegFeedbackDTO(out SpreaderBotLegFeedbackDTO? anchorLegFeedback))
            {
                return;
            }

            if (!TryGetContraLegFeedbackDTO(out SpreaderBotLegFeedbackDTO? contraLegFeedback))
            {
                return;
            }

            // The derived DTO is taken once and passed down, so every later decision in this pass
            // sees the same feedback values.
            var spreaderBotFeedback = _spreaderBotFeedback.GetDerivedDTO();

            // Imbalance handling has first priority. It either rebalances or holds trading for a
            // while.
            if (await ManageImbalanceOrWaitABit(now, anchorLegFeedback, contraLegFeedback, spreaderBotFeedback))
            {
                return;
            }

            // The no-trade window is checked around both the next and the previous funding times
            // of both legs. Example: a funding time of 08:00:00 with 60 seconds blocks 07:59:00 to
            // 08:01:00. Null times are skipped.
            if (SpreaderBotParameters.DontTradeCloseToPerpsFundingTime)
            {
                if (anchorLegFeedback.FundingDateTimeUTC != null)
                {
                    if (Math.Abs((anchorLegFeedback.FundingDateTimeUTC.Value - now).TotalSeconds) <= _lockoutSecondsAroundFundingTime)
                    {
                        await AddInfoLogEntryAndNotify($"{_botInfo.BotName} is set up not to trade within {_lockoutSecondsAroundFundingTime} seconds of the perp's funding time.", dontPublish: true);
                        return;
                    }
                }

                if (anchorLegFeedback.PreviousFundingDateTimeUTC != null)
                {
                    if (Math.Abs((anchorLegFeedback.PreviousFundingDateTimeUTC.Value - now).TotalSeconds) <= _lockoutSecondsAroundFundingTime)
                    {
                        await AddInfoLogEntryAndNotify($"{_botInfo.BotName} is set up not to trade within {_lockoutSecondsAroundFundingTime} seconds of the perp's funding time.", dontPublish: true);
                        return;
                    }
                }

                if (contraLegFeedback.FundingDateTimeUTC != null)
                {
                    if (Math.Abs((contraLegFeedback.FundingDateTimeUTC.Value - now).TotalSeconds) <= _lockoutSecondsAroundFundingTime)
                    {
                        await AddInfoLogEntryAndNotify($"{_botInfo.BotName} is set up not to trade within {_lockoutSecondsAroundFundingTime} seconds of the perp's funding time.", dontPublish: true);
                        return;
                    }
                }

                if (contraLegFeedback.PreviousFundingDateTimeUTC != null)
                {
                    if (Math.Abs((contraLegFeedback.PreviousFundingDateTimeUTC.Value - now).TotalSeconds) <= _lockoutSecondsAroundFundingTime)
                    {
                        await AddInfoLogEntryAndNotify($"{_botInfo.BotName} is set up not to trade within {_lockoutSecondsAroundFundingTime} seconds of the perp's funding time.", dontPublish: true);
                        return;
                    }
                }
            }



            // Final orders come before taker-taker trading, so once a leg threshold is reached, no
            // ordinary clips are taken.
            if (await PrepareOrPlaceFinalOrdersIfClose(anchorLegFeedback, contraLegFeedback, spreaderBotFeedback))
            {
                return;
            }

            if (await TradeTakerTaker(spreadOrderbookSnapshot, anchorLegFeedback, contraLegFeedback, spreaderBotFeedback))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            // The handlers are themselves guarded, so their own failure cannot escape the snapshot
            // handler.
            try
            {
                await HandleExceptionInMainCodePath(ex);
                await BotSpecificExceptionHandling(ex);
            }
            catch (Exception)
            {
                return;
            }
        }
        finally
        {
            // The early return after a failed WaitAsync happens before the try, so this release
            // only runs after the semaphore was actually acquired.
            _orderbookSemaphore?.Release();
        }
    }

    /// <summary>
    /// Both legs need info DTOs to supply their final-trade thresholds. The buy side is tried
    /// first, and the sell side only when the buy side did nothing.
    /// </summary>
    private async Task<bool> PrepareOrPlaceFinalOrdersIfClose(
            BotLegFeedbackDTO anchorLegFeedback,
            BotLegFeedbackDTO contraLegFeedback,
            SpreaderBotFeedbackDTO spreaderBotFeedback
        )
    {
        if (!TryGetAnchorLegInfoDTO(out SpreaderBotLegInfoDTO? anchorLegInfo))
        {
            return false;
        }

        if (!TryGetContraLegInfoDTO(out SpreaderBotLegInfoDTO? contraLegInfo))
        {
            return false;
        }

        var didTrade = await PrepareOrPlaceFinalBuyOrders(anchorLegFeedback, contraLegFeedback, anchorLegInfo, contraLegInfo, spreaderBotFeedback);

        if (didTrade) { return didTrade; }

        return didTrade = await PrepareOrPlaceFinalSellOrders(anchorLegFeedback, contraLegFeedback, anchorLegInfo, contraLegInfo, spreaderBotFeedback);
    }

    /// <summary>
    /// This side counts as done once the contra leg has finished buying, the anchor leg has
    /// finished selling or a final buy was placed. Any of these ends it.
    /// </summary>
    private async Task<bool> PrepareOrPlaceFinalBuyOrders
                                (
                                    BotLegFeedbackDTO anchorLegFeedback,
                                    BotLegFeedbackDTO contraLegFeedback,
                                    SpreaderBotLegInfoDTO anchorLegInfo,
                                    SpreaderBotLegInfoDTO contraLegInfo,
                                    SpreaderBotFeedbackDTO spreaderBotFeedback
                                )
    {
        if (contraLegFeedback.IsFinishedBuying
                || anchorLegFeedback.IsFinishedSelling
                || spreaderBotFeedback.FinalBuyTradeHasBeenPlaced)
        {
            return false;
        }

        // Either leg reaching its threshold triggers the final buy. Anchor sell quantities are
        // negative, so both sides are compared as absolute values.
        var contraLegRequirementsSatisfied = contraLegFeedback.FilledQuantityBuysUserCurrency >= contraLegInfo.VolumeBeyondWhichToPlaceFinalBuyTrade;

        var anchorLegRequirementsSatisfied = Math.Abs(anchorLegFeedback.FilledQuantitySellsUserCurrency) >= Math.Abs(anchorLegInfo.VolumeBeyondWhichToPlaceFinalSellTrade);

        if (contraLegRequirementsSatisfied
            || anchorLegRequirementsSatisfied)
        {
            // The final step takes two passes. This pass cancels open orders, waits 500 ms and
            // returns true. A later snapshot finds no unfilled orders and places the final orders.
            if (HasUnfilledOrders())
            {
                await CancelAllOpenOrdersInternal();

                await AddInfoLogEntryAndNotify($"SpreaderBot is cancelling all open orders in preparation of final buy order placement.");

                await Task.Delay(500);

                return true;
            }

            await AddInfoLogEntryAndNotify($"SpreaderBot is placing final buy order.");
            // The orders are for the remaining buy quantity of the contra leg and the remaining
            // sell quantity of the anchor leg, without clamping. A side with nothing remaining is
            // skipped inside PlaceFinalTrades.
            var traded = await PlaceFinalTrades(_contraLeg, contraLegFeedback.BuyQuantityRemainingUserCurrency, _anchorLeg, anchorLegFeedback.SellQuantityRemainingUserCurrency);
            // The flag is set whether or not any order was placed, so the final buy is attempted
            // only once. If PlaceFinalTrades throws, this line is not reached.
            _spreaderBotFeedback.FinalBuyTradeHasBeenPlaced = true;

            await AddLogEntryAndNotify(_spreaderBotFeedback);
            return traded;
        }

        return false;
    }

    /// <summary>
    /// Mirror of the final buy. It is done once the anchor leg has finished buying, the contra leg
    /// has finished selling or a final sell was placed.
    /// </summary>
    private async Task<bool> PrepareOrPlaceFinalSellOrders
                        (
                            BotLegFeedbackDTO anchorLegFeedback,
                            BotLegFeedbackDTO contraLegFeedback,
                            SpreaderBotLegInfoDTO anchorLegInfo,
                            SpreaderBotLegInfoDTO contraLegInfo,
                            SpreaderBotFeedbackDTO spreaderBotFeedback
                        )
    {
        if (anchorLegFeedback.IsFinishedBuying
                || contraLegFeedback.IsFinishedSelling
                || spreaderBotFeedback.FinalSellTradeHasBeenPlaced)
        {
            return false;
        }

        // Either the anchor buy threshold or the absolute contra sell threshold triggers the final
        // sell.
        var anchorLegRequirementsSatisfied = anchorLegFeedback.FilledQuantityBuysUserCurrency >= anchorLegInfo.VolumeBeyondWhichToPlaceFinalBuyTrade;

        if (Math.Abs(contraLegFeedback.FilledQuantitySellsUserCurrency) >= Math.Abs(contraLegInfo.VolumeBeyondWhichToPlaceFinalSellTrade)
            || anchorLegRequirementsSatisfied)
        {
            // The same two-pass cancel-then-place sequence as the final buy.
            if (HasUnfilledOrders())
            {
                await CancelAllOpenOrdersInternal();

                await AddInfoLogEntryAndNotify($"SpreaderBot is cancelling all open orders in preparation of final sell order placement.");

                await Task.Delay(500);

                return true;
            }

            await AddInfoLogEntryAndNotify($"SpreaderBot is placing final sell order.");
            // Buys the anchor leg's remaining buy quantity and sells the contra leg's remaining
            // (negative) sell quantity.
            var traded = await PlaceFinalTrades(_anchorLeg, anchorLegFeedback.BuyQuantityRemainingUserCurrency, _contraLeg, contraLegFeedback.SellQuantityRemainingUserCurrency);

            _spreaderBotFeedback.FinalSellTradeHasBeenPlaced = true;

            await AddLogEntryAndNotify(_spreaderBotFeedback);

            return traded;
        }

        return false;
    }

    /// <summary>
    /// Buying is tried first, and selling only when no buy was executed.
    /// </summary>
    private async Task<bool> TradeTakerTaker(
            SpreadOrderbookSnapshot spreadOrderbookSnapshot,
            BotLegFeedbackDTO anchorLegFeedback,
            BotLegFeedbackDTO contraLegFeedback,
            SpreaderBotFeedbackDTO spreaderBotFeedback
        )
    {
        var bought = await BuyTakerTaker(spreadOrderbookSnapshot, anchorLegFeedback, contraLegFeedback, spreaderBotFeedback);

        if (bought) { return bought; }

        return await SellTakerTaker(spreadOrderbookSnapshot, anchorLegFeedback, contraLegFeedback, spreaderBotFeedback);
    }

    /// <summary>
    /// Buys the spread by taking offers: a market buy on the contra leg and a market sell on the
    /// anchor leg. The size is limited by usable power, the maximum clip and how much of the offer
    /// side lies at or under the buy threshold.
    /// </summary>
    private async Task<bool> BuyTakerTaker(
                    SpreadOrderbookSnapshot spreadOrderbookSnapshot,
                    BotLegFeedbackDTO anchorLegFeedback,
                    BotLegFeedbackDTO contraLegFeedback,
                    SpreaderBotFeedbackDTO spreaderBotFeedback
                )
    {
        // Without a buy threshold the bot never buys the spread.
        if (SpreaderBotParameters.SpreadAtWhichToBuyTakerTakerInBps is null)
        {
            return false;
        }

        if (spreadOrderbookSnapshot.AscendingOrderedOffers.Count == 0)
        {
            return false;
        }

        // The best offer must be at or under the threshold. If it is above, no deeper level can
        // qualify either.
        if (spreadOrderbookSnapshot.AscendingOrderedOffers[0].SpreadPriceInBps > SpreaderBotParameters.SpreadAtWhichToBuyTakerTakerInBps.Value)
        {
            return false;
        }


        // The last level's cumulative size is the whole depth of the snapshot. Less than one
        // minimum clip means nothing worthwhile to take.
        if (spreadOrderbookSnapshot.AscendingOrderedOffers[^1].CumulativeSizeInUserCurrency < SpreaderBotParameters.MinClipQuantityUserCurrency)
        {
            return false;
        }


        if (contraLegFeedback.IsFinishedBuying
                || anchorLegFeedback.IsFinishedSelling
                || spreaderBotFeedback.FinalBuyTradeHasBeenPlaced)
        {
            return false;
        }

        if (_clock.UTCNow < _lastInsufficientBalanceToBuySpreadUTC.AddSeconds(SpreaderBotParameters.InsufficientBalanceLockoutSeconds))
        {
            return false;
        }

        // Buying the spread sells the anchor and buys the contra, so the limit is the anchor's
        // selling power and the contra's buying power, whichever is smaller, scaled by the
        // adjustment factor.
        var availablePower = _tradingPowerAdjustmentFactor * Math.Min(
                                                 anchorLegFeedback.AvailableBalance.SpotAndNetModeSellingPowerInUserCurrency,
                                                 contraLegFeedback.AvailableBalance.SpotAndNetModeBuyingPowerInUserCurrency);

        // The lockout and message only apply when a buy total is set. Without a total, the trade
        // continues with a smaller amount, which GetOrderQuantities later clamps up to the minimum
        // clip.
        if (availablePower < SpreaderBotParameters.MinClipQuantityUserCurrency)
        {
            if (SpreaderBotParameters.TotalQuantityToBuyUserCurrency != null)
            {
                await AddInfoLogEntryAndNotify
                                (
                                    "Insufficient available trading power in one of the legs to buy the spread for MinClipQuantityUserCurrency. " +
                                    "The spread won't be bought for the next " + SpreaderBotParameters.InsufficientBalanceLockoutSeconds + " seconds. " +
                                    "If you wanted this bot to finish, please top up the required margin / balances. " +
                                    "To safely account for fees, slippage and leverage considerations, " +
                                    "this bot only regards " + _tradingPowerAdjustmentFactor + " times the theoretical available trading power as usable.",
                                    dontPublish: false
                                );
                _lastInsufficientBalanceToBuySpreadUTC = _clock.UTCNow;
                return false;
            }
        }

        var buyAmount = Math.Min(availablePower, SpreaderBotParameters.MaxClipQuantityUserCurrency);

        int i = 0;

        // Walks the offers. It stops without counting a level whose price is above the threshold,
        // or it stops and counts the first level whose cumulative size covers buyAmount. Example:
        // threshold 10, buyAmount 5,000 and levels (5 bps, 2,000), (8, 4,500), (12, 9,000) stop at
        // index 2 on price, so i is 2 and the amount is 4,500. If the whole book is walked, the
        // last level is used.
        for (i = 0; i < spreadOrderbookSnapshot.AscendingOrderedOffers.Count; i++)
        {
            if (spreadOrderbookSnapshot.AscendingOrderedOffers[i].SpreadPriceInBps
                    >
                SpreaderBotParameters.SpreadAtWhichToBuyTakerTakerInBps.Value)
            {
                break;
            }

            if (spreadOrderbookSnapshot.AscendingOrderedOffers[i].CumulativeSizeInUserCurrency >= buyAmount)
            {
                i++;
                break;
            }
        }

        // The first level has already passed the threshold check above, so this only guards an
        // empty result.
        if (i == 0)
        {
            return false;
        }

        // Cumulative size of the last qualifying level, capped at buyAmount. Example: levels (5,
        // 2,000) and (8, 6,000) with buyAmount 5,000 give 5,000.
        var amount = Math.Min(spreadOrderbookSnapshot.AscendingOrderedOffers[i - 1].CumulativeSizeInUserCurrency, buyAmount);

        return await ExecuteTakerTakerTrades(_contraLeg, _anchorLeg, amount);
    }

    /// <summary>
    /// Sells the spread by hitting bids: a market buy on the anchor leg and a market sell on the
    /// contra leg. The bid side is walked for levels at or above the sell threshold.
    /// </summary>
    private async Task<bool> SellTakerTaker(
            SpreadOrderbookSnapshot spreadOrderbookSnapshot,
            BotLegFeedbackDTO anchorLegFeedback,
            BotLegFeedbackDTO contraLegFeedback,
            SpreaderBotFeedbackDTO spreaderBotFeedback
        )
    {
        if (SpreaderBotParameters.SpreadAtWhichToSellTakerTakerInBps is null)
        {
            return false;
        }

        if (spreadOrderbookSnapshot.DescendingOrderedBids.Count == 0)
        {
            return false;
        }

        // The best bid must be at or above the threshold. If it is below, no deeper bid can
        // qualify.
        if (spreadOrderbookSnapshot.DescendingOrderedBids[0].SpreadPriceInBps < SpreaderBotParameters.SpreadAtWhichToSellTakerTakerInBps.Value)
        {
            return false;
        }

        if (spreadOrderbookSnapshot.DescendingOrderedBids[^1].CumulativeSizeInUserCurrency < SpreaderBotParameters.MinClipQuantityUserCurrency)
        {
            return false;
        }

        if (anchorLegFeedback.IsFinishedBuying
                || contraLegFeedback.IsFinishedSelling
                || spreaderBotFeedback.FinalSellTradeHasBeenPlaced)
        {
            return false;
        }

        if (_clock.UTCNow < _lastInsufficientBalanceToSellSpreadUTC.AddSeconds(SpreaderBotParameters.InsufficientBalanceLockoutSeconds))
        {
            return false;
        }

        // Selling the spread buys the anchor and sells the contra, so the anchor's buying power
        // and the contra's selling power limit it.
        var availablePower = _tradingPowerAdjustmentFactor * Math.Min(anchorLegFeedback.AvailableBalance.SpotAndNetModeBuyingPowerInUserCurrency, contraLegFeedback.AvailableBalance.SpotAndNetModeSellingPowerInUserCurrency);

        if (availablePower < SpreaderBotParameters.MinClipQuantityUserCurrency)
        {
            if (SpreaderBotParameters.TotalQuantityToSellUserCurrency != null)
            {
                await AddInfoLogEntryAndNotify
                                (
                                    "Insufficient available trading power in one of the legs to sell the spread for MinClipQuantityUserCurrency. " +
                                    "The spread won't be sold for the next " + SpreaderBotParameters.InsufficientBalanceLockoutSeconds + " seconds. " +
                                    "If you wanted this bot to finish, please top up the required margin / balances. " +
                                    "To safely account for fees, slippage and leverage considerations, " +
                                    "this bot only regards " + _tradingPowerAdjustmentFactor + " times the theoretical available trading power as usable.",
                                    dontPublish: false
                                );
                _lastInsufficientBalanceToSellSpreadUTC = _clock.UTCNow;
                return false;
            }
        }

        var sellAmount = Math.Min(availablePower, SpreaderBotParameters.MaxClipQuantityUserCurrency);

        int i = 0;

        // Example: threshold 15, sellAmount 3,000 and bids (20 bps, 1,000), (18, 3,500) stop at
        // index 1 on size, so i is 2 and the amount is min(3,500, 3,000) = 3,000.
        for (i = 0; i < spreadOrderbookSnapshot.DescendingOrderedBids.Count; i++)
        {
            if (spreadOrderbookSnapshot.DescendingOrderedBids[i].SpreadPriceInBps
                        <
                SpreaderBotParameters.SpreadAtWhichToSellTakerTakerInBps.Value)
            {
                break;
            }

            if (spreadOrderbookSnapshot.DescendingOrderedBids[i].CumulativeSizeInUserCurrency >= sellAmount)
            {
                i++;
                break;
            }
        }

        if (i == 0)
        {
            return false;
        }

        var amount = Math.Min(spreadOrderbookSnapshot.DescendingOrderedBids[i - 1].CumulativeSizeInUserCurrency, sellAmount);

        return await ExecuteTakerTakerTrades(_anchorLeg, _contraLeg, amount);
    }

    /// <summary>
    /// Sends both market orders concurrently for the same absolute size, with the sell leg negated,
    /// and clamps both to the clip range. It returns true once orders were attempted; an exchange
    /// rejection only logs inside PlaceMarketOrderOnLeg.
    /// </summary>
    private async Task<bool> ExecuteTakerTakerTrades(BotLeg buyLeg,
                                                     BotLeg sellLeg,
                                                     decimal quantity)
    {
        var tasks = new List<Task>();

         var absQty = Math.Abs(quantity);

        if (absQty > 0)
        {
            tasks.Add(PlaceMarketOrderOnLeg(buyLeg, absQty, true));
            tasks.Add(PlaceMarketOrderOnLeg(sellLeg, -absQty, true));

            // The pair counter rises before the orders complete, so it also counts pairs whose
            // orders then fail. ManageImbalanceOrWaitABit reads this counter.
            _spreaderBotFeedback.NumberOfPairTrades++;

            await Task.WhenAll(tasks).WithAggregatedExceptions();

            return true;
        }

        return false;
    }

    /// <summary>
    /// The buy quantity must be positive and the sell quantity negative. A side outside that is
    /// skipped. Nothing is clamped, so the remaining quantities are sent as they are.
    /// </summary>
    private async Task<bool> PlaceFinalTrades(BotLeg buyLeg, decimal buyQuantity, BotLeg sellLeg, decimal sellQuantityAsNegativeNumber)
    {
        var tasks = new List<Task>();

        var traded = false;

        if (buyQuantity > 0)
        {
            tasks.Add(PlaceMarketOrderOnLeg(buyLeg, buyQuantity, false));
            traded = true;
        }

        if (sellQuantityAsNegativeNumber < 0)
        {
            tasks.Add(PlaceMarketOrderOnLeg(sellLeg, sellQuantityAsNegativeNumber, false));
            traded = true;
        }

        if (tasks.Count > 0)
        {
            if (tasks.Count == 2)
            {
                // Only a two-sided final trade counts as a pair.
                _spreaderBotFeedback.NumberOfPairTrades++;
            }

            await Task.WhenAll(tasks).WithAggregatedExceptions();
        }

        return traded;
    }

    /// <summary>
    /// The base-class entry point sends market orders without clamping.
    /// </summary>
    protected override Task PlaceMarketOrderOnLeg(BotLeg leg, decimal signedQuantityUserCurrency)
    {
        return PlaceMarketOrderOnLeg(leg, signedQuantityUserCurrency, false);
    }

    /// <summary>
    /// Converts a signed user-currency quantity to the leg's quantity unit, rounds it down to the
    /// step size and places a market order whose side follows the sign. Failures before the call
    /// stamp the unsuccessful-order lockout. An unsupported market order also throws.
    /// </summary>
    private async Task PlaceMarketOrderOnLeg(BotLeg leg, decimal signedQuantityUserCurrency, bool clampOrderSize)
    {
        if (!leg.AccountInstrument.MarketOrdersSupported)
        {
            _lastUnsuccesfulOrderUTC = _clock.UTCNow;
            throw new NotImplementedException($"Unsuccessful market order. Exchange must support market orders for {_botInfo.BotName} on {leg.Params.LegName} leg. Order cannot be placed.");
        }

        Algos.Bots.Models.OrderQuantities oq = await GetOrderQuantities(leg, signedQuantityUserCurrency, clampOrderSize);

        // A null quantity comes from a failed conversion or a zero multiplier in
        // GetOrderQuantities.
        if (oq.SignedOutputQuantityInDefaultCurrency == null)
        {
            await AddInfoLogEntryAndNotify($"Unsuccessful market order instruction. Could not get quantity to trade inside {_botInfo.BotName} on {leg.Params.LegName} leg. Order cannot be placed.");
            _lastUnsuccesfulOrderUTC = _clock.UTCNow;
            return;
        }

        // Zero is reached when the request itself is zero or when rounding down to the step size
        // leaves nothing.
        if (oq.SignedOutputQuantityInDefaultCurrency.Value == 0)
        {
            await AddInfoLogEntryAndNotify($"Unsuccessful market order instruction. Instruction to place market order of size zero on {leg.Params.LegName} leg. Not placing this order.");
            _lastUnsuccesfulOrderUTC = _clock.UTCNow;
            return;
        }

        var placeOrder = new SWPlaceMarketOrder
        {
            SymbolSW = leg.Params.SymbolSW,
            Quantity = oq.SignedOutputQuantityInDefaultCurrency.Value,
            OrderSide = oq.SignedOutputQuantityInDefaultCurrency.Value < 0 ? OrderSide.Sell : OrderSide.Buy
        };

        placeOrder.AddOrderCreationSource(_botInfo.BotName);



        // Stamped before the call, so the order lockout starts even if PlaceOrder fails or throws.
        _lastTimePlacedOrders = _clock.UTCNow;

        var tf = await leg.PlaceOrder(placeOrder);

        // A rejected order is logged and starts the unsuccessful-order lockout, but does not
        // throw.
        if (tf.TradeState != TradeState.PlaceOrderSucceeded)
        {
            await AddWarningLogEntryAndNotify
                            (
                                $"Unsuccessful market order. Instruction to trade market order for {signedQuantityUserCurrency:F2} {_userCurrencyAtCreation} on {leg.Params.LegName} leg. " +
                                $"Lockout period will now apply before another order is placed. " +
                                $"Lockout period is " + SpreaderBotParameters.UnsuccesfulOrderLockoutSeconds + " seconds. Please carefully check the state of the bot. " +
                                $"ErrorMessage: " + tf.ErrorMessage
                            );
            _lastUnsuccesfulOrderUTC = _clock.UTCNow;
        }

        if (tf.TradeState == TradeState.PlaceOrderSucceeded)
        {
            // The user-currency figure is null only when the exchange rate was zero. The log then
            // reports the exchange quantity in its own currency instead.
            if (oq.SignedOutputQuantityInUserCurrency == null)
            {
                await AddInfoLogEntryAndNotify($"Successful market order. Instruction to trade market order for {signedQuantityUserCurrency:F2} {_userCurrencyAtCreation} on {leg.Params.LegName} leg. After {(clampOrderSize ? "clamping, " : "")}conversion and rounding a market order of {placeOrder.Quantity} {leg.AccountInstrument.GetDefaultQuantityCurrency()} was placed on the exchange.");
            }
            else
            {
                await AddInfoLogEntryAndNotify($"Successful market order. Instruction to trade market order for {signedQuantityUserCurrency:F2} {_userCurrencyAtCreation} on {leg.Params.LegName} leg. After {(clampOrderSize ? "clamping, " : "")}conversion and rounding a market order of {oq.SignedOutputQuantityInUserCurrency.Value:F2} {_userCurrencyAtCreation} was placed on the exchange.");
            }
        }
    }

    protected override Task PlaceLimitOrderOnLeg(BotLeg leg, decimal signedQuantityUserCurrency, decimal limitPrice, decimal? bestBidPrice = null, decimal? bestOfferPrice = null)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Signed input goes through clamping, conversion to the leg's quantity unit and rounding down.
    /// The result is then converted back to user currency. Output fields left null tell the caller
    /// the quantity could not be worked out.
    /// </summary>
    private async Task<Algos.Bots.Models.OrderQuantities> GetOrderQuantities(BotLeg leg, decimal signedQuantityUserCurrency, bool clampOrderSize)
    {
        var oq = new Algos.Bots.Models.OrderQuantities
        {
            SignedInputQuantityInUserCurrency = signedQuantityUserCurrency
        };

        if (oq.SignedInputQuantityInUserCurrency == 0)
        {
            oq.SignedOutputQuantityInDefaultCurrency = 0;
            oq.SignedOutputQuantityInUserCurrency = 0;
            return oq;
        }

        // Work is done on the absolute size, and the sign is reapplied to the rounded result.
        decimal sign = 1;
        if (signedQuantityUserCurrency < 0)
        {
            sign = -1;
        }



        decimal min = Math.Abs(SpreaderBotParameters.MinClipQuantityUserCurrency);
        decimal max = Math.Abs(SpreaderBotParameters.MaxClipQuantityUserCurrency);

        decimal absClampedQuantityUser;

        // With clamping, the size is forced into the range from the minimum to the maximum clip,
        // and a non-positive maximum means no upper bound. Example: with 100 and 5,000, a size of
        // 50 becomes 100, 8,000 becomes 5,000 and −300 becomes 300 before the sign is reapplied.
        if (clampOrderSize)
        {
            absClampedQuantityUser = Math.Clamp(Math.Abs(signedQuantityUserCurrency), min, max > 0 ? max : decimal.MaxValue);
        }
        else
        {
            absClampedQuantityUser = Math.Abs(signedQuantityUserCurrency);
        }

        var fromCurrency = _userCurrencyAtCreation;
        // Instruments quoted in multiplier units convert to the multiplier currency. All others
        // convert to their default quantity currency.
        var toCurrency = leg.AccountInstrument.DefaultQuantityCurrencyType == CurrencyType.IN_esMultiplierUnit
                            ? leg.AccountInstrument.GetMultiplierCurrency()
                            : leg.AccountInstrument.GetDefaultQuantityCurrency();
        // Only the returned exchange rate is used below. The converted amount is only checked for
        // null.
        var cc = await _botServicePackage
                            .TheCurrencyConverter
                            .ConvertCurrency
                                    (
                                        fromCurrency,
                                        toCurrency,
                                        0.1m,
                                        leg.Params.ExchangeName,
                                        leg.Params.ExchangeSite
                                    );

        if (cc.ReturnedValue == null || cc.ExchangeRate == null)
        {
            await AddInfoLogEntryAndNotify($"Unable to convert quantity from {fromCurrency} to {toCurrency} inside {_botInfo.BotName}.");
            return oq;
        }

        // A missing multiplier counts as 1. A zero multiplier leaves the outputs null because the
        // division below would fail.
        var multiplier = leg.AccountInstrument.Multiplier ?? 1M;

        if (multiplier == 0)
        {
            return oq;
        }

        // Example: 1,000 in user currency at a rate of 0.5 gives 500 units. For a multiplier-unit
        // instrument with multiplier 10, that is 50 contracts.
        var nonRoundedTradedQuantity = leg.AccountInstrument.DefaultQuantityCurrencyType != CurrencyType.IN_esMultiplierUnit
                                    ? absClampedQuantityUser * cc.ExchangeRate.Value
                                    : absClampedQuantityUser * cc.ExchangeRate.Value / multiplier;

        // Rounding down to the step size means the order never exceeds the converted request.
        var roundedTradedQuantity = InstrumentHelper.RoundQuantityStepSizeDown(leg.AccountInstrument, nonRoundedTradedQuantity);

        oq.SignedOutputQuantityInDefaultCurrency = roundedTradedQuantity * sign;

        if (cc.ExchangeRate.Value == 0)
        {
            return oq;
        }

        // The back-conversion reports what was actually sent. Example: 50 contracts × 10 / 0.5 =
        // 1,000 in user currency.
        oq.SignedOutputQuantityInUserCurrency = (oq.SignedOutputQuantityInDefaultCurrency * multiplier) / cc.ExchangeRate.Value;

        return oq;
    }

    /// <summary>
    /// Returns true when this pass must end, either because a rebalancing order was placed or
    /// because the bot is waiting out a large imbalance. An imbalance no larger than the minimum
    /// clip is left alone and returns false.
    /// </summary>
    private async Task<bool> ManageImbalanceOrWaitABit(
            DateTime now,
            BotLegFeedbackDTO anchorLegFeedback,
            BotLegFeedbackDTO contraLegFeedback,
            SpreaderBotFeedbackDTO spreaderBotFeedback
        )
    {
        var returnValue = false;

        // The imbalance is the net filled quantity across both legs in user currency. A null value
        // means no imbalance.
        var imbalanceExceedsClipQuantityMax = spreaderBotFeedback.NetFilledQuantityUserCurrency != null &&
                Math.Abs(spreaderBotFeedback.NetFilledQuantityUserCurrency.Value) > SpreaderBotParameters.MaxClipQuantityUserCurrency;

        // The window runs ImbalanceRectificationSeconds from the last order placement, giving
        // fills time to be reported before the bot reacts.
        var isTooSoonAfterOrderPlacement = now < _lastTimePlacedOrders.AddSeconds(SpreaderBotParameters.ImbalanceRectificationSeconds);

        // An imbalance above the maximum clip blocks trading within the window and triggers a
        // rebalance once the window has passed.
        if (imbalanceExceedsClipQuantityMax)
        {
            if (isTooSoonAfterOrderPlacement)
            {
                await AddInfoLogEntryAndNotify($"{GetBotName()} has an imbalance exceeding Max Clip Quantity. Trading will now lock out for a maximum of {SpreaderBotParameters.ImbalanceRectificationSeconds} seconds from the last trade whilst the imbalance exists. This allows a bit of time so that exchanges can provide feedback and reconciliations can happen. The last orders were placed at {_lastTimePlacedOrders.ToString("yyyy-MM-dd HH:mm:ss")}.", dontPublish: true);

                returnValue = true;
                return returnValue;
            }

            returnValue = await TradeToCloseImbalance(anchorLegFeedback, contraLegFeedback, spreaderBotFeedback);
            return returnValue;
        }

        // An imbalance above the minimum clip rebalances at once outside the window. Inside the
        // window it rebalances only when the pair count is a multiple of ten. Example: with 20
        // pairs it rebalances at once, and with 23 it waits.
        var imbalanceExceedsClipQuantityMin = spreaderBotFeedback.NetFilledQuantityUserCurrency != null &&
                                                Math.Abs(spreaderBotFeedback.NetFilledQuantityUserCurrency.Value) > SpreaderBotParameters.MinClipQuantityUserCurrency;

        if (imbalanceExceedsClipQuantityMin)
        {
            if (!isTooSoonAfterOrderPlacement)
            {
                returnValue = await TradeToCloseImbalance(anchorLegFeedback, contraLegFeedback, spreaderBotFeedback);
                return returnValue;
            }
            else
            {
                if (isTooSoonAfterOrderPlacement && spreaderBotFeedback.NumberOfPairTrades % 10 == 0)
                {
                    returnValue = await TradeToCloseImbalance(anchorLegFeedback, contraLegFeedback, spreaderBotFeedback);
                    return returnValue;
                }
            }
        }

        return returnValue;
    }

    /// <summary>
    /// Uses the sign of the net quantity to choose a leg that still has capacity on the needed
    /// side. It sends a clamped market order sized by the net amount, after flagging that
    /// rebalancing happened. If no leg has capacity, it throws, and OnOrderbookSnapshot passes the
    /// exception to its handlers.
    /// </summary>
    private async Task<bool> TradeToCloseImbalance(
            BotLegFeedbackDTO anchorLegFeedback,
            BotLegFeedbackDTO contraLegFeedback,
            SpreaderBotFeedbackDTO spreaderBotFeedback
        )
    {
        if (spreaderBotFeedback.NetFilledQuantityUserCurrency == null)
        {
            return false;
        }

        if (spreaderBotFeedback.NetFilledQuantityUserCurrency.Value > 0)
        {
            // With a positive net, the anchor is sold by the net amount if it still has sell
            // quantity left, shown by a negative remaining value. Otherwise the contra leg gets an
            // order of the positive net if it still has buy quantity left.
            if (anchorLegFeedback.SellQuantityRemainingUserCurrency < 0)
            {
                await AddInfoLogEntryAndNotify($"Rebalance trade: SpreaderBot is selling the anchor leg in order to close the imbalance.");
                _botInfo.ThereWereRebalancingTrades = true;
                await AddLogEntryAndNotify(_botInfo);
                await PlaceMarketOrderOnLeg(_anchorLeg, -1 * spreaderBotFeedback.NetFilledQuantityUserCurrency.Value, true);
                return true;
            }
            else if (contraLegFeedback.BuyQuantityRemainingUserCurrency > 0)
            {
                await AddInfoLogEntryAndNotify($"Rebalance trade: SpreaderBot is buying the contra leg in order to close the imbalance.");
                _botInfo.ThereWereRebalancingTrades = true;
                await AddLogEntryAndNotify(_botInfo);
                await PlaceMarketOrderOnLeg(_contraLeg, spreaderBotFeedback.NetFilledQuantityUserCurrency.Value, true);
                return true;
            }

            throw new SWException("The bot is in an imbalanced state but it doesn't have capacity to trade. Stopping bot as prudent measure.");
        }
        else
        {
            // With a negative net, the anchor gets an order of the negated net, which is positive,
            // if it can still buy. Otherwise the contra leg gets the negative net, which is a
            // sell, if it can still sell.
            if (anchorLegFeedback.BuyQuantityRemainingUserCurrency > 0)
            {
                await AddInfoLogEntryAndNotify($"Rebalance trade: SpreaderBot is buying the anchor leg in order to close the imbalance.");
                _botInfo.ThereWereRebalancingTrades = true;
                await AddLogEntryAndNotify(_botInfo);
                await PlaceMarketOrderOnLeg(_anchorLeg, -1 * spreaderBotFeedback.NetFilledQuantityUserCurrency.Value, true);
                return true;
            }
            else if (contraLegFeedback.SellQuantityRemainingUserCurrency < 0)
            {
                await AddInfoLogEntryAndNotify($"Rebalance trade: SpreaderBot is selling the contra leg in order to close the imbalance.");
                _botInfo.ThereWereRebalancingTrades = true;
                await AddLogEntryAndNotify(_botInfo);
                await PlaceMarketOrderOnLeg(_contraLeg, spreaderBotFeedback.NetFilledQuantityUserCurrency.Value, true);
                return true;
            }

            throw new SWException("The bot is in an imbalanced state but it doesn't have capacity to trade. Stopping bot as prudent measure.");
        }
    }

    /// <summary>
    /// A snapshot item updates candles with prices. A timer item only rolls them forward to its
    /// time.
    /// </summary>
    private async Task ProcessCandleWorkItem(CandleWorkItem workItem)
    {
        if (workItem.Snapshot != null)
        {
            await BuildCandles(workItem.Snapshot);
        }
        else
        {
            await PumpCandles(workItem.DateTimeUTC);
        }
    }

    /// <summary>
    /// Timer callback, so it is async void and catches everything itself. It enqueues a pump item
    /// only while monitoring or running, but re-arms the one-shot timer in every state until the
    /// bot is disposed.
    /// </summary>
    private async void CandlePumpTimerTick(object? state)
    {
        try
        {
            // A tick already in flight when Dispose runs stops here instead of enqueueing into a
            // disposed buffer.
            if (_disposed)
                return;

            if (_botInfo.State == BotState.Monitoring ||
                _botInfo.State == BotState.Running_I)
            {
                await _candleWorkBuffer.Enqueue(
                    CandleWorkItem.FromTimer(_clock.UTCNow)
                );
            }
        }
        catch (Exception ex)
        {
            try
            {
                await AddErrorLogEntryAndNotify(ex);
            }
            catch (Exception)
            {
                // Intentionally swallowed so timer callback does not throw into timer infrastructure.
            }
        }
        finally
        {
            try
            {
                // Re-arming in finally keeps the pump going after a failed tick. Disposal of the
                // timer between the callback and this call raises ObjectDisposedException, which
                // is caught.
                _candlePumpTimer?.Change(
                    CandlePumpIntervalMilliseconds,
                    Timeout.Infinite
                );
            }
            catch (ObjectDisposedException)
            {
                // Bot disposed between callback execution and timer rescheduling.
            }
        }
    }

    /// <summary>
    /// The first bid and first offer prices feed the bid and offer series of all three intervals.
    /// An empty side passes a null price, so that side only rolls forward. Notifications are
    /// gathered in a fixed series order and then enqueued in that order.
    /// </summary>
    private async Task BuildCandles(SpreadOrderbookSnapshot snapshot)
    {
        var bestBid = snapshot.Bids.FirstOrDefault()?.Price;
        var bestOffer = snapshot.Offers.FirstOrDefault()?.Price;

        // The spread symbol is built from both legs' exchange names and symbols. It is needed only
        // when a series opens its first candle.
        var spreadSymbolSW = Engine.Components.Orderbooks.SpreadOrderbookCalculator.BuildSpreadSymbolExchange(
            _anchorLeg.Params.ExchangeName.ToString(),
            _anchorLeg.Params.SymbolSW,
            _contraLeg.Params.ExchangeName.ToString(),
            _contraLeg.Params.SymbolSW
        );

        var notifications = new List<SpreadCandleDTOExtended>();

        notifications.AddRange(
            _oneSecondBidCandles.Apply(snapshot.DateTimeUTC, bestBid, spreadSymbolSW)
        );

        notifications.AddRange(
            _oneSecondOfferCandles.Apply(snapshot.DateTimeUTC, bestOffer, spreadSymbolSW)
        );

        notifications.AddRange(
            _oneMinuteBidCandles.Apply(snapshot.DateTimeUTC, bestBid, spreadSymbolSW)
        );

        notifications.AddRange(
            _oneMinuteOfferCandles.Apply(snapshot.DateTimeUTC, bestOffer, spreadSymbolSW)
        );

        notifications.AddRange(
            _tenMinuteBidCandles.Apply(snapshot.DateTimeUTC, bestBid, spreadSymbolSW)
        );

        notifications.AddRange(
            _tenMinuteOfferCandles.Apply(snapshot.DateTimeUTC, bestOffer, spreadSymbolSW)
        );

        await EnqueueCandleNotifications(notifications);
    }
    /// <summary>
    /// Pushes the clock time through all six series with no price or symbol. Quiet markets still
    /// close candles and open flat ones on time, and series with no candle yet stay empty.
    /// </summary>
    private async Task PumpCandles(DateTime dateTimeUTC)
    {
        var notifications = new List<SpreadCandleDTOExtended>();

        notifications.AddRange(
            _oneSecondBidCandles.Apply(dateTimeUTC, null, null)
        );

        notifications.AddRange(
            _oneSecondOfferCandles.Apply(dateTimeUTC, null, null)
        );

        notifications.AddRange(
            _oneMinuteBidCandles.Apply(dateTimeUTC, null, null)
        );

        notifications.AddRange(
            _oneMinuteOfferCandles.Apply(dateTimeUTC, null, null)
        );

        notifications.AddRange(
            _tenMinuteBidCandles.Apply(dateTimeUTC, null, null)
        );

        notifications.AddRange(
            _tenMinuteOfferCandles.Apply(dateTimeUTC, null, null)
        );

        await EnqueueCandleNotifications(notifications);
    }

    /// <summary>
    /// Notifications are enqueued one at a time, each awaited, so they enter the buffer in the
    /// order the series produced them.
    /// </summary>
    private async Task EnqueueCandleNotifications(
        IEnumerable<SpreadCandleDTOExtended> notifications
    )
    {
        foreach (var notification in notifications)
        {
            await _spreadCandleNotificationBuffer.Enqueue(notification);
        }
    }

    /// <summary>
    /// Returns two lists for the interval, offers first and bids second. Callers depend on that
    /// order. Intervals other than the three supported ones throw.
    /// </summary>
    public List<List<SpreadCandleDTO>> GetCandles(Interval interval)
    {
        var candles = new List<List<SpreadCandleDTO>>();

        switch (interval)
        {
            case Interval.OneSecond:
                candles.Add(
                    _oneSecondOfferCandles.GetCandles()
                );
                candles.Add(
                    _oneSecondBidCandles.GetCandles()
                );
                return candles;
            case Interval.OneMinute:
                candles.Add(
                    _oneMinuteOfferCandles.GetCandles()
                );
                candles.Add(
                    _oneMinuteBidCandles.GetCandles()
                );
                return candles;
            case Interval.TenMinutes:
                candles.Add(
                    _tenMinuteOfferCandles.GetCandles()
                );
                candles.Add(
                    _tenMinuteBidCandles.GetCandles()
                );
                return candles;
            default:
                throw new ArgumentException($"The interval {interval} is not yet catered for");
        }
    }

    /// <summary>
    /// Copies the top spread level of each side (average spread price in bps and size) into the
    /// feedback under the feedback semaphore, then notifies. An empty side keeps its previous
    /// values.
    /// </summary>
    private async Task UpdateSpreaderBotFeedbackFromSpreadOrderBookSnapshotAndNotifyIfNeeded(SpreadOrderbookSnapshot spreadOrderbookSnapshot)
    {
        if (spreadOrderbookSnapshot == null)
        {
            return;
        }

        await _botFeedbackSemaphore.WaitAsync();
        try
        {
            if (spreadOrderbookSnapshot.AscendingOrderedOffers.Count > 0)
            {
                _spreaderBotFeedback.SpreadOfferPriceInBps = spreadOrderbookSnapshot.AscendingOrderedOffers[0].AvgSpreadPriceInBps;
                _spreaderBotFeedback.SpreadOfferSizeInUserCurrency = spreadOrderbookSnapshot.AscendingOrderedOffers[0].SizeInUserCurrency;
            }

            if (spreadOrderbookSnapshot.DescendingOrderedBids.Count > 0)
            {
                _spreaderBotFeedback.SpreadBidPriceInBps = spreadOrderbookSnapshot.DescendingOrderedBids[0].AvgSpreadPriceInBps;
                _spreaderBotFeedback.SpreadBidSizeInUserCurrency = spreadOrderbookSnapshot.DescendingOrderedBids[0].SizeInUserCurrency;
            }

            await NotifyFeedbackChanged(_spreaderBotFeedback);
        }
        finally
        {
            _botFeedbackSemaphore.Release();
        }
    }

    /// <summary>
    /// Combines the two legs' feedback into the spread feedback under the feedback semaphore. This
    /// covers average spread prices, per-leg and net quantities, P&amp;L, balances, fees and maker
    /// share. It then logs and publishes, and finishes the bot once both sides are done.
    /// </summary>
    protected override async Task BotLegFeedBackUpdatedInternal()
    {
        // The wait is taken before the try, and the early returns inside the try still release the
        // semaphore in finally.
        await _botFeedbackSemaphore.WaitAsync();

        BotLegFeedbackDTO? anchorLegFeedback = null;
        BotLegFeedbackDTO? contraLegFeedback = null;

        try
        {
            if (!_botLegFeedback.TryGetValue(_anchorLeg.BotLegGuid, out anchorLegFeedback))
            {
                return;
            }

            if (!_botLegFeedback.TryGetValue(_contraLeg.BotLegGuid, out contraLegFeedback))
            {
                return;
            }


            // Buying the spread combines contra buys with anchor sells. The reference price is
            // their volume-weighted average price. Example: contra bought 2 at 101 and anchor sold
            // 2 at 100 give (202 + 200) / 4 = 100.5, and (101 − 100) / 100.5 × 10,000 ≈ 99.5 bps.
            decimal div = Math.Abs(contraLegFeedback.FilledQuantityBuysDefaultCurrency)
                            + Math.Abs(anchorLegFeedback.FilledQuantitySellsDefaultCurrency);

            if (div != 0)
            {
                decimal rawBuyPrice = ((contraLegFeedback.AverageBuyPriceQuote * contraLegFeedback.FilledQuantityBuysDefaultCurrency)
                                        + (anchorLegFeedback.AverageSellPriceQuote * Math.Abs(anchorLegFeedback.FilledQuantitySellsDefaultCurrency))) / div;

                if (rawBuyPrice != 0)
                {
                    _spreaderBotFeedback.AverageSpreadPurchasePriceInBps = ((contraLegFeedback.AverageBuyPriceQuote - anchorLegFeedback.AverageSellPriceQuote) / rawBuyPrice) * 10000;
                }
            }

            // Selling the spread combines anchor buys with contra sells, in the same way. Example:
            // anchor bought 1 at 100 and contra sold 1 at 102 give a reference of 101 and (102 −
            // 100) / 101 × 10,000 ≈ 198 bps.
            div = Math.Abs(anchorLegFeedback.FilledQuantityBuysDefaultCurrency)
                   + Math.Abs(contraLegFeedback.FilledQuantitySellsDefaultCurrency);

            if (div != 0)
            {
                decimal rawSalePrice = ((anchorLegFeedback.AverageBuyPriceQuote * anchorLegFeedback.FilledQuantityBuysDefaultCurrency)
                                        + (contraLegFeedback.AverageSellPriceQuote * Math.Abs(contraLegFeedback.FilledQuantitySellsDefaultCurrency))) / div;

                if (rawSalePrice != 0)
                {
                    _spreaderBotFeedback.AverageSpreadSalePriceInBps = ((contraLegFeedback.AverageSellPriceQuote - anchorLegFeedback.AverageBuyPriceQuote) / rawSalePrice) * 10000;
                }
            }

            _spreaderBotFeedback.AnchorFilledQuantityBuysUserCurrency = anchorLegFeedback.FilledQuantityBuysUserCurrency;
            _spreaderBotFeedback.AnchorFilledQuantitySellsUserCurrency = anchorLegFeedback.FilledQuantitySellsUserCurrency;
            _spreaderBotFeedback.AnchorBuyQuantityRemainingUserCurrency = anchorLegFeedback.BuyQuantityRemainingUserCurrency;
            _spreaderBotFeedback.AnchorSellQuantityRemainingUserCurrency = anchorLegFeedback.SellQuantityRemainingUserCurrency;
            // Sells are negative, so adding them nets the leg. Example: buys of 5,000 and sells of
            // −3,000 give 2,000.
            _spreaderBotFeedback.AnchorNetFilledQuantityUserCurrency = _spreaderBotFeedback.AnchorFilledQuantityBuysUserCurrency + _spreaderBotFeedback.AnchorFilledQuantitySellsUserCurrency;
            _spreaderBotFeedback.AnchorUPnLUserCurrencyGrossOfFees = anchorLegFeedback.UPnLUserCurrencyGrossOfFees;

            _spreaderBotFeedback.ContraFilledQuantityBuysUserCurrency = contraLegFeedback.FilledQuantityBuysUserCurrency;
            _spreaderBotFeedback.ContraFilledQuantitySellsUserCurrency = contraLegFeedback.FilledQuantitySellsUserCurrency;
            _spreaderBotFeedback.ContraBuyQuantityRemainingUserCurrency = contraLegFeedback.BuyQuantityRemainingUserCurrency;
            _spreaderBotFeedback.ContraSellQuantityRemainingUserCurrency = contraLegFeedback.SellQuantityRemainingUserCurrency;
            _spreaderBotFeedback.ContraNetFilledQuantityUserCurrency = _spreaderBotFeedback.ContraFilledQuantityBuysUserCurrency + _spreaderBotFeedback.ContraFilledQuantitySellsUserCurrency;
            _spreaderBotFeedback.ContraUPnLUserCurrencyGrossOfFees = contraLegFeedback.UPnLUserCurrencyGrossOfFees;

            // The sum of both legs' nets is the imbalance that ManageImbalanceOrWaitABit and
            // TradeToCloseImbalance act on.
            _spreaderBotFeedback.NetFilledQuantityUserCurrency = _spreaderBotFeedback.AnchorNetFilledQuantityUserCurrency + _spreaderBotFeedback.ContraNetFilledQuantityUserCurrency;

            // A leg without P&L yet counts as zero, so the total is never null.
            _spreaderBotFeedback.RPnLUserCurrencyGrossOfFees = (anchorLegFeedback.RPnLUserCurrencyGrossOfFees ?? 0) + (contraLegFeedback.RPnLUserCurrencyGrossOfFees ?? 0);
            _spreaderBotFeedback.UPnLUserCurrencyGrossOfFees = (anchorLegFeedback.UPnLUserCurrencyGrossOfFees ?? 0) + (contraLegFeedback.UPnLUserCurrencyGrossOfFees ?? 0);

            // A balance is stored, and the feedback marked dirty, only when it is new or differs
            // by != from the stored one.
            if (!_botFeedback.BotLegAvailableBalances.TryGetValue(_anchorLeg.BotLegGuid, out AvailableBalanceDTO? abdto) || abdto != anchorLegFeedback.AvailableBalance)
            {
                _botFeedback.BotLegAvailableBalances[_anchorLeg.BotLegGuid] = anchorLegFeedback.AvailableBalance;
                _botFeedback.IsDirty = true;
            }

            if (!_botFeedback.BotLegAvailableBalances.TryGetValue(_contraLeg.BotLegGuid, out AvailableBalanceDTO? cbdto) || cbdto != contraLegFeedback.AvailableBalance)
            {
                _botFeedback.BotLegAvailableBalances[_contraLeg.BotLegGuid] = contraLegFeedback.AvailableBalance;
                _botFeedback.IsDirty = true;
            }

            _spreaderBotFeedback.ExchangeFeesPaidInUserCurrency = anchorLegFeedback.ExchangeFeesPaidInUserCurrency + contraLegFeedback.ExchangeFeesPaidInUserCurrency;

            // Gross traded volume per leg, with buys and sells both taken as absolute values.
            var anchorAbsQty = Math.Abs(_spreaderBotFeedback.AnchorFilledQuantityBuysUserCurrency) + Math.Abs(_spreaderBotFeedback.AnchorFilledQuantitySellsUserCurrency);
            var contraAbsQty = Math.Abs(_spreaderBotFeedback.ContraFilledQuantityBuysUserCurrency) + Math.Abs(_spreaderBotFeedback.ContraFilledQuantitySellsUserCurrency);

            if (anchorAbsQty + contraAbsQty != 0)
            {
                // Maker share is weighted by each leg's volume. Fees in bps are fees over total
                // volume. Example: fees of 5 on a volume of 10,000 give 5 bps.
                _spreaderBotFeedback.MakerPercentage = ((anchorAbsQty * anchorLegFeedback.MakerPercentage) + (contraAbsQty * contraLegFeedback.MakerPercentage)) / (anchorAbsQty + contraAbsQty);
                _spreaderBotFeedback.ExchangeFeesPaidInBasisPoints = (_spreaderBotFeedback.ExchangeFeesPaidInUserCurrency / (anchorAbsQty + contraAbsQty)) * 10000;
            }

            _spreaderBotFeedback.ProfitUserCurrency = anchorLegFeedback.ProfitUserCurrency + contraLegFeedback.ProfitUserCurrency;

            if (_botFeedback.IsDirty && BuildConfigStatics.IsDebug)
            {
                await AddLogEntry(anchorLegFeedback);
                await AddLogEntry(contraLegFeedback);
            }

            await AddLogEntryAndNotify(_botFeedback);

            // Null means leg feedback is missing, and then nothing happens. Once both sides are
            // done, the bot is marked finished and all open orders are cancelled.
            var iAmBuyingAndSelling = await CheckIfBotIsFinishedBuyingAndSelling();

            if (iAmBuyingAndSelling is not null && (bool)iAmBuyingAndSelling)
            {
                await SetBotToFinishedRunning();
                await CancelAllOpenOrdersInternal();
            }
        }
        finally
        {
            _botFeedbackSemaphore.Release();
        }
    }

    /// <summary>
    /// Timer callback, so it is async void. Each tick runs the base capture, re-checks currency
    /// conversion, the user currency and net mode, thins the snapshots when full, and records a new
    /// snapshot. It then re-arms itself, or stops for good when capture should end. Any exception
    /// stops the timer.
    /// </summary>
    protected async void DataCaptureAndFeedback_Timer_Tick(object? state)
    {
        var waitTime = _defaultDataCaptureAndFeedbackTimerInterval;

        try
        {
            await DataCaptureAndFeedback_Timer_Tick_Base();

            await EnsureThatCurrencyConversionWorks(_anchorLeg.AccountInstrument
                                    , _botServicePackage.EngineSettingsService.GetUserBaseCurrency()
                                    , _botServicePackage.TheCurrencyConverter);

            await EnsureThatCurrencyConversionWorks(_contraLeg.AccountInstrument
                                    , _botServicePackage.EngineSettingsService.GetUserBaseCurrency()
                                    , _botServicePackage.TheCurrencyConverter);

            // The bot's quantities were fixed in the user currency at creation, so a changed
            // setting throws and ends the timer through the catch below.
            if (_userCurrencyAtCreation != _botServicePackage.EngineSettingsService.GetUserBaseCurrency())
            {
                throw new Exception("The UserCurrency was changed: it is no longer the same as when the bot was started. Please do not change it whilst running a bot. Bot will now stop.");
            }

            EnsureThatAccountInstrumentsAreStillInNetMode();

            // When the cap is reached, every other snapshot is kept (indices 0, 2, 4 …) and the
            // interval is doubled. Example: 1,000 snapshots at 5,000 ms become 500 at 10,000 ms,
            // so the history keeps covering the whole run at half the density.
            if (_botFeedbackSnapshots.Count >= _botInfo.MaxNumberOfItemsInFeedbackSnapshots)
            {
                IEnumerable<BotFeedbackDTO> trimmed = _botFeedbackSnapshots
                .Where((item, index) => index % 2 == 0);

                _botFeedbackSnapshots = new(trimmed);

                // Increment by default interval.
                _defaultDataCaptureAndFeedbackTimerInterval = _defaultDataCaptureAndFeedbackTimerInterval * 2;
                waitTime = _defaultDataCaptureAndFeedbackTimerInterval;
            }

            await TakeSpreaderBotFeedbackSnapshotAndNotify();

            if (ShouldStopDataCaptureAndFeedbackTimer())
            {
                // −1 leaves the timer unscheduled after the Change below. Subscriptions and leg
                // timers are shut down here because no further capture will follow.
                waitTime = -1; // Stop the timer from being called again.

                await StopPublicSubscriptions();
                await StopPrivateSubscriptions();
                StopOnlineMonitorSubscription();

                GetBotLegs().ForEach(l => l.StopDataCaptureAndFeedbackTimer());

                if (BuildConfigStatics.IsDebug)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(6000);
                            await WriteBotLogsToCSV();
                        }
                        catch (Exception)
                        {

                        }
                    });
                }
            }

            _dataCaptureAndFeedbackTimer?.Change(waitTime, -1);
        }
        catch (Exception ex)
        {
            try
            {
                await HandleExceptionInMainCodePath(ex);
                await BotSpecificExceptionHandling(ex);
                // Disabling the timer after a failure stops the same error from repeating every
                // interval.
                _dataCaptureAndFeedbackTimer?.Change(-1, -1); //Ensure that we stop the timer.
            }
            catch (Exception)
            {

            }
        }
    }

    /// <summary>
    /// The derived DTO is both kept in the snapshot queue and queued for notification.
    /// </summary>
    private async Task TakeSpreaderBotFeedbackSnapshotAndNotify()
    {
        var botfeedback = _spreaderBotFeedback.GetDerivedDTO();
        _botFeedbackSnapshots.Enqueue(botfeedback);
        await _botFeedbackSnapshotNotificationBuffer.Enqueue(botfeedback);
    }

    /// <summary>
    /// The buy side counts as done when the contra has finished buying, the anchor has finished
    /// selling or a final buy was placed. The sell side mirrors this. The result is true only when
    /// both sides are done, and null when either leg has no spreader feedback yet.
    /// </summary>
    protected override Task<bool?> CheckIfBotIsFinishedBuyingAndSelling()
    {
        if (!TryGetAnchorLegFeedbackDTO(out SpreaderBotLegFeedbackDTO? anchorLegFeedback))
        {
            return Task.FromResult<bool?>(default);
        }

        if (!TryGetContraLegFeedbackDTO(out SpreaderBotLegFeedbackDTO? contraLegFeedback))
        {
            return Task.FromResult<bool?>(default);
        }

        var willFinishBuying = contraLegFeedback.IsFinishedBuying
                                    || anchorLegFeedback.IsFinishedSelling
                                    || _spreaderBotFeedback.FinalBuyTradeHasBeenPlaced;

        var willFinishSelling = anchorLegFeedback.IsFinishedBuying
                                    || contraLegFeedback.IsFinishedSelling
                                    || _spreaderBotFeedback.FinalSellTradeHasBeenPlaced;

        return Task.FromResult<bool?>(willFinishBuying && willFinishSelling);
    }

    /// <summary>
    /// A missing entry gives false with a null output. A found entry is cast directly, so an info
    /// object of another type throws InvalidCastException.
    /// </summary>
    private bool TryGetAnchorLegInfoDTO(out SpreaderBotLegInfoDTO? spreaderBotLegInfoDTO)
    {
        var typeOfDTO = _botLegInfo.TryGetValue(_anchorLeg.BotLegGuid, out BotLegInfoDTO? bidto);

        if (!typeOfDTO)
        {
            spreaderBotLegInfoDTO = null;
            return typeOfDTO;
        }

        spreaderBotLegInfoDTO = (SpreaderBotLegInfoDTO?)bidto;

        return typeOfDTO;
    }

    private bool TryGetContraLegInfoDTO(out SpreaderBotLegInfoDTO? spreaderBotLegInfoDTO)
    {
        var typeOfDTO = _botLegInfo.TryGetValue(_contraLeg.BotLegGuid, out BotLegInfoDTO? bidto);

        if (!typeOfDTO)
        {
            spreaderBotLegInfoDTO = null;
            return typeOfDTO;
        }

        spreaderBotLegInfoDTO = (SpreaderBotLegInfoDTO?)bidto;

        return typeOfDTO;
    }


    /// <summary>
    /// Unlike the info lookups, a feedback object of another type gives false rather than throwing.
    /// </summary>
    private bool TryGetAnchorLegFeedbackDTO(out SpreaderBotLegFeedbackDTO? spreaderBotLegFeedbackDTO)
    {
        spreaderBotLegFeedbackDTO = null;

        if (_botLegFeedback.TryGetValue(_anchorLeg.BotLegGuid, out BotLegFeedbackDTO? alfdto))
        {
            if (alfdto != null)
            {
                if (alfdto is SpreaderBotLegFeedbackDTO)
                {
                    spreaderBotLegFeedbackDTO = (SpreaderBotLegFeedbackDTO)alfdto;
                    return true;
                }
            }
        }

        return false;
    }

    private bool TryGetContraLegFeedbackDTO(out SpreaderBotLegFeedbackDTO? spreaderBotLegFeedbackDTO)
    {
        spreaderBotLegFeedbackDTO = null;

        if (_botLegFeedback.TryGetValue(_contraLeg.BotLegGuid, out BotLegFeedbackDTO? clfdto))
        {
            if (clfdto != null)
            {
                if (clfdto is SpreaderBotLegFeedbackDTO)
                {
                    spreaderBotLegFeedbackDTO = (SpreaderBotLegFeedbackDTO)clfdto;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Copies both taker thresholds into the feedback under the feedback semaphore, then logs and
    /// publishes it. Create and TryEditParams call this after storing parameters.
    /// </summary>
    private async Task UpdateSpreaderBotFeedbackFromSpreaderBotParameters()
    {
        await _botFeedbackSemaphore.WaitAsync();
        try
        {
            _spreaderBotFeedback.SpreadAtWhichToBuyTakerTaker = SpreaderBotParameters.SpreadAtWhichToBuyTakerTakerInBps;
            _spreaderBotFeedback.SpreadAtWhichToSellTakerTaker = SpreaderBotParameters.SpreadAtWhichToSellTakerTakerInBps;

            await AddLogEntryAndNotify(_spreaderBotFeedback);
        }
        finally
        {
            _botFeedbackSemaphore.Release();
        }
    }

    /// <summary>
    /// Lifted comparisons on nullable decimals are false when either side is null, so overlap needs
    /// both thresholds set with buy at or above sell. Example: 15 and 15 overlap; 10 and 15 do not.
    /// </summary>
    private static bool DoSpreadsOverlap(SpreaderBotParametersDTO spreaderSpecificPrms)
    {
        var buySpreadInBps = spreaderSpecificPrms.SpreadAtWhichToBuyTakerTakerInBps;
        var sellSpreadInBps = spreaderSpecificPrms.SpreadAtWhichToSellTakerTakerInBps;

        return buySpreadInBps >= sellSpreadInBps && buySpreadInBps.HasValue && sellSpreadInBps.HasValue;
    }

    /// <summary>
    /// Throws if either account or instrument cannot be found. Otherwise the larger leg minimum
    /// wins, so a clip is tradeable on both legs.
    /// </summary>
    private static async Task<decimal> GetCustomMinimumInUserCurrency(BotLegParameterDTO anchorLegParameter, BotLegParameterDTO contraLegParameter, string userCurrency, ISubWay subWay, ITheCurrencyConverter theCurrencyConverter)
    {
        TryGetSWExchangesAndAccountInstruments(anchorLegParameter, contraLegParameter, subWay, out _, out var aiAnchor, out _, out var aiContra);

        var customMinAnchor = await GetCustomMinimumOfQuantityAndValueInUserCurrency(aiAnchor, userCurrency, theCurrencyConverter);
        var customMinContra = await GetCustomMinimumOfQuantityAndValueInUserCurrency(aiContra, userCurrency, theCurrencyConverter);

        return Math.Max(customMinAnchor, customMinContra);
    }

    /// <summary>
    /// A leg maximum of zero means unknown and is ignored. Example: 40,000 and 0 give 40,000;
    /// 40,000 and 30,000 give 30,000; 0 and 0 give null.
    /// </summary>
    private static async Task<decimal?> GetCustomMaximumInUserCurrency(BotLegParameterDTO anchorLegParameter, BotLegParameterDTO contraLegParameter, string userCurrency, ISubWay subWay, ITheCurrencyConverter theCurrencyConverter)
    {
        TryGetSWExchangesAndAccountInstruments(anchorLegParameter, contraLegParameter, subWay, out _, out var aiAnchor, out _, out var aiContra);

        var customMaxAnchor = await GetMaximumOfQuantityAndValueInUserCurrency(aiAnchor, userCurrency, theCurrencyConverter);
        var customMaxContra = await GetMaximumOfQuantityAndValueInUserCurrency(aiContra, userCurrency, theCurrencyConverter);

        var hasAnchor = customMaxAnchor != 0;
        var hasContra = customMaxContra != 0;

        if (!hasAnchor && !hasContra)
        {
            return null;
        }

        if (!hasAnchor)
        {
            return customMaxContra;
        }

        if (!hasContra)
        {
            return customMaxAnchor;
        }

        return Math.Min(customMaxAnchor, customMaxContra);
    }

    /// <summary>
    /// Despite the Try name this returns nothing and throws on the first missing item. The checks
    /// run in order: anchor account, anchor instrument, contra account, contra instrument.
    /// </summary>
    private static void TryGetSWExchangesAndAccountInstruments(BotLegParameterDTO anchorLegParameter, BotLegParameterDTO contraLegParameter, ISubWay subWay, out ISWExchange swExAnchor, out AccountInstrumentDTO aiAnchor, out ISWExchange swExContra, out AccountInstrumentDTO aiContra)
    {
        if (!subWay.TryGetSWExchange(anchorLegParameter.ApiKeyUniqueId, out swExAnchor))
        {
            throw new Exception("Unable to get anchor account.");
        }

        if (!swExAnchor.TryGetAccountInstrument(anchorLegParameter.SymbolSW, out aiAnchor))
        {
            throw new Exception("Unable to get anchor instrument.");
        }

        if (!subWay.TryGetSWExchange(contraLegParameter.ApiKeyUniqueId, out swExContra))
        {
            throw new Exception("Unable to get contra account.");
        }

        if (!swExContra.TryGetAccountInstrument(contraLegParameter.SymbolSW, out aiContra))
        {
            throw new Exception("Unable to get contra instrument.");
        }
    }

    private static bool QuoteCurrenciesAreSame(BotLegParameterDTO anchorLegParameter, BotLegParameterDTO contraLegParameter, ISubWay subWay)
    {
        TryGetSWExchangesAndAccountInstruments(anchorLegParameter, contraLegParameter, subWay, out _, out var aiAnchor, out _, out var aiContra);

        var qouteCurrencyAnchor = aiAnchor.QuoteCurrency;
        var qouteCurrencyContra = aiContra.QuoteCurrency;

        return qouteCurrencyAnchor == qouteCurrencyContra;
    }

    /// <summary>
    /// Gives 0 when the instrument has no minimum value or the conversion returns no value.
    /// </summary>
    private static async Task<decimal> GetMinimumValueInUserCurrency(AccountInstrumentDTO ai, string userCurrency, ITheCurrencyConverter theCurrencyConverter)
    {
        decimal minValInUser = default;

        if (ai.MinValue != null)
        {
            var cr = await theCurrencyConverter.ConvertCurrency(ai.MinValueCurrency, userCurrency, ai.MinValue, ai.ExchangeName, ai.ExchangeSite);

            minValInUser = cr.ReturnedValue.GetValueOrDefault();
        }

        return minValInUser;
    }

    /// <summary>
    /// Converts the minimum quantity from the instrument's quantity currency to user currency. For
    /// multiplier-unit instruments the result is scaled by the multiplier. Example: a minimum of 1
    /// contract converting to 2, with multiplier 10, gives 20. No minimum, or a failed conversion,
    /// gives 0.
    /// </summary>
    private static async Task<decimal> GetMinimumQuantityInUserCurrency(AccountInstrumentDTO ai, string userCurrency, ITheCurrencyConverter theCurrencyConverter)
    {
        decimal minValInUser = default;

        if (ai.MinQuantity != null)
        {
            var fromCurrency = ai.DefaultQuantityCurrencyType == CurrencyType.IN_esMultiplierUnit
                                            ? ai.GetMultiplierCurrency()
                                            : ai.GetDefaultQuantityCurrency();

            var cr = await theCurrencyConverter
                                .ConvertCurrency
                                    (
                                        fromCurrency,
                                        userCurrency,
                                        ai.MinQuantity,
                                        ai.ExchangeName,
                                        ai.ExchangeSite
                                    );

            if (cr.ReturnedValue != null)
            {
                var multiplier = ai.Multiplier ?? 1;

                if (ai.DefaultQuantityCurrencyType == CurrencyType.IN_esMultiplierUnit)
                {
                    cr.ReturnedValue *= multiplier;
                }
            }

            minValInUser = cr.ReturnedValue.GetValueOrDefault();
        }

        return minValInUser;
    }

    /// <summary>
    /// Twice the larger of the two minimums. Example: a quantity minimum of 20 and a value minimum
    /// of 5 give 40.
    /// </summary>
    private static async Task<decimal> GetCustomMinimumOfQuantityAndValueInUserCurrency(AccountInstrumentDTO ai, string userCurrency, ITheCurrencyConverter theCurrencyConverter)
    {
        var minQuantityUser = await GetMinimumQuantityInUserCurrency(ai, userCurrency, theCurrencyConverter);

        var minValueInUser = await GetMinimumValueInUserCurrency(ai, userCurrency, theCurrencyConverter);

        return 2 * Math.Max(minQuantityUser, minValueInUser);
    }

    /// <summary>
    /// The smaller of the converted maximum quantity and maximum value is kept, then cut to 80%.
    /// Example: 100,000 and 50,000 give 40,000. With neither available the result is 0, which the
    /// caller treats as unknown.
    /// </summary>
    private static async Task<decimal> GetMaximumOfQuantityAndValueInUserCurrency(AccountInstrumentDTO ai, string userCurrency, ITheCurrencyConverter theCurrencyConverter)
    {
        decimal maxQuantityOrValueInUser = default;

        // The maximum quantity is first converted from the instrument's quantity currency and
        // scaled by the multiplier for multiplier-unit instruments.
        var maxQuantity = InstrumentHelper
                                .GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(ai);

        if (maxQuantity != null)
        {
            var fromCurrency = ai.DefaultQuantityCurrencyType == CurrencyType.IN_esMultiplierUnit
                                                ? ai.GetMultiplierCurrency()
                                                : ai.GetDefaultQuantityCurrency();

            var cr = await theCurrencyConverter
                                .ConvertCurrency
                                    (
                                        fromCurrency,
                                        userCurrency,
                                        maxQuantity,
                                        ai.ExchangeName,
                                        ai.ExchangeSite
                                    );

            if (cr.ReturnedValue != null)
            {
                var multiplier = ai.Multiplier ?? 1;

                maxQuantityOrValueInUser = ai.DefaultQuantityCurrencyType == CurrencyType.IN_esMultiplierUnit
                                            ? cr.ReturnedValue.Value * multiplier
                                            : cr.ReturnedValue.Value;
            }
        }

        // The maximum value is looked up for limit GTC orders.
        var maxValue = InstrumentHelper
                            .GetMaxValueWithSafetyMarginBasedOnOrderTypeInMaxValueCurrency(ai, OrderType.Limit, TimeInForce.GTC);

        if (maxValue != null)
        {
            var cr = await theCurrencyConverter
                                        .ConvertCurrency
                                            (
                                                ai.MaxValueCurrency,
                                                userCurrency,
                                                maxValue,
                                                ai.ExchangeName,
                                                ai.ExchangeSite
                                            );

            // The value figure replaces the quantity figure when it is smaller or when no quantity
            // figure exists.
            if (cr.ReturnedValue != null && (maxQuantityOrValueInUser == 0 || cr.ReturnedValue < maxQuantityOrValueInUser))
            {
                maxQuantityOrValueInUser = cr.ReturnedValue.Value;
            }
        }

        return .8m * maxQuantityOrValueInUser;
    }

    /// <summary>
    /// Converts a small amount from the leg's quantity or multiplier currency into the user
    /// currency. A missing result throws, which stops start-up and ends the data-capture timer when
    /// called from its tick.
    /// </summary>
    private static async Task EnsureThatCurrencyConversionWorks(Engine.Models.Private.AccountInstrument ai, string userCurrency, Engine.Exchanges.CurrencyConverters.TheCurrencyConverter theCurrencyConverter)
    {
        CurrencyConversion? cr = null;

        if (ai.DefaultQuantityCurrencyType == CurrencyType.IN_esMultiplierUnit)
        {
            cr = await theCurrencyConverter.ConvertCurrency(ai.GetMultiplierCurrency(), userCurrency, 0.1M, ai.ExchangeName, ai.ExchangeSite);
        }
        else
        {
            cr = await theCurrencyConverter.ConvertCurrency(ai.GetDefaultQuantityCurrency(), userCurrency, 0.1M, ai.ExchangeName, ai.ExchangeSite);
        }

        if (cr == null || cr.ReturnedValue == null)
        {
            throw new Exception($"Unable to perform currency conversion from {ai.GetDefaultQuantityCurrency()} to {userCurrency}. Usercurrency is the main point of reference for this bot and an inability to do currency conversions will be detrimental to its operation. This bot will now stop.");
        }
    }

    /// <summary>
    /// Only perpetuals and futures are checked. A leg on any other kind is never rejected for hedge
    /// mode here.
    /// </summary>
    private void EnsureThatAccountInstrumentsAreStillInNetMode()
    {
        foreach (var item in _botLegs.Values)
        {
            if (_derivativeInstrumentKindsToCheckForNetMode.Contains(item.AccountInstrument.InstrumentKind))
            {
                if (item.AccountInstrument.HedgeMode)
                {
                    throw new Exception($"The instrument on the {item.Params.LegName} leg of the Spreader bot has changed to Hedge Mode. Hedge mode not supported in spreader bot. Please keep instrument in nett mode / one-way mode. The bot will now stop.");
                }
            }
        }
    }

    /// <summary>
    /// Publishes the current feedback so the state at the time of the failure is visible.
    /// </summary>
    protected override Task BotSpecificExceptionHandling(Exception ex)
    {
        return AddLogEntryAndNotify(_botFeedback);
    }

    private HashSet<InstrumentKind> _derivativeInstrumentKindsToCheckForNetMode = new()
    {
        InstrumentKind.PERP,
        InstrumentKind.FUTURE
    };

    /// <summary>
    /// The candle timer is stopped and disposed first so no new pump work is enqueued. A tick
    /// already running is covered by the disposed check and the ObjectDisposedException catch in
    /// CandlePumpTimerTick. Subscribers are cleared and the base class disposed before the buffers
    /// are released.
    /// </summary>
    public override void Dispose()
    {
        _candlePumpTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _candlePumpTimer?.Dispose();

        _spreadOrderbookSnapshotSubscribers.Clear();
        _spreadCandlesSubscribers.Clear();

        base.Dispose();

        _botServicePackage.BufferManager.DisposeOfBuffer(_spreadOrderbookSnapshotNotificationBuffer);
        _botServicePackage.BufferManager.DisposeOfBuffer(_updateSpreaderBotFeedbackFromSpreadOrderBookSnapshot);
        _botServicePackage.BufferManager.DisposeOfBuffer(_candleWorkBuffer);
        _botServicePackage.BufferManager.DisposeOfBuffer(_spreadCandleNotificationBuffer);
    }

    #endregion

}
