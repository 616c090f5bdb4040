using System.Collections.Concurrent;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Algos.Bots.Models;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.DTO.Algo.Bots.Legs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.Models.Logging;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Bots;

/// <summary>
/// The shared life of a bot that trades on several legs. Created (Initiated) goes to Monitoring
/// with StartMonitoringOnly, which lets the legs follow their markets and accounts, then to
/// Running with StartRunning, and ends Stopped or FinishedRunning. The legs report their books,
/// orders, fills, feedback and trades to the bot, which keeps them, logs them to its own file and
/// publishes them through per-bot buffers.
/// </summary>
public abstract class Bot : IBot, IDisposable
{
    /// <summary>
    /// Error counts as terminal too, so an errored bot is never moved to Error again and can be
    /// archived.
    /// </summary>
    private static readonly HashSet<BotState> _terminalStates = [BotState.Stopped, BotState.FinishedRunning, BotState.Error];

    protected readonly ILogger _logger;
    protected readonly IClock _clock;
    protected readonly BotServicePackage _botServicePackage;
    protected readonly BotFather _botFather;

    protected BotInfo _botInfo;
    protected BotFeedback _botFeedback = null!;
    protected BotParametersDTO _botParameters = new();
    protected object? _botExpectations;
    protected string _userCurrencyAtCreation = "";
    protected bool _disposed;

    protected readonly SWConcDictionary<Guid, BotLeg> _botLegs = new();
    protected readonly SWConcDictionary<Guid, BotLegFeedbackDTO> _botLegFeedback = new();
    protected readonly SWConcDictionary<Guid, BotLegInfoDTO> _botLegInfo = new();
    protected readonly SWConcDictionary<Guid, OrderBookSnapshot> _botLegOrderbookSnapshots = new();
    protected ConcurrentQueue<BotFeedbackDTO> _botFeedbackSnapshots = new();
    protected readonly ConcurrentQueue<BotTradeFeedbackDTO> _botTradeFeedback = new();

    protected Timer? _dataCaptureAndFeedbackTimer;
    protected int _defaultDataCaptureAndFeedbackTimerInterval = 5000;

    private FilePerProcessLogger<BotLogEntryDTO>? _botLogger;

    private readonly SWSingleActionBuffer<BotLogEntryDTO> _logNotificationBuffer;
    private readonly SWSingleActionBuffer<BotInfoDTO> _infoNotificationBuffer;
    private readonly SWSingleActionBuffer<BotFeedbackDTO> _feedbackNotificationBuffer;
    protected readonly SWSingleActionBuffer<BotFeedbackDTO> _botFeedbackSnapshotNotificationBuffer;
    private readonly SWSingleActionBuffer<BotOrdersDTO> _orderNotificationBuffer;
    private readonly SWSingleActionBuffer<BotFillsDTO> _fillNotificationBuffer;
    private readonly SWSingleActionBuffer<BotTradeFeedbackDTO> _tradeFeedbackNotificationBuffer;
    private readonly SWSingleActionBuffer<BotLegInfoDTO> _legInfoNotificationBuffer;
    private readonly SWSingleActionBuffer<BotLegFeedbackDTO> _legFeedbackNotificationBuffer;

    private readonly ConcurrentHashSet<Func<BotLogEntryDTO, Task>> _logSubscribers = new();
    private readonly ConcurrentHashSet<Func<BotInfoDTO, Task>> _infoSubscribers = new();
    private readonly ConcurrentHashSet<Func<BotFeedbackDTO, Task>> _feedbackSubscribers = new();
    private readonly ConcurrentHashSet<Func<BotFeedbackDTO, Task>> _feedbackSnapshotSubscribers = new();
    private readonly ConcurrentHashSet<Func<BotOrdersDTO, Task>> _orderSubscribers = new();
    private readonly ConcurrentHashSet<Func<BotFillsDTO, Task>> _fillSubscribers = new();
    private readonly ConcurrentHashSet<Func<BotTradeFeedbackDTO, Task>> _tradeFeedbackSubscribers = new();
    private readonly ConcurrentHashSet<Func<BotLegInfoDTO, Task>> _legInfoSubscribers = new();
    private readonly ConcurrentHashSet<Func<BotLegFeedbackDTO, Task>> _legFeedbackSubscribers = new();

