/*
 * Provides an abstract WebSocket client for an exchange connection. It adds connection upkeep,
 * authentication, a subscription registry and ordered message processing on top of
 * SWClientWebSocketBase. Incoming text and binary frames are timestamped and queued into buffers
 * whose handlers call the overridable ProcessMessage and ProcessData. Several one-shot timers
 * rearm themselves after each pass and drive reconnects, silence detection, pings, stability
 * reports, subscription-change notices, and a bounce that rebuilds the buffers and reconnects when
 * processing falls behind. A successful connect leads to authentication and then resubscription.
 * Typed outbound requests go through one Send method that serialises them behind a semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ConcurrentCollections;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Socket;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Logging;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Sockets
{
    /// <summary>
    /// Derived classes supply the two URLs and the authentication request, and may override
    /// PingInterval, CreatePingRequest, NeedsAuthentication, ProcessMessage, ProcessData,
    /// SetAsAuthenticated and AuthenticateKey. This base class owns the connection lifecycle, the
    /// subscription registry and the timers.
    /// </summary>
    public abstract class BosSocketBase:SWClientWebSocketBase, IBosSocket
    {
        /// <summary>
        /// Set first thing in Dispose; the running, ping and stability callbacks read it so they
        /// stop rearming their timers once disposal has started.
        /// </summary>
        private bool _disposed;
        private Timer? _runningTimer;
        /// <summary>
        /// Incremented by each Connect call that gets past the IsConnected check, so GetStatusDTO
        /// reports one less than this as the reconnection count.
        /// </summary>
        private int _connectionCount;
        private Timer? _pingTimer;
        private Timer? _stabilityTimer;
        protected bool _isAuthenticated;
        /// <summary>
        /// True while BounceMessageBuffer is tearing the connection down. While it is set,
        /// EnqueueMessage drops new text frames and DoProcessMessage skips any records still being
        /// drained.
        /// </summary>
        private bool _messageBufferBusyBouncing = false;
        public ApiKey Key;
        public Func<Dictionary<string, string>>? GetCustomHeaders;
        public Guid Id { get; } = Guid.NewGuid();
        public bool ReconnectOnFailure { get; set; } = true;
        /// <summary>
        /// Timestamps of subscribe requests actually written to the socket. Connect, Disconnect and
        /// OnClosed replace this queue and UnSubscriptionsSent with new empty queues, so the counts
        /// in the status DTO cover the current connection only.
        /// </summary>
        public ConcurrentQueue<DateTime> SubscriptionsSent = new();
        public ConcurrentQueue<DateTime> UnSubscriptionsSent = new();
        /// <summary>
        /// Lag limit in milliseconds for the message buffer. When GetMessageWaitOnQueue exceeds it,
        /// the bouncing timer rebuilds the buffers and reconnects; 60000 allows one minute.
        /// </summary>
        public int MaximumMessageProcessDelay { get; protected set; } = 60000;
        /// <summary>
        /// Holds the socket log shown to users, capped at the newest 200 timestamped lines by
        /// LogAndPassAlongMessage.
        /// </summary>
        private ConcurrentQueue<string> _socketLogMessages = new ConcurrentQueue<string>();
        /// <summary>
        /// Lets only one Connect run at a time. The running timer also checks its count and skips
        /// its whole pass while a connect is in progress.
        /// </summary>
        private SemaphoreSlim _semaphoreConnect = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Receive times of text frames in arrival order; the running timer trims entries older
        /// than a minute, so Count is the number of messages received in the last minute.
        /// </summary>
        private ConcurrentQueue<DateTime> _messagesInLastMinuteTracker = new();
        private int _socketBouncingIntervalMilliseconds = 5000;
        /// <summary>
        /// Ordered buffer feeding DoProcessMessage; replaced by ReCreateBuffers in the constructor
        /// and during a bounce.
        /// </summary>
        private SWBuffer<MessageRecord>? _messageBuffer = null;
        private Timer? _socketMessageBouncingTimer;
        /// <summary>
        /// The record most recently handed to DoProcessMessage. GetMessageWaitOnQueue measures lag
        /// from it, and the bounce resets it to null so the lag check starts from zero.
        /// </summary>
        private MessageRecord? _lastProcessedMessage;
        private ConcurrentQueue<DateTime> _dataPacketsInLastMinuteTracker = new();
        private SWBuffer<byte[]>? _dataBuffer = null;
        public abstract string WsUrlTest { get; }
        public abstract string WsUrlLive { get; }
        protected ILogger Logger { get; private set; }
        /// <summary>
        /// Null disables the ping timer's sends and the silence fallback in
        /// EffectiveMaxSilenceSeconds.
        /// </summary>
        protected virtual TimeSpan? PingInterval => null;
        
        /// <summary>
        /// Send ignores a null request, so with this default nothing goes out on the wire even when
        /// PingInterval is set, although the ping timestamp still advances.
        /// </summary>
        protected virtual BosSocketRequestBase? CreatePingRequest()
        {
            return null;
        }

        /// <summary>
        /// Built anew for each authentication attempt in AuthenticateKey and sent through the typed
        /// Send like any other request.
        /// </summary>
        protected abstract Task<BosSocketRequestBase> GetAuthenticationRequest();

        public bool ShowMessagesInLog { get; set; }
        /// <summary>
        /// When true, each subscription carries an IsActive flag. Resubscribe skips active entries,
        /// the running timer resends entries that have been inactive for 5 seconds, and Send
        /// throttles repeated subscribe requests for the same subscription.
        /// </summary>
        public bool UseSubscriptionsNew_ACTIVE_mechanism { get; set; } = false;
        /// <summary>
        /// An explicit silence limit for the watchdog in the running timer; when null,
        /// EffectiveMaxSilenceSeconds falls back to three ping intervals.
        /// </summary>
        public int? MaxSilenceSeconds { get; protected set; }
        /// <summary>
        /// Gets the effective maximum silence as a double, resolving the fallback:
        /// explicit MaxSilenceSeconds → PingInterval × 3 → null (disabled).
        /// </summary>
        private double? EffectiveMaxSilenceSeconds
        {
            get
            {
                if (MaxSilenceSeconds.HasValue) return MaxSilenceSeconds.Value;
                // For example, a 20 second PingInterval with no explicit MaxSilenceSeconds allows
                // 60 seconds without any received frame.
                if (PingInterval.HasValue) return PingInterval.Value.TotalSeconds * 3;
                return null;
            }
        }
        /// <summary>
        /// When true, DoProcessMessage waits 100 ms before each message, which slows processing so
        /// the queue can be seen to grow.
        /// </summary>
        public bool DelayMessagesToBuildUpQueue { get; set; }
        public string Name { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// Chooses the live URL only for ExchangeSite.Live; any other site uses the test URL, and
        /// Connect makes the same choice.
        /// </summary>
        public string WsBaseUrl => Key.Site == ExchangeSite.Live ? WsUrlLive : WsUrlTest;
        /// <summary>
        /// Milliseconds to pause after each send while the send semaphore is still held, which
        /// spaces out consecutive sends; zero means no pause.
        /// </summary>
        public int SendDelay { get; set; } = 0;
        public ExchangeSite Site => Key.Site;
        public string AccountName => Key.AccountName;
        public ExchangeName Exchange => Key.ExchangeName;

        /// <summary>
        /// Subscription registry keyed by subscription id. TryAddSubscription stamps the key into
        /// the entry's SubscriptionId.
        /// </summary>
        private SWConcDictionary<string, BosSocketSubscriptionBase> _subscriptions =
            new SWConcDictionary<string, BosSocketSubscriptionBase>();

        /// <summary>
        /// Serialises the typed Send and the string SendManualRequest so that only one of them
        /// writes at a time.
        /// </summary>
        private SemaphoreSlim _sendSemaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Threshold for the debug note in Send about a request that waited too long for the send
        /// semaphore.
        /// </summary>
        private int _sendWindowInSeconds = 10;
        /// <summary>
        /// Minimum spacing between repeated subscribe requests for the same registered
        /// subscription, used by the running timer and by Send's throttle.
        /// </summary>
        private int _reSubscribeRequestDelayInSeconds = 10;
        /// <summary>
        /// Tick period of the ping timer. Pings go out only when PingInterval has elapsed, so the
        /// real ping spacing can run up to one tick longer than PingInterval.
        /// </summary>
        private int _pingTimerTickMS = 1000;

        /// <summary>
        /// Ordered buffer that delivers socket log lines to LogAndPassAlongMessage one at a time,
        /// in the order they were written.
        /// </summary>
        private SWSingleActionBuffer<string>? _onSocketLogMessageBuffer
            = null;

        private SWSingleActionBuffer<BosSocketStatusDTO>? _onStatusChangedBuffer
            = null;

        private int _stabilityTimerIntervalMS = 5000;
        /// <summary>
        /// Times of Connect attempts that got past the IsConnected check. The stability timer trims
        /// it to the last minute and reports its count.
        /// </summary>
        private ConcurrentQueue<DateTime> _reconnectsInLastMinuteTracker = new();
        /// <summary>
        /// Raised every 5 seconds by the stability timer with the connection state and the number
        /// of reconnect attempts in the last minute.
        /// </summary>
        internal event EventHandler<BosSocketStabilityEventArgs> BosSocketStabilityReport;
        private ConcurrentHashSet<Func<string, Task>> _socketLogMessageSubscribers = new();
        private ConcurrentHashSet<Func<BosSocketStatusDTO, Task>> _statusChangedSubscribers = new();

        private ConcurrentHashSet<Func<List<BosSocketSubscriptionDTO>, Task>>
            _bosSocketSubscriptionsChangedSubscribers = new();


        /// <summary>
        /// Starts as true and is updated only by OnlineMonitor_OnlineStatusChanged. While it is
        /// false, the running timer neither reconnects nor resends subscriptions.
        /// </summary>
        protected bool _isOnline = true;
        /// <summary>
        /// The number of AuthenticateKey sends allowed before a Connect resets the counter.
        /// </summary>
        protected int _consecutiveAuthRetriesAllowed = 3;

        /// <summary>
        /// The status and log buffers are built before the timers start because the timer callbacks
        /// reach DoStatusChanged and WriteToSocketLog. Each timer uses period -1, so it fires once
        /// and its callback rearms it in finally; a slow pass therefore never overlaps the next
        /// one.
        /// </summary>
        public BosSocketBase(ApiKey key, ILogger logger, string name, string description,
            IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel) : base(exchangeServicePackage)
        {
            Key = key;
            Logger = logger;
            Name = name;
            Description = description;
            _exchangeServicePackage = exchangeServicePackage;
            _sWFunnel = sWFunnel;
            _onSocketLogMessageBuffer = _exchangeServicePackage.BufferManager.CreateAllItemsBuffer<string>(
                LogAndPassAlongMessage,
                $"BockSocket|{Key.ExchangeName}|{Key.GetAPIKeyUniqueIdSubString()}|SocketLogMessage|{name}");
            _onStatusChangedBuffer =
                _exchangeServicePackage.BufferManager.CreateAllItemsBuffer<BosSocketStatusDTO>(
                    PassAlongStatusChanged,
                    $"BockSocket|{Key.ExchangeName}|{Key.GetAPIKeyUniqueIdSubString()}|StatusChanged |{name}");

            ReCreateBuffers();
            _stabilityTimer =
                new Timer(StabilityTimerCallBack, null, _stabilityTimerIntervalMS, -1);
            _socketMessageBouncingTimer =
                new Timer(SocketBouncingTimerCallBack, null, _socketBouncingIntervalMilliseconds, -1);
            _bosSocketSubscriptionsChangedTimer =
                new Timer(CheckAndSendBosSocketSubscriptionsChanged, null, 50, -1);
            // A due time of zero makes the first running pass, and with it the first Connect,
            // start right after construction.
            _runningTimer = new Timer(_runningTimerCallBack, null, 0,-1); //Each socket will have its own running timer
            _pingTimer = new Timer(PingTimerCallBack, null, _pingTimerTickMS,-1);
            // This online status subscription is removed again in Dispose.
            _exchangeServicePackage.OnlineMonitor.SubscribeToOnlineStatusChanged(SWSubscribeType.Subscribe,
                OnlineMonitor_OnlineStatusChanged);
            _exchangeServicePackage.BosSocketTracker.BosSocketConstructed(this.Id, this);
        }

        /// <summary>
        /// The main upkeep pass, run every 250 ms (every 50 ms in debug builds). It checks for
        /// silence, resends inactive subscriptions, reconnects when needed, trims the per-minute
        /// trackers and pushes a status update.
        /// </summary>
        private async void _runningTimerCallBack(object? state)
        {
            try
            {
                //Lets only proceed if there is not already something going on with the socket.
                if (_semaphoreConnect.CurrentCount == 0) return;

                // Silence watchdog: if no data has been received for too long, the connection
                // is likely a zombie (TCP alive but exchange has silently stopped sending).
                // This check must run BEFORE the online check since socket stability is independent
                // of whether the Wolverine machine is online.
                var effectiveMaxSilence = EffectiveMaxSilenceSeconds;
                if (IsConnected && effectiveMaxSilence.HasValue)
                {
                    // Silence is measured from the later of the last received frame and the last
                    // connect, so a new connection gets the full allowance before its first
                    // message. With 60 seconds allowed and no frame after connecting, the first
                    // pass after 60 seconds aborts the socket.
                    var lastActivity = _lastMessageUTC > _lastConnectedUTC ? _lastMessageUTC : _lastConnectedUTC;
                    double silentForSeconds = (SWDateTime.UTCNow - lastActivity).TotalSeconds;
                    if (silentForSeconds > effectiveMaxSilence.Value)
                    {
                        await Logger.Warn(
                            $"Aborting BosSocket: {this.GetType().Name} ({Name}) because nothing was received for {silentForSeconds:F0}s (MaxSilenceSeconds: {effectiveMaxSilence.Value:F0}).");
                        await WriteToSocketLog($"Nothing received for {silentForSeconds:F0}s. Aborting socket.");
                        await AbortAsync();
                    }
                }

                // Runs only under the ACTIVE mechanism. A subscription that has been inactive for
                // 5 seconds and is not being removed is resent, but at most once per
                // _reSubscribeRequestDelayInSeconds.
                if (_isOnline && IsConnected && this.UseSubscriptionsNew_ACTIVE_mechanism)
                {
                    foreach (var sub in _subscriptions)
                    {
                        if (sub.Value.NotActiveFor5s() && !sub.Value.MarkedForUnsubscription)
                        {
                            if (sub.Value.LastSubscriptionSentUTC <
                                SWDateTime.UTCNow.AddSeconds(-_reSubscribeRequestDelayInSeconds))
                            {
                                await Send(sub.Value.SubscribeRequest,"_runningTimerCallBack");
                            }
                        }
                    }
                }

                // Connect returns at once if the socket is already connected. Setting
                // ReconnectOnFailure to false, as the bounce does, suppresses this branch.
                if (_isOnline && !IsConnected && ReconnectOnFailure)
                {
                    await Connect();
                }

                // Both queues hold timestamps in arrival order, so removing from the front until
                // the first entry within the last minute leaves exactly the last minute's entries.
                // For example, entries at 70, 65 and 30 seconds ago leave a count of 1.
                var oneMinuteAgo = SWDateTime.UTCNow.AddMinutes(-1);
                while (_messagesInLastMinuteTracker.TryPeek(out var oldestMessage))
                {
                    if (oldestMessage < oneMinuteAgo)
                    {
                        _messagesInLastMinuteTracker.TryDequeue(out oldestMessage);
                    }
                    else
                    {
                        break;
                    }
                }

                while (_dataPacketsInLastMinuteTracker.TryPeek(out var oldestPacket))
                {
                    if (oldestPacket < oneMinuteAgo)
                    {
                        _dataPacketsInLastMinuteTracker.TryDequeue(out oldestPacket);
                    }
                    else
                    {
                        break;
                    }
                }

                // Runs on every pass, so status subscribers receive a snapshot about every 250 ms
                // even when nothing has changed.
                await DoStatusChanged();
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex,"_runningTimerCallBack");
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Rearms only while not disposed. Because the Change happens after the whole pass,
                // including any awaited Connect, the interval is counted from the end of the pass.
                if (_disposed==false)
                {
                    if (BuildConfigStatics.IsDebug)
                    {
                        _runningTimer?.Change(50, -1);
                    }
                    else
                    {
                        _runningTimer?.Change(250, -1);
                    }
                }
            }
        }

        /// <summary>
        /// Note that all buffers here are created using CreateAllItemsBuffer which ensures that all buffers are processed and in order.
        /// Dont be tempted to use any other kind of buffer because it will cause messages to b processed out of sequence which can be
        /// catastrophic in lots of cases.
        /// </summary>
        protected async Task DoStatusChanged()
        {
            // The snapshot is built only when someone is listening. Enqueueing it onto the ordered
            // buffer keeps subscribers from receiving snapshots out of order.
            if (_statusChangedSubscribers.Count > 0)
            {
                var status = GetStatusDTO();
                await _onStatusChangedBuffer.Enqueue(status);
            }
        }

        /// <summary>
        /// Builds a point-in-time copy of the connection state and counters. The first connection
        /// does not count as a reconnection, so a connection count of 3 is reported as 2
        /// reconnections, and 0 stays 0.
        /// </summary>
        public BosSocketStatusDTO GetStatusDTO()
        {
            return new BosSocketStatusDTO()
            {
                SocketId = Id,
                IsConnected = IsConnected,
                IsAuthenticated = _isAuthenticated,
                IsOnline = _isOnline,
                LastMessageTimestampUTC = _lastMessageUTC,
                ReConnectionCount = _connectionCount == 0 ? 0 : _connectionCount - 1,
                Subscriptions = _subscriptions.Select(x => x.Value.SubscriptionId).ToList(),
                IsOpen = IsOpen,
                MessageQueueCount = _messageBuffer == null ? 0 : _messageBuffer.Length,
                MessagesInLastMinute = _messagesInLastMinuteTracker.Count,
                DataQueueCount = _dataBuffer == null ? 0 : _dataBuffer.Length,
                DataPacketsInLastMinute = _dataPacketsInLastMinuteTracker.Count,
                SubscriptionsSentCount = SubscriptionsSent.Count(),
                UnSubscriptionsSentCount = UnSubscriptionsSent.Count(),
                AverageMessageDelayOnQueue = GetMessageWaitOnQueue()
            };
        }


        /// <summary>
        /// Pushes a status update only when the online flag actually flips; a repeated report of
        /// the same state changes nothing.
        /// </summary>
        private async Task OnlineMonitor_OnlineStatusChanged(OnlineMonitorEventArgs e)
        {
            //Note that we only need to track changes here which will trigger the status changed event because most other
            //event around IsConnected etc are covered elsewhere.
            if (_isOnline != e.IsOnline)
            {
                _isOnline = e.IsOnline;
                await DoStatusChanged();
            }
        }

        /// <summary>
        /// Returns a copy, so callers can iterate it while new lines are still being added.
        /// </summary>
        public List<string> GetLatestSocketLogMessages()
        {
            return _socketLogMessages.ToList();
        }

        /// <summary>
        /// First runs 50 ms after construction, then every 500 ms. It collects the subscriptions
        /// flagged dirty, clears their flags, and hands the same list to every subscriber, even
        /// when the list is empty.
        /// </summary>
        private async void CheckAndSendBosSocketSubscriptionsChanged(object? state)
        {
            try
            {
                try
                {
                    var dirtySubscriptions = new List<BosSocketSubscriptionDTO>();
                    foreach (var subscription in _subscriptions.Values)
                    {
                        if (subscription.IsDirty)
                        {
                            dirtySubscriptions.Add(subscription.GetDTO());
                            subscription.IsDirty = false;
                        }
                    }

                    foreach (var action in _bosSocketSubscriptionsChangedSubscribers)
                    {
                        await action(dirtySubscriptions);
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        await Logger.Error(ex, "CheckAndSendBosSocketSubscriptionsChanged");
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                _bosSocketSubscriptionsChangedTimer?.Change(500, -1);
            }
        }

        /// <summary>
        /// The subscriber sets ignore duplicates, so registering the same delegate twice keeps one
        /// entry, and one unsubscribe removes it.
        /// </summary>
        public void SubscribeToSocketSubscriptionsChanged(SWSubscribeType subscribeType,
            Func<List<BosSocketSubscriptionDTO>, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
                _bosSocketSubscriptionsChangedSubscribers.Add(callback);
            else
                _bosSocketSubscriptionsChangedSubscribers.TryRemove(callback);
        }

        /// <summary>
        /// Each registered callback receives every socket log line after it has been timestamped
        /// and after lines containing "secret" have been dropped.
        /// </summary>
        public void SubscribeToSocketLogMessage(SWSubscribeType subscribeType, Func<string, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
                _socketLogMessageSubscribers.Add(callback);
            else
                _socketLogMessageSubscribers.TryRemove(callback);
        }

        /// <summary>
        /// Each registered callback receives the snapshots queued by DoStatusChanged, in order.
        /// </summary>
        public void SubscribeToStatusChanged(SWSubscribeType subscribeType,
            Func<BosSocketStatusDTO, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
                _statusChangedSubscribers.Add(callback);
            else
                _statusChangedSubscribers.TryRemove(callback);
        }

        /// <summary>
        /// A line containing "secret" is dropped entirely: it is neither stored nor forwarded.
        /// Other lines get a UTC millisecond timestamp prefix, are kept in a list capped at 200
        /// lines with the oldest removed first, and are then passed to each subscriber in turn.
        /// </summary>
        private async Task LogAndPassAlongMessage(string originalMessage)
        {
            //Filter out any possibility that secret key might be leaking in message.
            if (originalMessage.IndexOf("secret") != -1) return;

            string message = SWDateTime.UTCNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + " - " + originalMessage;
            _socketLogMessages.Enqueue(message);
            // Always evaluates to 200.
            int maxLogMessage = Math.Min(200, Int32.MaxValue);
            while (_socketLogMessages.Count > maxLogMessage)
            {
                _socketLogMessages.TryDequeue(out _);
            }

            foreach (var action in _socketLogMessageSubscribers)
            {
                await action(message);
            }
        }

        /// <summary>
        /// Awaits each status subscriber in turn, so a slow subscriber delays the ones after it and
        /// the next snapshot.
        /// </summary>
        private async Task PassAlongStatusChanged(BosSocketStatusDTO status)
        {
            foreach (var action in _statusChangedSubscribers)
            {
                await action(status);
            }
        }

        /// <summary>
        /// Queues the line rather than writing it straight away, so the log keeps call order even
        /// when called from several timers at once.
        /// </summary>
        protected async Task WriteToSocketLog(string message)
        {
            await _onSocketLogMessageBuffer.Enqueue(message);
        }

        /// <summary>
        /// Updated by both text and binary frames; the silence watchdog reads it. _lastConnectedUTC
        /// and _lastPingSentUTC are set after each successful ConnectAsync.
        /// </summary>
        DateTime _lastMessageUTC;
        DateTime _lastConnectedUTC;
        DateTime _lastPingSentUTC;

        /// <summary>
        /// The receive time is recorded before the message is enqueued, so the watchdog counts the
        /// frame as activity even if a bounce in progress drops it.
        /// </summary>
        protected override async Task OnMessageReceived(string message)
        {
            try
            {
                _lastMessageUTC = SWDateTime.UTCNow;
                // The same timestamp becomes the record's receive time, so queue lag is measured
                // from arrival and not from the moment the message is dequeued.
                await EnqueueMessage(message, _lastMessageUTC);
                _messagesInLastMinuteTracker.Enqueue(_lastMessageUTC);
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, "OnMessageReceived");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Binary frames go to their own ordered buffer. They have no MessageRecord, so they are
        /// not part of the lag measurement that triggers a bounce, and EnqueueData does not check
        /// the bouncing flag.
        /// </summary>
        protected override async Task OnDataReceived(byte[] data)
        {
            try
            {
                _lastMessageUTC = SWDateTime.UTCNow;
                
                await EnqueueData(data);
                _dataPacketsInLastMinuteTracker.Enqueue(_lastMessageUTC);
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, "OnDataReceived");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Clearing _isAuthenticated means the next connection must authenticate again before
        /// private subscriptions are resent. Marking every subscription inactive makes the
        /// ACTIVE-mode Resubscribe send them all again.
        /// </summary>
        protected override async Task OnClosed()
        {
            try
            {
                _isAuthenticated = false;
                // Queued frames from the closed connection are discarded rather than processed.
                _messageBuffer.DiscardContentsOnce();
                _dataBuffer.DiscardContentsOnce();
                SubscriptionsSent = new();
                UnSubscriptionsSent = new();
                if (UseSubscriptionsNew_ACTIVE_mechanism)
                {
                    foreach (var sub in _subscriptions)
                    {
                        sub.Value.IsActive = false;
                    }
                }

                await DoStatusChanged();
                await WriteToSocketLog($"Socket Closed.");
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, "OnClosed");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Sends the authentication request and then, after 100 ms, resubscribes. At that point
        /// _isAuthenticated is usually still false, so only public subscriptions are sent; private
        /// ones follow when SetAsAuthenticated runs Resubscribe again.
        /// </summary>
        protected override async Task OnConnected()
        {
            try
            {
                await DoStatusChanged();
                await WriteToSocketLog($"Socket Connected.");
                await AuthenticateKey();
                await Task.Delay(100);
                await Resubscribe();
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, "OnConnected");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Connect failures are logged through LogErrorMessage and not rethrown; the running timer
        /// tries again on its next pass while ReconnectOnFailure is set.
        /// </summary>
        public async Task Connect()
        {
            await _semaphoreConnect.WaitAsync();
            try
            {
                if (IsConnected)
                    return;

                // Each new connection gets a fresh set of authentication attempts, and this
                // attempt counts toward the reconnects reported for the last minute even if it
                // fails.
                _consecutiveAuthAttempt = 0;
                _connectionCount++;
                _reconnectsInLastMinuteTracker.Enqueue(SWDateTime.UTCNow);
                SubscriptionsSent = new();
                UnSubscriptionsSent = new();


                var customHeaders = new Dictionary<string, string>();
                if (this.GetCustomHeaders != null)
                {
                    // The custom headers are fetched anew on every connect, so the provider can
                    // return values that change over time.
                    customHeaders = GetCustomHeaders();
                }

                await ConnectAsync(new Uri(Key.Site == ExchangeSite.Live ? WsUrlLive : WsUrlTest), customHeaders);
                _lastConnectedUTC = SWDateTime.UTCNow;
                // Starting the ping clock at the connect time means the first ping goes out about
                // one PingInterval after the connection opens.
                _lastPingSentUTC = _lastConnectedUTC;
            }
            catch (Exception ex)
            {
                await LogErrorMessage(ex);
            }
            finally
            {
                _semaphoreConnect?.Release();
            }
        }

        /// <summary>
        /// The sent counters are reset before closing so the status pushed afterwards starts from
        /// zero.
        /// </summary>
        public async Task Disconnect()
        {
            SubscriptionsSent = new();
            UnSubscriptionsSent = new();
            await CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing");
            await DoStatusChanged();
        }


        protected bool TryGetSubscription(string key, out BosSocketSubscriptionBase value)
        {
            return _subscriptions.TryGetValue(key, out value);
        }

        /// <summary>
        /// Returns true when the key is already registered, but it then keeps the existing entry
        /// and ignores the passed value, whose SubscriptionId stays unchanged. A status update is
        /// pushed whenever the result is true.
        /// </summary>
        protected async Task<bool> TryAddSubscription(string key, BosSocketSubscriptionBase value)
        {
            var added = false;
            if (_subscriptions.TryGetValue(key, out _))
            {
                added = true;
            }
            else
            {
                value.SubscriptionId = key;
                added = _subscriptions.TryAdd(key, value);
            }

            if (added)
            {
                await DoStatusChanged();
            }

            return added;
        }

        /// <summary>
        /// A status update is pushed only when an entry was actually removed.
        /// </summary>
        protected async Task<bool> TryRemoveSubscription(string key)
        {
            bool removed = _subscriptions.TryRemove(key, out _);
            if (removed)
            {
                await DoStatusChanged();
            }

            return removed;
        }

        /// <summary>
        /// Returns copies of the registry's keys or values, so callers can iterate them while the
        /// registry changes.
        /// </summary>
        protected List<string> GetSubscriptionKeys()
        {
            return _subscriptions.Select(x => x.Key).ToList();
        }

        internal List<BosSocketSubscriptionBase> GetBosSocketSubscriptionsInternal()
        {
            return _subscriptions.Select(x => x.Value).ToList();
        }

        public List<BosSocketSubscriptionDTO> GetBosSocketSubscriptions()
        {
            return _subscriptions.Select(x => x.Value.GetDTO()).ToList();
        }

        /// <summary>
        /// When the socket is closed, the registry is simply cleared. When it is open, an
        /// unsubscribe request is sent for every entry, but the entries remain in the registry
        /// here.
        /// </summary>
        public async Task UnsubscribeToAll()
        {
            if (!IsOpen)
            {
                _subscriptions.Clear();
                await DoStatusChanged();
                return;
            }

            foreach (var sub in _subscriptions)
            {
                await Send(sub.Value.UnSubscribeRequest, "UnsubscribeToAll");
            }
        }

        /// <summary>
        /// In ACTIVE mode it does nothing unless at least one subscription is inactive. Entries
        /// marked for unsubscription get an unsubscribe request, and inactive entries are
        /// resubscribed. In legacy mode every entry is sent again. In both modes private
        /// subscriptions wait until _isAuthenticated is true.
        /// </summary>
        protected async Task Resubscribe()
        {
            if (UseSubscriptionsNew_ACTIVE_mechanism)
            {
                if (_subscriptions.Count(_ => !_.Value.IsActive) > 0)
                {
                    await WriteToSocketLog($"Resubscribing to previous subscriptions...");
                    var counter = 0;
                    foreach (var sub in _subscriptions)
                    {
                        if (sub.Value.MarkedForUnsubscription)
                        {
                            await Send(sub.Value.UnSubscribeRequest, "Resubscribe");
                        }
                        else if (!sub.Value.IsActive)
                        {
                            // Last-resort safety: never send a private subscription while
                            // _isAuthenticated is false.
                            if (!sub.Value.IsPrivate || _isAuthenticated)
                            {
                                await Send(sub.Value.SubscribeRequest, "Resubscribe");
                                // Counts subscribe requests handed to Send. Send's throttle may
                                // still skip some of them, so the logged figure can exceed what
                                // was actually written.
                                counter++;
                            }
                        }
                    }

                    await WriteToSocketLog(
                        $"Resubscribed message sent for {counter} subscriptions. There are {_subscriptions.Count(_ => _.Value.IsActive)} active subscriptions");
                }
            }
            else
            {
                foreach (var sub in _subscriptions)
                {
                    if (sub.Value.MarkedForUnsubscription)
                    {
                        await Send(sub.Value.UnSubscribeRequest, "Resubscribe");
                    }
                    else
                    {
                        // Same safety guard as above.
                        if (!sub.Value.IsPrivate || _isAuthenticated)
                        {
                            await Send(sub.Value.SubscribeRequest, "Resubscribe");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method is used to send a manual request to the websocket. It can be used for testing purposes.
        /// </summary>
        public virtual async Task SendManualRequest(string request)
        {
            // A null request or a closed socket is ignored silently. The raw text bypasses the
            // typed Send's bookkeeping but shares its semaphore and SendDelay.
            if (request is null) return;
            if (!IsOpen) return;
            await _sendSemaphoreSlim.WaitAsync();
            try
            {
                await SendTextAsync(request);
                await WriteToSocketLog($"Sent message: {request}");
                if (SendDelay > 0)
                {
                    await Task.Delay(SendDelay);
                }
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, "SendManualRequest");
                await _sWFunnel.AppFeedback($"Caught exception when sending request.", LoggerLevel.Error, Key.ExchangeName);
            }
            finally
            {
                _sendSemaphoreSlim?.Release();
            }
        }
        /// <summary>
        /// Passes through the typed Send, whose CallerMemberName parameter tags the log line with
        /// "SendManualRequest".
        /// </summary>
        public virtual async Task SendManualRequest(BosSocketRequestBase request)
        {
            try
            {
                await Send(request);
            }
            catch (Exception ex)
            {
                await Logger.Error($"Simple BosSocket Send Exception: {ex}", "SendManualRequest");
            }
        }
        /// <summary>
        /// Acts only on a subscription that is already registered and only while the socket is
        /// open; unknown ids are ignored.
        /// </summary>
        public virtual async Task SubscribeToSocketSubscription(SWSubscribeType subscribeType, string subscriptionId)
        {
            if (subscriptionId is null) return;
            if (!IsOpen) return;
            if (TryGetSubscription(subscriptionId, out var subscription))
            {
                if (subscribeType == SWSubscribeType.Subscribe)
                {
                    await Send(subscription.SubscribeRequest, "SubscribeToSocketSubscription");
                }
                else
                {
                    await Send(subscription.UnSubscribeRequest, "SubscribeToSocketSubscription");
                }
            }
        }

        /// <summary>
        /// Writes the text straight away without taking the send semaphore or applying SendDelay.
        /// Failures are logged rather than thrown.
        /// </summary>
        public async Task Send(string message)
        {
            try
            {
                await SendTextAsync(message);
                await WriteToSocketLog($"Simple send message: {message}");
            }
            catch (Exception ex)
            {
                await Logger.Error($"Simple BosSocket Send Exception: {ex}", "Send");
            }
        }

        /// <summary>
        /// Null requests and a closed socket are ignored. Stamping ArrivalTime just before waiting
        /// on the semaphore means the age check below reports how long this call waited behind
        /// other sends.
        /// </summary>
        protected async Task Send(BosSocketRequestBase request,
            [System.Runtime.CompilerServices.CallerMemberName] string callerName = "")
        {
            if (request is not null)
            {
                if (IsOpen)
                {
                    try
                    {
                        request.ArrivalTime = SWDateTime.UTCNow;
                        await _sendSemaphoreSlim.WaitAsync();
                        //Allowance for 10 seconds latency
                        if ((SWDateTime.UTCNow - request.ArrivalTime).Seconds > _sendWindowInSeconds)
                        {
                            await Logger.Debug(
                                $"Bos Socket Send request is {(SWDateTime.UTCNow - request.ArrivalTime).Seconds} seconds old.");
                        }

                        var json = request.Json;

                        // Finds the registered subscription whose SubscribeRequest matches this
                        // request; for an unregistered request it is null and no throttling
                        // applies.
                        var sub =
                            this.GetBosSocketSubscriptionsInternal().FirstOrDefault(x => x.SubscribeRequest == request);
                        bool doSend = true;
                        // Throttle for ACTIVE mode. For example, a subscription last sent 12
                        // seconds ago is sent again. One sent 4 seconds ago that is still
                        // unconfirmed, or that was activated within the last 10 seconds, is
                        // skipped with a log line. Other request types and unregistered subscribes
                        // are always sent.
                        if (request.RequestType == BosSocketRequestType.Subscribe)
                        {
                            if (UseSubscriptionsNew_ACTIVE_mechanism && sub != null)
                            {
                                doSend = false;
                                if (sub.LastSubscriptionSentUTC <
                                    SWDateTime.UTCNow.AddSeconds(-_reSubscribeRequestDelayInSeconds))
                                {
                                    doSend = true;
                                }
                                else if (sub.LastActivatedUTC >
                                         SWDateTime.UTCNow.AddSeconds(-_reSubscribeRequestDelayInSeconds))
                                {
                                    await WriteToSocketLog(
                                        $"Subscription has been activated in the last {_reSubscribeRequestDelayInSeconds} secs so no need to resend subscription");
                                }
                                else if (!sub.IsActive)
                                {
                                    //No point in sending the exact same subscription as frequently as once per second
                                    //If there is no response within a reasonable time then Subscription.NotActiveFor5s will return true
                                    //and this subscription will be resent once more.
                                    await WriteToSocketLog(
                                        $"Subscription already sent in the last {_reSubscribeRequestDelayInSeconds} secs but not confirmed yet.");
                                }
                                else
                                {
                                    doSend = true;
                                    string message =
                                        $"In Socket Send Method! You should never get here! UtcNow: {SWDateTime.UTCNow}, LastUtcActivated: {sub.LastActivatedUTC}, LastUtcSubscribedSent: {sub.LastSubscriptionSentUTC}, Active: {sub.IsActive}";
                                    await WriteToSocketLog(message);
                                    await Logger.Debug(message);
                                }
                            }
                        }


                        if (doSend)
                        {
                            // The send count is incremented before the write, so a send that
                            // throws has still been counted.
                            request.IncrementSendCount();
                            await SendTextAsync(json);
                            // Leaves ping and pong traffic out of the socket log by checking the
                            // JSON text for those words.
                            if (!json.Contains("ping") && !json.Contains("pong"))
                            {
                                
                                await WriteToSocketLog($"Sent message: {json} [{callerName}]");
                            }

                            if (request.RequestType == BosSocketRequestType.Subscribe)
                            {
                                // The subscription's send time is updated only after an actual
                                // write, which is what the throttle and the running timer's resend
                                // rule read.
                                if (sub != null) sub.LastSubscriptionSentUTC = SWDateTime.UTCNow;
                                SubscriptionsSent.Enqueue(SWDateTime.UTCNow);
                            }

                            if (request.RequestType == BosSocketRequestType.Unsubscribe)
                            {
                                UnSubscriptionsSent.Enqueue(SWDateTime.UTCNow);
                            }

                            // The delay runs while the semaphore is still held, so SendDelay
                            // spaces out every typed send.
                            if (SendDelay > 0)
                            {
                                await Task.Delay(SendDelay);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and reported through the funnel but not rethrown, so
                        // callers such as AuthenticateKey continue as if the send succeeded.
                        await Logger.Error(ex, "Send");
                        await _sWFunnel.AppFeedback($"Caught exception when sending request.", LoggerLevel.Error,
                            Key.ExchangeName);
                    }
                    finally
                    {
                        _sendSemaphoreSlim.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Frames are dropped when no buffer exists or while a bounce is in progress.
        /// </summary>
        private async Task EnqueueMessage(string message, DateTime receiveDateTimeUTC)
        {
            if (_messageBuffer is null) return;
            if (_messageBufferBusyBouncing) return;
            await _messageBuffer.Enqueue(new MessageRecord()
                {Message = message, ReceiveDateTimeUTC = receiveDateTimeUTC, CompletedDateTimeUTC = null});
        }

        /// <summary>
        /// Records this message as the last processed one before running ProcessMessage, so the
        /// measured lag keeps growing while a slow handler runs.
        /// </summary>
        private async Task DoProcessMessage(MessageRecord messageRecord)
        {
            if (_messageBufferBusyBouncing) return;
            _lastProcessedMessage = messageRecord;
            if (DelayMessagesToBuildUpQueue)
                await Task.Delay(100);

            await ProcessMessage(messageRecord.Message);
            // Reached only when ProcessMessage returns normally; if it throws, the completion time
            // stays null and GetMessageWaitOnQueue keeps measuring against the current time.
            messageRecord.CompletedDateTimeUTC = SWDateTime.UTCNow;
        }

        /// <summary>
        /// The default only logs. When ShowMessagesInLog is set, the first 100 characters go to the
        /// socket log, and the full message goes to the debug log.
        /// </summary>
        protected virtual async Task ProcessMessage(string message)
        {
            if (ShowMessagesInLog)
            {
                await WriteToSocketLog(message.Substring(0, Math.Min(100, message.Length)) ?? "");
            }

            await Logger.Debug(
                $"BosSocket with ExchangeName {Key.ExchangeName} received message: {message}. Override this method in a derived class to handle the data.");
        }

        /// <summary>
        /// Returns 0 when nothing has been processed. For a finished message it returns completion
        /// time minus receive time: received at t and completed at t+250 ms gives 250. While a
        /// message is still running it returns now minus receive time.
        /// </summary>
        public double GetMessageWaitOnQueue()
        {
            var lastMessage = _lastProcessedMessage;
            if (lastMessage is null) return 0;
            if (lastMessage.CompletedDateTimeUTC is not null)
                return (lastMessage.CompletedDateTimeUTC!.Value - lastMessage.ReceiveDateTimeUTC).TotalMilliseconds;
            else return (SWDateTime.UTCNow - lastMessage.ReceiveDateTimeUTC).TotalMilliseconds;
        }

        /// <summary>
        /// Checks the lag every 5 seconds. The bounce is awaited before the timer is rearmed, so
        /// two bounces never overlap.
        /// </summary>
        private async void SocketBouncingTimerCallBack(object? state)
        {
            try
            {
                double messageWaitOnQueue = GetMessageWaitOnQueue();
                if (messageWaitOnQueue > MaximumMessageProcessDelay)
                {
                    await BounceMessageBuffer(messageWaitOnQueue);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, "SocketBouncingTimerCallBack");
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                _socketMessageBouncingTimer?.Change(_socketBouncingIntervalMilliseconds, -1);
            }
        }

        /// <summary>
        /// Sets the flag first so new frames are dropped, and turns ReconnectOnFailure off so the
        /// running timer does not reconnect during the 2 second pause. It then recreates the
        /// buffers to abandon the backlog and connects again.
        /// </summary>
        private async Task BounceMessageBuffer(double messageWaitOnQueue)
        {
            await Logger.Warn(
                $"Bouncing BosSocket: {this.GetType()}, Buffer Length: {this._messageBuffer.Length}, Message Delay: {messageWaitOnQueue}, Messages In Last Minute: {_messagesInLastMinuteTracker.Count}");
            RunQuickDiagnosticOnBackgroundThread();
            _messageBufferBusyBouncing = true;
            try
            {
                // Relaxed escaping keeps non-ASCII characters readable in the logged message.
                var serializeOptions = new JsonSerializerOptions()
                {
                    //Ensure that we can show unicode json characters in the log
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
                var json = SWSerializer.Serialize(_lastProcessedMessage, serializeOptions);
                await Logger.Warn("The last processed message was: " + json);
            }
            catch (Exception)
            {
            }

            // The original reconnect setting is restored in finally, whatever the outcome of the
            // reconnect sequence.
            bool reconnectionSettingAtStart = this.ReconnectOnFailure;
            try
            {
                this.ReconnectOnFailure = false;
                await Disconnect();
                await Task.Delay(2000);
                ReCreateBuffers();
                await Connect();
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, "BounceMessageBuffer");
            }
            finally
            {
                this.ReconnectOnFailure = reconnectionSettingAtStart;
                _messageBufferBusyBouncing = false;
                // With no last processed message, the lag reads 0 until the next message is
                // processed, so the bounce cannot fire again straight away on old data.
                _lastProcessedMessage = null;
            }
        }

        /// <summary>
        /// Starts the diagnostic without awaiting it, so the bounce goes ahead immediately; the
        /// diagnostic's errors are logged inside the task.
        /// </summary>
        private void RunQuickDiagnosticOnBackgroundThread()
        {
            Task.Run(async () =>
            {
                try
                {
                    await _exchangeServicePackage.DiagnosticTool.RunQuickDiagnostic();
                }
                catch (Exception ex)
                {
                    try
                    {
                        await Logger.Error(ex, "RunQuickDiagnosticOnBackgroundThread");
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        /// <summary>
        /// The default only logs the size of the binary frame.
        /// </summary>
        protected virtual async Task ProcessData(byte[] data)
        {
            await Logger.Debug(
                $"BosSocket with ExchangeName {Key.ExchangeName} received byte[] of length {data.Length}. Override this method in a derived class to handle the data.");
        }

        private async Task EnqueueData(byte[] data)
        {
            if (_dataBuffer is null) return;
            await _dataBuffer.Enqueue(data);
        }

        /// <summary>
        /// Reset by Connect and SetAsAuthenticated and incremented for each authentication request
        /// sent.
        /// </summary>
        protected int _consecutiveAuthAttempt = 0;
        private Timer? _bosSocketSubscriptionsChangedTimer;
        protected readonly ISWFunnel _sWFunnel;

        /// <summary>
        /// Marks the key as authenticated, resets the attempt counter, and reruns Resubscribe so
        /// the private subscriptions held back while unauthenticated are now sent.
        /// </summary>
        protected virtual async Task SetAsAuthenticated()
        {
            _isAuthenticated = true;
            _consecutiveAuthAttempt = 0;
            await DoStatusChanged();
            await WriteToSocketLog($"Authenticated");
            await Resubscribe();
        }

        /// <summary>
        /// Sends at most three authentication requests per connection. For example, the first three
        /// calls send a request; a fourth logs a warning and sends nothing until Connect resets the
        /// counter.
        /// </summary>
        protected virtual async Task AuthenticateKey()
        {
            if (NeedsAuthentication() == false) return;
            
            if (_consecutiveAuthAttempt >= _consecutiveAuthRetriesAllowed)
            {
                await Logger.Warn(
                    $"Could not authenticate BosSocket with {Key.ExchangeName} even after {_consecutiveAuthAttempt} consecutive attempts.");
                return;
            }

            var authPayload = await GetAuthenticationRequest();
            await Send(authPayload, "AuthenticateKey");
            // Counted after Send returns; since Send does not throw on failure, a failed send
            // still uses up an attempt.
            _consecutiveAuthAttempt++;
        }

        /// <summary>
        /// Inherited classes from this base class can override this method to ensure no authentication is attempted
        /// in circumstances they dont need it
        /// </summary>
        protected virtual bool NeedsAuthentication()
        {
            return !string.IsNullOrEmpty(Key.Id) && !string.IsNullOrEmpty(Key.Secret);
        }

        /// <summary>
        /// Ticks every second and sends a ping once PingInterval has passed since the last ping or
        /// connect. The timestamp is updated before the send, so a failing send is not retried on
        /// every tick.
        /// </summary>
        private async void PingTimerCallBack(object? state)
        {
            try
            {
                if (PingInterval is not null)
                {
                    if (IsConnected)
                    {
                        if (SWDateTime.UTCNow - _lastPingSentUTC >= PingInterval.Value)
                        {
                            _lastPingSentUTC = SWDateTime.UTCNow;
                            await this.Send(CreatePingRequest(), "PingTimerCallBack");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, "PingTimerCallBack");
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                if (!_disposed)
                    _pingTimer?.Change(_pingTimerTickMS, -1); //Set it up again for next time
            }
        }

        /// <summary>
        /// Runs every 5 seconds. It trims the reconnect tracker to the last minute, then reports
        /// the connection state and the number of recent reconnect attempts to any handler.
        /// </summary>
        private async void StabilityTimerCallBack(object? state)
        {
            try
            {
                if (_disposed) return;
                var oneMinuteAgo = SWDateTime.UTCNow.AddMinutes(-1);
                while (_reconnectsInLastMinuteTracker.TryPeek(out var oldestAttempt))
                {
                    if (oldestAttempt < oneMinuteAgo)
                    {
                        _reconnectsInLastMinuteTracker.TryDequeue(out oldestAttempt);
                    }
                    else
                    {
                        break;
                    }
                }

                if (BosSocketStabilityReport != null)
                {
                    BosSocketStabilityEventArgs args = new BosSocketStabilityEventArgs();
                    args.Id = Id;
                    args.IsConnected = IsConnected;
                    args.NumberOfReconnectsInLastMinute = _reconnectsInLastMinuteTracker.Count;
                    BosSocketStabilityReport(this, args);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, "StabilityTimerCallBack");
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                if (!_disposed)
                    _stabilityTimer?.Change(_stabilityTimerIntervalMS, -1);
            }
        }

        /// <summary>
        /// Returns default for a null or empty string. A parse failure is raised as an
        /// ExchangeException carrying the calling member, the API key DTO, the exception and the
        /// source JSON.
        /// </summary>
        public T? DeserializeObject<T>(string json, [System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "")
        {
            try
            {
                T? obj = string.IsNullOrEmpty(json) ? default : SWSerializer.Deserialize<T>(json);
                return obj;
            }
            catch (Exception exception)
            {
                var response = new QueryResponseBase();
                response.ExchangeError = new ExchangeError();
                response.ExchangeError.CallingMethodName = callerMemberName;
                response.ExchangeError.ApiKey = Key.GetApiKeyDTO();
                response.ExchangeError.Exception = exception;
                response.ExchangeError.ExchangeErrorJson = json;
                response.ExchangeError.ExchangeErrorMessage =
                    $"Error deserializing JSON to {typeof(T)}. Source JSON in ExchangeErrorJson parameter.";
                throw new ExchangeException(response.ExchangeError);
            }
        }


        /// <summary>
        /// Disposes any existing message and data buffers and creates new ordered ones named after
        /// the exchange, the key and the concrete type. Both per-minute trackers are cleared so the
        /// counts start over with the new buffers.
        /// </summary>
        private void ReCreateBuffers()
        {
            if (_messageBuffer is not null) _exchangeServicePackage.BufferManager.DisposeOfBuffer(_messageBuffer);
            if (_dataBuffer is not null) _exchangeServicePackage.BufferManager.DisposeOfBuffer(_dataBuffer);
            _messageBuffer = _exchangeServicePackage.BufferManager.CreateAllItemsBuffer<MessageRecord>(
                DoProcessMessage,
                $"BosSocket|{Key.ExchangeName}|{Key.GetAPIKeyUniqueIdSubString()}|MessageBuffer|{GetType().Name}");
            _dataBuffer = _exchangeServicePackage.BufferManager.CreateAllItemsBuffer<byte[]>(ProcessData,
                $"BosSocket|{Key.ExchangeName}|{Key.GetAPIKeyUniqueIdSubString()}|DataBuffer|{GetType().Name}");
            _messagesInLastMinuteTracker.Clear();
            _dataPacketsInLastMinuteTracker.Clear();
        }

        /// <summary>
        /// The socket log always receives a short error line. A WebSocketException whose inner
        /// message shows that the operating system refused socket access produces a one-time
        /// warning instead of an error log entry.
        /// </summary>
        private async Task LogErrorMessage(Exception exception)
        {
            string msg = $"Class {GetType().Name} that is connected to exchange {Key.ExchangeName} {Key.Site} encountered a Socket Error. e.Exception.Message: {exception.Message}";
            await WriteToSocketLog($"Socket Error: {exception.Message}. Also see logs.");
            //In some setups, you might get a windows that you are not allowed to make a web connection. Typically
            //if you are running a VPN.
            const string LookFor = "attempt was made to access a socket in a way forbidden by its access permissions";
            if (exception is WebSocketException webSocketException)
            {
                if (!string.IsNullOrEmpty(webSocketException.InnerException?.Message))
                {
                    if (webSocketException.InnerException.Message.Contains(LookFor))
                    {
                        await Logger.LogWarningMessageOnce(
                            $"Connection blocked by VPN security settings. Your VPN has restricted network access for this application.");
                        return; //Nothing to do
                    }
                }
            }

            await Logger.Error(msg, "LogErrorMessage");
        }

        /// <summary>
        /// Sets _disposed before disposing the timers, so any callback already running does not
        /// rearm its timer. It then releases the buffers and the base socket, removes the online
        /// subscription and reports the socket to the tracker as destroyed.
        /// </summary>
        public virtual void Dispose()
        {
            _disposed = true;
            _runningTimer?.Dispose();
            _runningTimer = null;
            _pingTimer?.Dispose();
            _pingTimer = null;
            _bosSocketSubscriptionsChangedTimer?.Dispose();
            _bosSocketSubscriptionsChangedTimer = null;
            _stabilityTimer?.Dispose();
            _stabilityTimer = null;
            _socketMessageBouncingTimer?.Dispose();
            _socketMessageBouncingTimer = null;
            _exchangeServicePackage.BufferManager.DisposeOfBuffer(_messageBuffer);
            _exchangeServicePackage.BufferManager.DisposeOfBuffer(_dataBuffer);
            _exchangeServicePackage.BufferManager.DisposeOfBuffer(_onStatusChangedBuffer);
            _exchangeServicePackage.BufferManager.DisposeOfBuffer(_onSocketLogMessageBuffer);
            base.Dispose();
            _exchangeServicePackage.OnlineMonitor.SubscribeToOnlineStatusChanged(SWSubscribeType.UnSubscribe,
                OnlineMonitor_OnlineStatusChanged);
            _exchangeServicePackage.BosSocketTracker.BosSocketDestructed(this.Id);
        }
    }
}
