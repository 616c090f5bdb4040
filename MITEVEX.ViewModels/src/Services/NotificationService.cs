/*
 * Turns feedback from the funnel and the algo manager into typed notification objects and pushes
 * them onto Rx subjects that other code subscribes to. The constructor registers one handler per
 * feedback stream for all profiles. Each handler builds a NotificationInfo (exchange, level,
 * header, message, time) and calls OnNext on the matching subject. Algo handlers share a per-algo
 * cache holding the last reported state, fill percentage and error, so they can tell what changed.
 * Order notifications are throttled with two dictionaries: one holds each open order's last
 * notified fill ratio, the other holds recently filled orders.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.Logging;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Services;

/// <summary>
/// Every handler is private and is reached only through the subscriptions made in the constructor;
/// the only public way to push a notification directly is PushManualNotification.
/// </summary>
public class NotificationService : INotificationService
{
    private readonly ISWFunnel _swFunnel;
    private readonly IExecutionAlgoHelper _algoHelper;
    private readonly IExecutionAlgoManager _algoManager;

    /// <summary>
    /// Each stream is exposed only as IObservable, so subscribers can observe it but have no OnNext
    /// on the type they receive.
    /// </summary>
    public IObservable<AppFeedbackNotification> OnAppFeedback => _appFeedbackSubject;
    public IObservable<TradeFeedbackNotification> OnTradeFeedback => _appTradeFeedbackSubject;
    public IObservable<TransferFeedbackNotification> OnTransferFeedback => _appTransferFeedbackSubject;
    public IObservable<PositionModeFeedbackNotification> OnPositionModeFeedback => _appPositionModeFeedbackSubject;
    public IObservable<MarginAndLeverageFeedbackNotification> OnMarginAndLeverageFeedback => _appMarginAndLeverageFeedbackSubject;
    public IObservable<AlgoTradeFeedbackNotification> OnAlgoTradeFeedback => _appAlgoTradeFeedbackSubject;
    public IObservable<OrderUpdateNotification> OnOrderStateChanged => _appOrderStateChangedSubject;
    public IObservable<AlgoNotification> OnAlgoNotification => _appAlgoNotificationSubject;
    public IObservable<AutomationNotification> OnAutomationNotification => _appAutomationNotificationSubject;
    
    /// <summary>
    /// Plain subjects do not replay, so a subscriber only gets notifications pushed after it
    /// subscribes; anything raised earlier is lost to it.
    /// </summary>
    private readonly Subject<AppFeedbackNotification> _appFeedbackSubject = new();
    private readonly Subject<TradeFeedbackNotification> _appTradeFeedbackSubject = new();
    private readonly Subject<TransferFeedbackNotification> _appTransferFeedbackSubject = new();
    private readonly Subject<PositionModeFeedbackNotification> _appPositionModeFeedbackSubject = new();
    private readonly Subject<MarginAndLeverageFeedbackNotification> _appMarginAndLeverageFeedbackSubject = new();
    private readonly Subject<AlgoTradeFeedbackNotification> _appAlgoTradeFeedbackSubject = new();
    private readonly Subject<OrderUpdateNotification> _appOrderStateChangedSubject = new();
    private readonly Subject<AlgoNotification> _appAlgoNotificationSubject = new();
    private readonly Subject<AutomationNotification> _appAutomationNotificationSubject = new();
    /// <summary>
    /// Keyed by algo guid. Entries are created by TryGetAlgoNotificationCache and nothing in this
    /// class removes them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, AlgoNotificationCache> _algoNotificationCache = new();

    /// <summary>
    /// Mutable per-algo snapshot. The algo handlers compare incoming feedback against its fields
    /// and overwrite those fields when they publish a notification.
    /// </summary>
    private class AlgoNotificationCache
    {
        public AlgoNotificationCache(IRequiredInstrumentPropertiesForSymbolDisplay symbol, AlgoInfoDTO algoInfo, decimal? filledPercentage, OrderSide orderSide, string? error)
        { 
            Symbol = symbol;
            AlgoInfo = algoInfo;
            OrderSide = orderSide;
            FilledPercentage = filledPercentage;
            Error = error;
        }
        
        public IRequiredInstrumentPropertiesForSymbolDisplay Symbol { get; set; }
        public AlgoInfoDTO AlgoInfo { get; set; }
        public OrderSide OrderSide { get; set; }
        public decimal? FilledPercentage { get; set; }
        public string? Error { get; set; }
    }
    
    /// <summary>
    /// Maps order UniqueId to the UTC time it was last seen after being reported as filled. Any
    /// further update for such an order only refreshes the time and never notifies again. Entries
    /// older than ten minutes are pruned each time another order is first reported filled.
    /// </summary>
    private readonly ConcurrentDictionary<int, DateTime> _completedOrders = new();
    /// <summary>
    /// Maps order UniqueId to the fill ratio (filled quantity divided by exchange quantity) at the
    /// last notification for that open or partially filled order.
    /// </summary>
    private readonly ConcurrentDictionary<int, decimal> _openOrders = new();
    
    /// <summary>
    /// The subscriptions are made here, so feedback starts flowing as soon as the service is
    /// constructed, possibly before anyone has subscribed to the observables.
    /// </summary>
    public NotificationService(ISWFunnel swFunnel, IExecutionAlgoHelper algoHelper, IExecutionAlgoManager algoManager)
    {
        _swFunnel = swFunnel;
        _algoHelper = algoHelper;
        _algoManager = algoManager;
        
        // Subscribe to app feedback
        _swFunnel.SubscribeToAppFeedback(SWSubscribeType.AllProfiles, AppFeedback_Received);
        _swFunnel.SubscribeToTradeFeedback(SWSubscribeType.AllProfiles,TradeFeedback_Received);
        _swFunnel.SubscribeToTransferFeedback(SWSubscribeType.AllProfiles, TransferFeedback_Received);
        _swFunnel.SubscribeToPositionModeFeedback(SWSubscribeType.AllProfiles, PositionModeFeedback_Received);
        _swFunnel.SubscribeToMarginAndLeverageFeedback(SWSubscribeType.AllProfiles, MarginAndLeverageFeedback_Received);
        _swFunnel.SubscribeToOrders(SWSubscribeType.AllProfiles, OrdersFeedback_Received);
        _algoManager.SubscribeToAlgoTradeFeedbackNotifications(SWSubscribeType.AllProfiles, AlgoTradeFeedback_Received);
        _algoManager.SubscribeToAlgoFeedbackNotifications(SWSubscribeType.AllProfiles, AlgoFeedback_Received);
        _algoManager.SubscribeToAlgosChangedNotifications(SWSubscribeType.AllProfiles, AlgosChanged_Received);
        _algoManager.SubscribeToAlgoInfoNotifications(SWSubscribeType.AllProfiles, AlgoInfo_Received);
    }

    /// <summary>
    /// Looks in the cache first. On a miss it seeds an entry from the session algo: the instrument
    /// at creation, the current algo info and order side, with a null fill percentage and a null
    /// error. Returns false when the algo is in neither place, and callers then drop the feedback.
    /// </summary>
    private bool TryGetAlgoNotificationCache(Guid algoId, [MaybeNullWhen(false)] out AlgoNotificationCache algoCache)
    {
        if (_algoNotificationCache.TryGetValue(algoId, out algoCache))
        {
            return true;
        }
        
        if (_algoManager.TryGetSessionAlgo(algoId, out var sessionAlgo))
        {
            var algoParams = sessionAlgo.GetParamsBase();
            algoCache = new AlgoNotificationCache(sessionAlgo.GetAccountInstrumentAtCreation(),  sessionAlgo.GetAlgoInfo(),null, algoParams.OrderSide,  null);
            _algoNotificationCache.TryAdd(algoId, algoCache);
            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Publishes only when the algo's State differs from the cached one. The cached AlgoInfo is
    /// replaced only in that case, so changes to other fields that arrive without a state change
    /// are not stored.
    /// </summary>
    private Task AlgoInfo_Received(AlgoInfoDTO algoInfo)
    {
        if (!TryGetAlgoNotificationCache(algoInfo.AlgoGuid, out var cachedAlgo))
        {
            return Task.CompletedTask;
        }
        
        if (algoInfo.State != cachedAlgo.AlgoInfo.State)
        {
            cachedAlgo.AlgoInfo = algoInfo;
            
            var notification = new NotificationInfo(cachedAlgo.Symbol.ExchangeName, LoggerLevel.Info,
                "Algo State Changed", "Algo state has changed", DateTime.Now);
            _appAlgoNotificationSubject.OnNext(new AlgoNotification(cachedAlgo.Symbol, cachedAlgo.AlgoInfo, cachedAlgo.FilledPercentage, cachedAlgo.Error, AlgoNotificationType.StateChanged, cachedAlgo.OrderSide, notification));
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Looking up the cache may seed an entry for any event type, but only Add events produce an
    /// Inserted notification.
    /// </summary>
    private Task AlgosChanged_Received(AlgosChanged feedback)
    {
        if (!TryGetAlgoNotificationCache(feedback.AlgoOverview.Info.AlgoGuid, out var cachedAlgo))
        {
            return Task.CompletedTask;
        }

        if (feedback.EventType == AlgoChangedType.Add)
        {
            var notification = new NotificationInfo(cachedAlgo.Symbol.ExchangeName, LoggerLevel.Info,
                "Algo Added", "Algo added to the system", DateTime.Now);
            _appAlgoNotificationSubject.OnNext(new AlgoNotification(cachedAlgo.Symbol, cachedAlgo.AlgoInfo, cachedAlgo.FilledPercentage, cachedAlgo.Error, AlgoNotificationType.Inserted, cachedAlgo.OrderSide, notification));
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike the other algo handlers, this one skips the cache and needs a live session algo. The
    /// timestamp is the algo's start time converted to local time, or the current time if the algo
    /// has no start time.
    /// </summary>
    private Task AlgoTradeFeedback_Received(AlgoOrderPlacementFeedback feedback)
    {
        if (!_algoManager.TryGetSessionAlgo(feedback.AlgoGuid, out var algo))
        {
            return Task.CompletedTask;
        }
        
        var info = algo.GetAlgoInfo();
        var notificationInfo = new NotificationInfo(info.ExchangeName, LoggerLevel.Info,
            "Algo Trade Feedback", "Some Description", info.StartedUTC?.ToLocalTime() ?? DateTime.Now);
        _appAlgoTradeFeedbackSubject.OnNext(new AlgoTradeFeedbackNotification(feedback, algo, notificationInfo));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The branches are checked in order and at most one fires per feedback: a changed error, then
    /// a crossed 25% progress step, then all errors cleared.
    /// </summary>
    private Task AlgoFeedback_Received(ExecutionAlgoFeedbackDTO feedback)
    {
        if (!TryGetAlgoNotificationCache(feedback.AlgoGuid, out var cachedAlgo))
        {
            return Task.CompletedTask;
        }
        
        // Counts failed orders that are not yet acknowledged. Any positive count becomes an error
        // text such as "2 Failed Order(s)". A zero or negative count gives no error.
        var failedOrdersToAcknowledge = feedback.NumberOfFailedOrders - feedback.NumberOfAcknowledgedFailedOrders;
        var error = failedOrdersToAcknowledge > 0 ? $"{failedOrdersToAcknowledge} Failed Order(s)" : null;
        // Gives the next 25% step above the last notified fill. For example, a cached 0.30 gives
        // Truncate(1.2) = 1, so the next step is 0.50. A null cache value is treated as 0 and
        // gives 0.25. The value is computed before any branch runs.
        var nextNotificationPct = (Math.Truncate((cachedAlgo.FilledPercentage ?? 0) / 0.25m) + 1) * 0.25m;
        // The error text contains the count, so this fires whenever the number of unacknowledged
        // failures changes while it is still positive. The fill percentage is stored here too,
        // which moves the next progress step.
        if (failedOrdersToAcknowledge > 0 && error != cachedAlgo.Error)
        {
            cachedAlgo.FilledPercentage = feedback.PercentageofVolumeFilled;
            cachedAlgo.Error = error;
            var notification = new NotificationInfo(cachedAlgo.Symbol.ExchangeName, LoggerLevel.Error,
                $"Algo Error", $"Algo has {error}", DateTime.Now);
            _appAlgoNotificationSubject.OnNext(new AlgoNotification(cachedAlgo.Symbol, cachedAlgo.AlgoInfo, cachedAlgo.FilledPercentage, cachedAlgo.Error, AlgoNotificationType.Error, cachedAlgo.OrderSide, notification));
        }
        else if (feedback.PercentageofVolumeFilled >= nextNotificationPct)
        {
            cachedAlgo.FilledPercentage = feedback.PercentageofVolumeFilled;
            cachedAlgo.Error = error;
            // This branch is reached with a non-empty error only when it matches the cached error,
            // so a progress step taken while failures persist is published again as an Error
            // notification rather than an Update.
            var type = !string.IsNullOrEmpty(error) ? AlgoNotificationType.Error : AlgoNotificationType.Update;
            var notification = type == AlgoNotificationType.Update
                ? new NotificationInfo(cachedAlgo.Symbol.ExchangeName, LoggerLevel.Info, "Algo Progress Update",
                    $"Algo is {cachedAlgo.FilledPercentage:P0} filled", DateTime.Now)
                : new NotificationInfo(cachedAlgo.Symbol.ExchangeName, LoggerLevel.Error, $"Algo Error",
                    $"Algo has {error}", DateTime.Now);
            _appAlgoNotificationSubject.OnNext(new AlgoNotification(cachedAlgo.Symbol, cachedAlgo.AlgoInfo, cachedAlgo.FilledPercentage, error, type, cachedAlgo.OrderSide, notification));
        }
        else if (failedOrdersToAcknowledge == 0 && !string.IsNullOrEmpty(cachedAlgo.Error)) // All errors were cleared
        {
            cachedAlgo.Error = null;
            cachedAlgo.FilledPercentage = feedback.PercentageofVolumeFilled;
            var notification = new NotificationInfo(cachedAlgo.Symbol.ExchangeName, LoggerLevel.Info, $"Algo Error Cleared",
                $"Algo failed orders cleared", DateTime.Now);
            _appAlgoNotificationSubject.OnNext(new AlgoNotification(cachedAlgo.Symbol, cachedAlgo.AlgoInfo, cachedAlgo.FilledPercentage, cachedAlgo.Error, AlgoNotificationType.ErrorRemoved, cachedAlgo.OrderSide, notification));
        }

        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Each added or updated order in the batch is handled independently. The only state carried
    /// between calls is held in the open-order and completed-order dictionaries.
    /// </summary>
    private Task OrdersFeedback_Received(SWOrderNotification feedback)
    {
        foreach (var order in feedback.AddedOrUpdated)
        {
            var notify = false;
            // Gives a ratio, not a percentage: 3 filled of 10 gives 0.3. A zero exchange quantity
            // gives 0, which avoids dividing by zero.
            var filledPercentage = order.QuantityExchange == 0 ? 0 : order.FilledQuantity.GetValueOrDefault() / order.QuantityExchange;
            
            // Orders with nothing filled are skipped before any tracking, so an open order is
            // first recorded, and first notified, on its first non-zero fill.
            if (filledPercentage == 0)
            {
                continue;
            }
            
            // Once an order has been reported filled, later updates only refresh its timestamp,
            // whatever their state, and never notify.
            if (_completedOrders.ContainsKey(order.UniqueId))
            {
                _completedOrders[order.UniqueId] = DateTime.UtcNow;
            }
            else 
            {
                // A filled order is notified exactly once. It moves from the open tracking into
                // the completed tracking, which suppresses later repeats.
                if (order.OrderState == OrderState.Filled)
                {
                    // Remove from open orders if present
                    _openOrders.TryRemove(order.UniqueId, out _);

                    // Add to completed orders with current time
                    _completedOrders.TryAdd(order.UniqueId, DateTime.UtcNow);

                    // Remove orders older than 10 minutes
                    foreach (var item in _completedOrders
                                 .Where(x => x.Value < DateTime.UtcNow - TimeSpan.FromMinutes(10)))
                    {
                        _completedOrders.TryRemove(item.Key, out _);
                    }

                    notify = true;
                }
                else if (order.OrderState == OrderState.Open || order.OrderState == OrderState.PartiallyFilled)
                {
                    // Open and partially filled orders notify on first sight and then at each 25%
                    // step. Any other state notifies nothing and changes no tracking.
                    if (!_openOrders.TryGetValue(order.UniqueId, out var orderDoneRatio))
                    {
                        // First time seeing this order, notify
                        _openOrders.TryAdd(order.UniqueId, filledPercentage);
                        notify = true;
                    }
                    else
                    {
                        // Steps are measured from the last notified ratio. For example, after 0.30
                        // the next step is 0.50: an update at 0.45 is silent, and one at 0.52
                        // notifies and stores 0.52, which moves the next step to 0.75.
                        var nextNotificationPct = (Math.Truncate(orderDoneRatio / 0.25m) + 1) * 0.25m;
                        if (filledPercentage >= nextNotificationPct)
                        {
                            _openOrders[order.UniqueId] = filledPercentage;
                            notify = true;
                        }
                    }
                }

                if (notify)
                {
                    // The timestamp is the order's last update time converted to local time, not
                    // the time the feedback was received.
                    var notification = new NotificationInfo(order.ExchangeName, LoggerLevel.Info,
                        "Order State Changed", "Some Description", order.LastUpdateTimeUTC.ToLocalTime());
                    _appOrderStateChangedSubject.OnNext(new OrderUpdateNotification(order, order.UniqueId, order.OrderState,
                        order.OrderType, order.ExecutionAlgoOrder ?? false, filledPercentage, order.OrderSide, notification));
                }
            }
        }
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// The header is chosen in priority order: leverage, then margin mode, then isolated margin
    /// amount. Feedback with none of these set publishes nothing.
    /// </summary>
    private Task MarginAndLeverageFeedback_Received(SWMarginAndLeverageFeedback feedback)
    {
        var logLevel = feedback.Success ? LoggerLevel.Info : LoggerLevel.Error;
        var header = "";
        
        if (feedback.Leverage != null)
            header = $"Leverage {(feedback.Success ? "Adjusted" : "Adjustment Failed")}";
        else if (feedback.MarginMode != MarginMode.NotDefined)
            header = $"Margin Mode {(feedback.Success ? "Updated" : "Adjustment Failed")}";
        else if (feedback.IsolatedMarginToAddOrReduce != null)
            header = $"Margin {(feedback.Success ? "Adjusted" : "Adjustment Failed")}";
        else
            return Task.CompletedTask;
        
        var msg = feedback.DisplayString;
        var notificationInfo = new NotificationInfo(feedback.ExchangeName, logLevel, header, msg, DateTime.Now);
        _appMarginAndLeverageFeedbackSubject.OnNext(new MarginAndLeverageFeedbackNotification(feedback, notificationInfo));
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Success alone picks both the log level and the header. The message is the feedback's
    /// DisplayString.
    /// </summary>
    private Task PositionModeFeedback_Received(SWPositionModeFeedback feedback)
    {
        var logLevel = feedback.Success ? LoggerLevel.Info : LoggerLevel.Error;
        var header = feedback.Success ? "Updated Position Mode" : "Position Mode Update Failed";
        var msg = feedback.DisplayString;
        var notificationInfo = new NotificationInfo(feedback.ExchangeName, logLevel, header, msg, DateTime.Now);
        _appPositionModeFeedbackSubject.OnNext(new PositionModeFeedbackNotification(feedback, notificationInfo));
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Same shape as the position mode handler: success sets the level and header, and
    /// DisplayString becomes the message.
    /// </summary>
    private Task TransferFeedback_Received(SWTransferFeedback feedback)
    {
        var logLevel = feedback.Success ? LoggerLevel.Info : LoggerLevel.Error;
        var header = feedback.Success ? "Transfer Successful" : "Transfer Failed";
        var msg = feedback.DisplayString;
        var notificationInfo = new NotificationInfo(feedback.ExchangeName, logLevel, header, msg, DateTime.Now);
        _appTransferFeedbackSubject.OnNext(new TransferFeedbackNotification(feedback, notificationInfo));
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// The only asynchronous handler. Orders whose creation source is any algo produce no trade
    /// notification here.
    /// </summary>
    private async Task TradeFeedback_Received(SWTradeFeedback feedback)
    {
        if (_algoHelper.OrderCreationSourceWasAnyOfTheAlgos(feedback.OrderCreationSource))
        {
            return;
        }
        
        var logLevel = feedback.TradeState == TradeState.Success ? LoggerLevel.Info : LoggerLevel.Error;
        var header = GetTradeFeedbackHeader(feedback);
        var msg = feedback.DisplayString;
        var notificationInfo = new NotificationInfo(feedback.ExchangeName, logLevel, header, msg, DateTime.Now);

        SWInstrumentDTO? instrument = null;
        // The instrument lookup runs only when a symbol is present. Without one, or if the lookup
        // fails, the notification carries a null instrument.
        if (!string.IsNullOrEmpty(feedback.SymbolSW))
        {
            // This await comes before OnNext, so this notification can be published after feedback
            // that arrived later on the other streams.
            var bob = await DesktopServices.Subway.GetBob(feedback.ExchangeName, feedback.ExchangeSite, true);
            bob.TryGetSWInstrument(feedback.SymbolSW, out instrument);
        }
        
        _appTradeFeedbackSubject.OnNext(new TradeFeedbackNotification(instrument, feedback, notificationInfo));
        return;
    }

    /// <summary>
    /// Picks the header from the runtime type of the feedback. Amend types share one pair of texts,
    /// and any unmatched type gets "Trade".
    /// </summary>
    private string GetTradeFeedbackHeader(SWTradeFeedback tradeFeedback)
    {
        switch (tradeFeedback)
        {
            case SWAmendOrderCancelReplaceFeedback:
            case SWNativeAmendOrderFeedback:
                return tradeFeedback.TradeState == TradeState.Success ? "Amended Order" : "Order Amendment Failed";
            
            case SWPlaceOrderFeedback swPlaceOrderFeedback:
            {
                // Any placement that is not an SWPlaceLimitOrder is labelled a market order.
                var orderType = swPlaceOrderFeedback.PlaceOrder is SWPlaceLimitOrder
                    ? "Limit Order"
                    : "Market Order";
                return tradeFeedback.TradeState == TradeState.Success ? $"Placed {orderType}" : $"{orderType} Failed";
            }
            case SWCancelOrderFeedback:
                return tradeFeedback.TradeState == TradeState.Success ? "Cancelled Order" : "Order Cancellation Failed";
        }
        
        return "Trade";
    }
    
    /// <summary>
    /// Feedback sent by an automation goes to the automation stream under that automation's name.
    /// Everything else goes to the application stream. Both keep the feedback's own level and
    /// timestamp.
    /// </summary>
    private Task AppFeedback_Received(SWAppFeedback feedback)
    {
        if (feedback.Sender is AutomationModel automation)
        {
            var notificationInfo = new NotificationInfo(feedback.ExchangeName, feedback.LogLevel, "Automation", feedback.Message, feedback.TimeStamp);
            _appAutomationNotificationSubject.OnNext(new AutomationNotification(automation.Name, feedback.Message ,notificationInfo));
        }
        else
        {
            var notificationInfo = new NotificationInfo(feedback.ExchangeName, feedback.LogLevel, "Application", feedback.Message, feedback.TimeStamp);
            _appFeedbackSubject.OnNext(new AppFeedbackNotification(feedback, notificationInfo));
        }
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Wraps the values in a new SWAppFeedback with a null last argument, so subscribers to the
    /// application stream receive it the same way as feedback from the funnel.
    /// </summary>
    public void PushManualNotification(LoggerLevel severity, ExchangeName exchange, string header, string description, DateTime dateTime)
    {
        var notification = new NotificationInfo(exchange, severity, header, description, dateTime);
        _appFeedbackSubject.OnNext(new AppFeedbackNotification(new SWAppFeedback(description, severity,exchange,null), notification));
    }
}