    protected Bot(ILogger logger, IClock clock, BotServicePackage botServicePackage, BotFather botFather)
    {
        _logger = logger;
        _clock = clock;
        _botServicePackage = botServicePackage;
        _botFather = botFather;
        _botInfo = new BotInfo(clock, Guid.NewGuid());
        // Buffer names carry the bot type and the first six characters of its guid, as in
        // "SpreaderBot|xxxxxx|InfoNotification", so the buffers of different bots stay apart.
        string prefix = $"{GetType().Name}|{_botInfo.BotGuid.ToString()[..6]}|";
        var buffers = botServicePackage.BufferManager;
        _logNotificationBuffer = buffers.CreateAllItemsBuffer<BotLogEntryDTO>(e => Dispatch(_logSubscribers, e), prefix + "LogNotification");
        // Info and feedback use last-item buffers, where only the latest state matters; the other
        // streams use all-items buffers so every log entry, order delta and fill delta is
        // delivered.
        _infoNotificationBuffer = buffers.CreateLastItemBuffer<BotInfoDTO>(e => Dispatch(_infoSubscribers, e), 250, prefix + "InfoNotification");
        _feedbackNotificationBuffer = buffers.CreateLastItemBuffer<BotFeedbackDTO>(e => Dispatch(_feedbackSubscribers, e), 250, prefix + "FeedbackNotification");
        _botFeedbackSnapshotNotificationBuffer = buffers.CreateAllItemsBuffer<BotFeedbackDTO>(e => Dispatch(_feedbackSnapshotSubscribers, e), prefix + "FeedbackSnapshotNotification");
        _orderNotificationBuffer = buffers.CreateAllItemsBuffer<BotOrdersDTO>(e => Dispatch(_orderSubscribers, e), prefix + "OrderNotification");
        _fillNotificationBuffer = buffers.CreateAllItemsBuffer<BotFillsDTO>(e => Dispatch(_fillSubscribers, e), prefix + "FillNotification");
        _tradeFeedbackNotificationBuffer = buffers.CreateAllItemsBuffer<BotTradeFeedbackDTO>(e => Dispatch(_tradeFeedbackSubscribers, e), prefix + "TradeFeedbackNotification");
        _legInfoNotificationBuffer = buffers.CreateAllItemsBuffer<BotLegInfoDTO>(e => Dispatch(_legInfoSubscribers, e), prefix + "LegInfoNotification");
        _legFeedbackNotificationBuffer = buffers.CreateAllItemsBuffer<BotLegFeedbackDTO>(e => Dispatch(_legFeedbackSubscribers, e), prefix + "LegFeedbackNotification");
    }

    #region Implemented by each bot
    public abstract Type GetParamType();
    public abstract BotParametersDTO GetParams();
    public abstract Type GetFeedbackType();
    public abstract Type GetExpectationsType();
    public abstract bool ManagesClientOrderId(string clientOrderId);
    internal abstract string GetSerialisedBotToPersist();
    internal abstract void ConstructBotFromSerialisedFileContents(string serializedFileContents);
    public abstract Task WriteBotLogsToCSV();
    public abstract Task<BotCreationFeedback> Create(BotParametersDTO parameters, OrderCreationSource creationSource, bool registerAsSessionBot = true);
    public abstract Task<List<ValidationFeedback>> TryEditParams(BotParametersDTO prms);
    protected abstract List<SWSubscription> GetBotSpecificSubscriptions();
    protected abstract List<SWSubscription> GetBotSpecificSubscriptions(object invocationTargetClass);
    protected abstract Task PlaceMarketOrderOnLeg(BotLeg leg, decimal signedQuantityUserCurrency);
    protected abstract Task PlaceLimitOrderOnLeg(BotLeg leg, decimal signedQuantityUserCurrency, decimal limitPrice, decimal? bestBidPrice = null, decimal? bestOfferPrice = null);
    protected abstract Task BotLegFeedBackUpdatedInternal();
    protected abstract Task<bool?> CheckIfBotIsFinishedBuyingAndSelling();
    protected virtual Task BotSpecificExceptionHandling(Exception ex) => Task.CompletedTask;
    #endregion

    #region Life cycle
    /// <summary>
    /// From Initiated (or Stopped, to watch again): the legs follow their markets and accounts.
    /// </summary>
    public virtual async Task<bool> StartMonitoringOnly()
    {
        // Stopped is accepted as well, so a stopped bot can be watched again.
        if (_botInfo.State is not (BotState.Initiated or BotState.Stopped))
        {
            await AddWarningLogEntryAndNotify($"{GetBotName()} can only start monitoring when it is {BotState.Initiated}, not {_botInfo.State}.");
            return false;
        }
        // The subscription is undone in Dispose through StopOnlineMonitorSubscription.
        _botServicePackage.OnlineMonitor.SubscribeToOnlineStatusChanged(SWSubscribeType.Subscribe, OnOnlineStatusChanged);
        // Feedback starts from the last known status rather than waiting for the next change.
        _botFeedback.OnlineStatus = _botServicePackage.OnlineMonitor.StatusAtLastCheck;
        _botInfo.DisplayState = BotDisplayState.Displayed;
        return true;
    }

    /// <summary>
    /// From Monitoring: the bot trades.
    /// </summary>
    public virtual async Task<bool> StartRunning()
    {
        if (_botInfo.State != BotState.Monitoring)
        {
            await AddWarningLogEntryAndNotify($"{GetBotName()} can only start running when it is {BotState.Monitoring}, not {_botInfo.State}.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// A monitoring or running bot stops and its open orders are cancelled.
    /// </summary>
    public virtual async Task<bool> Stop(BotStopReason reason)
    {
        if (_botInfo.State is not (BotState.Monitoring or BotState.Running_I))
        {
            await AddWarningLogEntryAndNotify($"{GetBotName()} can only stop when it is monitoring or running, not {_botInfo.State}.");
            return false;
        }
        // The state is set before the orders are cancelled, so the bot already counts as terminal
        // while the cancels go out.
        _botInfo.State = BotState.Stopped;
        await AddInfoLogEntryAndNotify($"{GetBotName()} stopped: {reason}.");
        await AddLogEntryAndNotify(_botInfo);
        // Legs are cancelled one after another.
        await CancelAllOpenOrdersInternal();
        return true;
    }

    public bool IsInTerminalState() => _terminalStates.Contains(_botInfo.State);

    /// <summary>
    /// Calling this again once finished does nothing, so the finish is logged and announced once.
    /// </summary>
    protected async Task SetBotToFinishedRunning()
    {
        if (_botInfo.State == BotState.FinishedRunning)
        {
            return;
        }
        _botInfo.State = BotState.FinishedRunning;
        await AddInfoLogEntryAndNotify($"{GetBotName()} has finished buying and selling.");
        await AddLogEntryAndNotify(_botInfo);
    }

    /// <summary>
    /// A terminal bot keeps capturing while any leg still has an active order, so late cancels and
    /// fills are still recorded.
    /// </summary>
    protected bool ShouldStopDataCaptureAndFeedbackTimer() => IsInTerminalState() && !HasUnfilledOrders();

    /// <summary>
    /// The shared part of the data capture tick: the online status and a save of the bot.
    /// </summary>
    protected async Task DataCaptureAndFeedback_Timer_Tick_Base()
    {
        _botFeedback.OnlineStatus = _botServicePackage.OnlineMonitor.StatusAtLastCheck;
        // The bot is saved on every tick, whether or not it is in the session.
        await _botFather.PersistBot(this);
    }

    public async Task HandleExceptionInMainCodePath(Exception ex)
    {
        // The error goes both to the engine log and to the bot's own log stream.
        await _logger.Error(ex, GetBotName());
        await AddErrorLogEntryAndNotify(ex);
        // An uninitiated bot or one already ended keeps its state; only a live bot is moved to
        // Error and has its orders cancelled.
        if (!IsInTerminalState() && _botInfo.State != BotState.Uninitiated)
        {
            _botInfo.State = BotState.Error;
            await AddLogEntryAndNotify(_botInfo);
            await CancelAllOpenOrdersInternal();
        }
    }

    private async Task OnOnlineStatusChanged(OnlineMonitorEventArgs e)
    {
        _botFeedback.OnlineStatus = e.Status;
        // Published only if the new status marked the feedback dirty.
        await AddLogEntryAndNotify(_botFeedback);
    }

    protected void StopOnlineMonitorSubscription()
        => _botServicePackage.OnlineMonitor.SubscribeToOnlineStatusChanged(SWSubscribeType.UnSubscribe, OnOnlineStatusChanged);

    protected Task StopPublicSubscriptions() => Task.WhenAll(_botLegs.Values.Select(l => l.StopPublicSubscriptions()));

    protected Task StopPrivateSubscriptions() => Task.WhenAll(_botLegs.Values.Select(l => l.StopPrivateSubscriptions()));
    #endregion

    #region Legs
    public List<BotLeg> GetBotLegs() => _botLegs.ValuesList;

    public bool TryGetBotLeg(Guid botLegGuid, out BotLeg? botLeg) => _botLegs.TryGetValue(botLegGuid, out botLeg);

    /// <summary>
    /// True when any order on any leg is still active.
    /// </summary>
    protected bool HasUnfilledOrders() => _botLegs.Values.Any(l => l.GetOrders().Any(o => o.IsActive));

    protected async Task CancelAllOpenOrdersInternal()
    {
        foreach (var leg in _botLegs.Values)
        {
            await leg.CancelOpenOrders();
        }
    }

    internal virtual Task OnOrderbookSnapshot(Guid botLegGuid, OrderBookSnapshot obs)
    {
        // Only the latest snapshot per leg is kept.
        _botLegOrderbookSnapshots[botLegGuid] = obs;
        return Task.CompletedTask;
    }

    internal async Task OnBotLegFeedback(BotLegFeedbackDTO feedback)
    {
        // The feedback is stored before the bot's own handler runs, so that handler sees it in
        // _botLegFeedback.
        _botLegFeedback[feedback.BotLegGuid] = feedback;
        await _legFeedbackNotificationBuffer.Enqueue(feedback);
        await BotLegFeedBackUpdatedInternal();
    }

    internal Task OnBotLegInfo(BotLegInfoDTO info)
    {
        _botLegInfo[info.BotLegGuid] = info;
        return _legInfoNotificationBuffer.Enqueue(info);
    }

    internal Task OnBotLegOrders(BotLeg leg, List<SWOrderDTO> orders)
        => _orderNotificationBuffer.Enqueue(new BotOrdersDTO { BotGuid = GetBotGuid(), BotLegOrders = [new BotLegOrdersDTO { LegGuid = leg.BotLegGuid, LegName = leg.BotLegName, Orders = orders }] });

    internal Task OnBotLegFills(BotLeg leg, List<SWFillDTO> fills)
        => _fillNotificationBuffer.Enqueue(new BotFillsDTO { BotGuid = GetBotGuid(), BotLegFills = [new BotLegFillsDTO { LegGuid = leg.BotLegGuid, LegName = leg.BotLegName, Fills = fills }] });

    internal async Task OnBotLegTradeFeedback(BotLeg leg, SWTradeFeedback tradeFeedback)
    {
        var feedback = new BotTradeFeedbackDTO { BotGuid = GetBotGuid(), BotLegGuid = leg.BotLegGuid, DateTimeUTC = _clock.UTCNow, TradeFeedback = tradeFeedback.DisplayString };
        // Kept for GetTradeFeedbacks as well as logged and published.
        _botTradeFeedback.Enqueue(feedback);
        await AddLogEntry(BotLogEntryType.TradeFeedback, $"{leg.BotLegName}: {tradeFeedback.DisplayString}");
        await _tradeFeedbackNotificationBuffer.Enqueue(feedback);
    }

    /// <summary>
    /// An unknown leg throws at the call itself rather than through the returned task.
    /// </summary>
    public Task PlaceManualMarketOrderOnBotLeg(Guid botLegGuid, decimal size)
        => _botLegs.TryGetValue(botLegGuid, out var leg) ? PlaceMarketOrderOnLeg(leg, size) : throw new ArgumentException($"The bot has no leg {botLegGuid}.");

    /// <summary>
    /// Each leg's net fills are traded back at market.
    /// </summary>
    public async Task ClosePositionsAtMarket()
    {
        foreach (var leg in _botLegs.Values)
        {
            // A leg that has reported no feedback yet is not closed.
            if (_botLegFeedback.TryGetValue(leg.BotLegGuid, out var feedback))
            {
                // The sum is the net position, so sells carry a negative sign: buys of 100 and
                // sells of -40 give 60, closed by a market order of -60.
                var net = feedback.FilledQuantityBuysUserCurrency + feedback.FilledQuantitySellsUserCurrency;
                if (net != 0)
                {
                    await PlaceMarketOrderOnLeg(leg, -net);
                }
            }
        }
    }
    #endregion

    #region Snapshots
    public Guid GetBotGuid() => _botInfo.BotGuid;

    public BotInfoDTO GetBotInfo() => _botInfo.GetDTO();

    public string GetBotName() => _botInfo.BotName.ToString();

    public BotOrdersDTO GetBotOrderSnapshots()
        => new() { BotGuid = GetBotGuid(), BotLegOrders = _botLegs.Values.Select(l => new BotLegOrdersDTO { LegGuid = l.BotLegGuid, LegName = l.BotLegName, Orders = l.GetOrders() }).ToList() };

    public BotFillsDTO GetBotFillsSnapshot()
        => new() { BotGuid = GetBotGuid(), BotLegFills = _botLegs.Values.Select(l => new BotLegFillsDTO { LegGuid = l.BotLegGuid, LegName = l.BotLegName, Fills = l.GetFills() }).ToList() };

    public List<BotTradeFeedbackDTO> GetTradeFeedbacks() => _botTradeFeedback.ToList();

    /// <summary>
    /// Empty when the file logger has not been created or has been disposed.
    /// </summary>
    public List<BotLogEntryDTO> GetRecentBotLogEntries() => _botLogger?.RecentLogItems ?? new();

    public async Task<List<BotLogEntryDTO>> GetAllLogEntriesFromFile()
    {
        // Creates the logger if needed, so the file history can be read whether or not the bot has
        // logged yet.
        CreateBotLogger();
        return await _botLogger!.GetFullLogHistory();
    }

    public List<SWSubscription> GetSWSubscriptions(object invocationTargetClass)
    {
        var subscriptions = new List<SWSubscription>();
        subscriptions.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.BotLogs.ToString(), new ConcurrentHashSet<Func<BotLogEntryDTO, Task>>(_logSubscribers), invocationTargetClass));
        subscriptions.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.BotInfo.ToString(), new ConcurrentHashSet<Func<BotInfoDTO, Task>>(_infoSubscribers), invocationTargetClass));
        subscriptions.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.BotFeedback.ToString(), new ConcurrentHashSet<Func<BotFeedbackDTO, Task>>(_feedbackSubscribers), invocationTargetClass));
        subscriptions.AddRange(ExchangeUtils.GetBasicSWSubscriptions(SWChannel.BotOrders.ToString(), new ConcurrentHashSet<Func<BotOrdersDTO, Task>>(_orderSubscribers), invocationTargetClass));
        subscriptions.AddRange(GetBotSpecificSubscriptions(invocationTargetClass));
        return subscriptions;
    }
    #endregion

    #region Logging
    protected void CreateBotLogger()
    {
        // One logger per bot, reused once made. The file name holds the construction time, the bot
        // name and the guid; BotFather deletes an archived bot's files by matching that guid.
        _botLogger ??= new FilePerProcessLogger<BotLogEntryDTO>(
            Path.Combine(FilePathService.GetBotPersistenceFolder(), $"{_botInfo.ConstructedUTC:yyyyMMdd-HHmmss}_{_botInfo.BotName}_{GetBotGuid()}.log.jsonl"),
            GetBotGuid().ToString(), _logger, _botServicePackage.BufferManager);
    }

    protected void DisposeOfBotLogger()
    {
        _botLogger?.Dispose();
        _botLogger = null;
    }

    private async Task AddLogEntry(BotLogEntryType type, string entry, LoggerLevel level = LoggerLevel.Info, bool publish = true)
    {
        var logEntry = new BotLogEntryDTO { BotGuid = GetBotGuid(), DateTimeUTC = _clock.UTCNow, BotLogEntryType = type, Entry = entry };
        // Before CreateBotLogger has run, entries are only published and not written to file.
        if (_botLogger != null)
        {
            await _botLogger.LogItem(logEntry, level);
        }
        if (publish)
        {
            await _logNotificationBuffer.Enqueue(logEntry);
        }
    }

    /// <summary>
    /// Leg feedback goes to the file at debug level and is never published on the log stream.
    /// </summary>
    protected Task AddLogEntry(BotLegFeedbackDTO legFeedback) => AddLogEntry(BotLogEntryType.BotLegFeedback, SWSerializer.Serialize(legFeedback), LoggerLevel.Debug, publish: false);

    protected Task AddInfoLogEntryAndNotify(string message, bool dontPublish = false) => AddLogEntry(BotLogEntryType.Info, message, LoggerLevel.Info, !dontPublish);

    protected Task AddWarningLogEntryAndNotify(string message, bool dontPublish = false) => AddLogEntry(BotLogEntryType.Warning, message, LoggerLevel.Warning, !dontPublish);

    /// <summary>
    /// Errors are always published.
    /// </summary>
    protected Task AddErrorLogEntryAndNotify(Exception ex) => AddLogEntry(BotLogEntryType.Exception, $"[{ex.GetType().Name}] {ex.Message}", LoggerLevel.Error);

    /// <summary>
    /// The info is logged and published only when it has changed.
    /// </summary>
    protected async Task AddLogEntryAndNotify(BotInfo info)
    {
        if (!info.IsDirty)
        {
            return;
        }
        // The flag is cleared before the awaits, so a change made meanwhile marks the info dirty
        // again and is sent on the next call.
        info.IsDirty = false;
        var dto = info.GetDTO();
        await AddLogEntry(BotLogEntryType.BotInfo, SWSerializer.Serialize(dto));
        await _infoNotificationBuffer.Enqueue(dto);
        // BotFather saves the bot and tells its subscribers, but only while the bot is in the
        // session.
        await _botFather.NotifyBotChanged(this);
    }

    /// <summary>
    /// The feedback is logged and published only when it has changed.
    /// </summary>
    protected async Task AddLogEntryAndNotify(BotFeedback feedback)
    {
        if (!feedback.IsDirty)
        {
            return;
        }
        await NotifyFeedbackChanged(feedback);
    }

    /// <summary>
    /// Called directly, this publishes the feedback whether or not it is dirty.
    /// </summary>
    protected async Task NotifyFeedbackChanged(BotFeedback feedback)
    {
        feedback.IsDirty = false;
        var dto = feedback.GetDTO();
        // Feedback is written to file at debug level with nulls left out; it reaches subscribers
        // only through the feedback buffer.
        await AddLogEntry(BotLogEntryType.BotFeedback, SWSerializer.SerializeIgnoreNull(dto), LoggerLevel.Debug, publish: false);
        await _feedbackNotificationBuffer.Enqueue(dto);
    }
    #endregion

    #region Subscriptions
    public Task<bool> SubscribeToLogNotifications(SWSubscribeType subscribe, Func<BotLogEntryDTO, Task> callback) => Subscribe(_logSubscribers, subscribe, callback);
    public Task<bool> SubscribeToBotInfoNotifications(SWSubscribeType subscribe, Func<BotInfoDTO, Task> callback) => Subscribe(_infoSubscribers, subscribe, callback);
    public Task<bool> SubscribeToBotFeedbackNotifications(SWSubscribeType subscribe, Func<BotFeedbackDTO, Task> callback) => Subscribe(_feedbackSubscribers, subscribe, callback);
    public Task<bool> SubscribeToBotFeedbackSnapshot(SWSubscribeType subscribe, Func<BotFeedbackDTO, Task> callback) => Subscribe(_feedbackSnapshotSubscribers, subscribe, callback);
    public Task<bool> SubscribeToBotOrderDeltas(SWSubscribeType subscribe, Func<BotOrdersDTO, Task> callback) => Subscribe(_orderSubscribers, subscribe, callback);
    public Task<bool> SubscribeToBotFillDeltas(SWSubscribeType subscribe, Func<BotFillsDTO, Task> callback) => Subscribe(_fillSubscribers, subscribe, callback);
    public Task<bool> SubscribeToBotTradeFeedback(SWSubscribeType subscribe, Func<BotTradeFeedbackDTO, Task> callback) => Subscribe(_tradeFeedbackSubscribers, subscribe, callback);
    public Task<bool> SubscribeToBotLegInfoNotifications(SWSubscribeType subscribe, Func<BotLegInfoDTO, Task> callback) => Subscribe(_legInfoSubscribers, subscribe, callback);
    public Task<bool> SubscribeToBotLegFeedbackNotifications(SWSubscribeType subscribe, Func<BotLegFeedbackDTO, Task> callback) => Subscribe(_legFeedbackSubscribers, subscribe, callback);

    /// <summary>
    /// Subscribing the same callback twice, or removing one that is not subscribed, returns false.
    /// </summary>
    private static Task<bool> Subscribe<T>(ConcurrentHashSet<Func<T, Task>> subscribers, SWSubscribeType subscribe, Func<T, Task> callback)
        => Task.FromResult(subscribe == SWSubscribeType.UnSubscribe ? subscribers.TryRemove(callback) : subscribers.Add(callback));

    /// <summary>
    /// Subscribers are called one after another; one that throws is logged.
    /// </summary>
    private async Task Dispatch<T>(ConcurrentHashSet<Func<T, Task>> subscribers, T item)
    {
        // Subscribers run in turn, so a slow one holds up the rest; a throwing one does not stop
        // them.
        foreach (var subscriber in subscribers)
        {
            try
            {
                await subscriber(item);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(Dispatch));
            }
        }
    }
    #endregion

    /// <summary>
    /// Validation helper: the loaded account of the key and its instrument of the symbol.
    /// </summary>
    protected static bool GetSWExchangeAndAccountInstrument(string apiKeyUniqueId, string symbolSW, ISubWay subWay, out ISWExchange? swExchange, out AccountInstrumentDTO accountInstrument)
    {
        // The out value must be set before the short-circuit can return false.
        accountInstrument = null!;
        return subWay.TryGetSWExchange(apiKeyUniqueId, out swExchange) && swExchange != null && swExchange.TryGetAccountInstrument(symbolSW, out accountInstrument);
    }

    public virtual void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // The timer goes first so no tick runs against legs, logger or buffers that are being
        // disposed.
        _dataCaptureAndFeedbackTimer?.Dispose();
        StopOnlineMonitorSubscription();
        foreach (var leg in _botLegs.Values)
        {
            leg.Dispose();
        }
        DisposeOfBotLogger();
        var buffers = _botServicePackage.BufferManager;
        buffers.DisposeOfBuffer(_logNotificationBuffer);
        buffers.DisposeOfBuffer(_infoNotificationBuffer);
        buffers.DisposeOfBuffer(_feedbackNotificationBuffer);
        buffers.DisposeOfBuffer(_botFeedbackSnapshotNotificationBuffer);
        buffers.DisposeOfBuffer(_orderNotificationBuffer);
        buffers.DisposeOfBuffer(_fillNotificationBuffer);
        buffers.DisposeOfBuffer(_tradeFeedbackNotificationBuffer);
        buffers.DisposeOfBuffer(_legInfoNotificationBuffer);
        buffers.DisposeOfBuffer(_legFeedbackNotificationBuffer);
    }
}
