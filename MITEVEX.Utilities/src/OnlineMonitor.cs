/*
 * Runs a repeating internet connectivity round. Each round pings every configured host at once,
 * asks the connectivity coordinator to combine that ICMP result with HTTPS checks and
 * loaded-exchange fallbacks, and refreshes per-host health statistics from a rolling ping history.
 * A one-shot timer drives the rounds and is re-armed one second after each round finishes, so
 * rounds do not overlap and the history and logging state are only touched by one round at a time.
 * Each round's results are queued into buffers on a background task, and the buffer handlers fan
 * them out to callbacks registered through the Subscribe methods. The latest health, status and
 * per-exchange averages are also kept in properties, and GetExchangeSpecificWaitTimeMilliseconds
 * turns those averages into a bounded wait.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;
using System.Net.NetworkInformation;

namespace MITEVEX.Utilities
{
    public class OnlineMonitor
    {
        #region Configuration

        /// <summary>
        /// Passed to the connectivity state machine. CreateConnectivityDecision also uses it to
        /// tell offline rounds below the threshold from confirmed ones: with 3, the first two
        /// consecutive offline rounds are OfflineBelowThreshold.
        /// </summary>
        public static int OfflineCounterBeforeRaisingEvent { get; } = 3;
        /// <summary>
        /// Together with the next value this configures the volatility tracker: an
        /// offline-transition count measured over a window of that many minutes.
        /// </summary>
        public static int GoneOfflineThreshold { get; } = 5;
        public static int MinutesToEvaluateThresholdOver { get; } = 5;

        #endregion

        #region Fields

        private readonly ILogger _logger;
        private readonly IBufferManager _bufferManager;
        /// <summary>
        /// Per-ping timeout in milliseconds given to SendPingAsync.
        /// </summary>
        private readonly int _pingTimeout = 2000;
        /// <summary>
        /// Maps each ping host to its exchange. It is built once in the constructor and supplies
        /// both the set of hosts that RunPings pings and the exchange label for each host's health
        /// entry.
        /// </summary>
        private readonly Dictionary<string, MITEVEX.WebService.Models.ExchangeName> _hostNames;
        private readonly OnlineConnectivityCoordinator _connectivityCoordinator;
        private readonly ConnectionVolatilityTracker _volatilityTracker;
        /// <summary>
        /// Rolling reply history per host, holding at most 300 replies each. It is only touched
        /// inside TimerCallback, and the timer never runs two rounds at once.
        /// </summary>
        private readonly Dictionary<string, Queue<SWPingReply>> _pingReplies = new Dictionary<string, Queue<SWPingReply>>();
        private System.Threading.Timer? _timer;
        /// <summary>
        /// Holds the log de-duplication state for LogConnectivityDecision. These fields are reset
        /// whenever a round does not need the exchange fallback.
        /// </summary>
        private bool _fallbackLoggingActive;
        private string? _lastFallbackOutcomeLogKey;
        /// <summary>
        /// Only changes on rounds whose transition asks for the status to be published.
        /// StatusAtLastCheck changes every round, so the two can differ.
        /// </summary>
        private OnlineStatus _publishedStatus = OnlineStatus.Loading;
        /// <summary>
        /// Default provider returns an empty list, so HTTPS fallback checks run against public
        /// endpoints only until a provider is configured.
        /// </summary>
        private Func<IReadOnlyList<ExchangeName>> _getLoadedExchangeNames = static () => Array.Empty<ExchangeName>();

        #endregion

        #region Properties

        public bool OnlineAtLastCheck { get; private set; }
        public OnlineStatus StatusAtLastCheck { get; private set; }
        public ConnectivityDecisionSnapshot LatestConnectivityDecision { get; private set; } = ConnectivityDecisionSnapshot.Loading;

       
        /// <summary>
        /// Keyed by ping host. An entry is replaced every round with freshly computed health for
        /// that host.
        /// </summary>
        public SWConcDictionary<string, EndPointHealth> LatestInternetHealth { get; private set; } = new();
        /// <summary>
        /// Keyed by exchange and holding the rounded average successful round-trip time. It is
        /// written only when a host has at least one successful ping in its history and is not
        /// mapped to ExchangeName.NONE.
        /// </summary>
        public SWConcDictionary<ExchangeName, decimal> LatestAverageRoundTripTimes { get; private set; } = new();
        #endregion

        #region ctors

        public OnlineMonitor(ILogger logger, IBufferManager bufferManager) 
        {
            _logger = logger;
            _bufferManager = bufferManager;
            // ToDictionary throws if two endpoints share a PingHost, so each ping host must be
            // unique. Endpoints without a ping host are never pinged.
            _hostNames = OnlineConnectivityEndpoints.All
                .Where(x => x.PingHost != null)
                .ToDictionary(x => x.PingHost!, x => x.ExchangeName);

            _connectivityCoordinator = new OnlineConnectivityCoordinator(
                new HttpsConnectivityChecker(),
                new OnlineConnectivityStateMachine(OfflineCounterBeforeRaisingEvent));
            _volatilityTracker = new ConnectionVolatilityTracker(
                GoneOfflineThreshold,
                TimeSpan.FromMinutes(MinutesToEvaluateThresholdOver));

            // Each buffer's handler is the matching Send...Along method below, which forwards
            // items to the registered subscribers.
            _onlineStatusBuffer = _bufferManager.CreateAllItemsBuffer<OnlineMonitorEventArgs>(SendOnlineStatusAlong, "OnlineStatus");
            _pingsCompletedBuffer = _bufferManager.CreateAllItemsBuffer<Dictionary<string, List<SWPingReply>>>(SendPingsAlong, "PingsCompleted");
            _internetHealthUpdatedBuffer = _bufferManager.CreateAllItemsBuffer<InternetConnectivityUpdate>(SendInternetConnectivityUpdatedAlong, "InternetHealthUpdated");

            // Due time 0 with period -1 makes the first round run at once and only once.
            // TimerCallback re-arms the timer itself after every round.
            _timer = new System.Threading.Timer(TimerCallback, null, 0, -1);
        }

        public void ConfigureLoadedExchangeNamesProvider(Func<IReadOnlyList<ExchangeName>> getLoadedExchangeNames)
        {
            ArgumentNullException.ThrowIfNull(getLoadedExchangeNames);
            // The atomic exchange pairs with the Volatile.Read in TimerCallback, so the timer
            // thread picks up the newest provider on its next round.
            Interlocked.Exchange(ref _getLoadedExchangeNames, getLoadedExchangeNames);
        }

        public void SubscribeToOnlineStatusChanged(SWSubscribeType subscribeType, Func<OnlineMonitorEventArgs, Task> callback)
        {
            // The sets are concurrent hash sets, so adding a delegate that is already registered
            // keeps a single copy, and removing one that is not registered does nothing. The same
            // holds for the other Subscribe methods.
            if (subscribeType == SWSubscribeType.Add)
            {
                _onlineStatusSubscribers.Add(callback);
            }
            else
            {
                _onlineStatusSubscribers.TryRemove(callback);
            }
        }
        public void SubscribeToPings(SWSubscribeType subscribeType, Func<Dictionary<string, List<SWPingReply>>, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Add)
            {
                _pingsSubscribers.Add(callback);
            }
            else
            {
                _pingsSubscribers.TryRemove(callback);
            }
        }
        public void SubscribeToInternetHealthUpdated(SWSubscribeType subscribeType, Func<List<EndPointHealth>, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Add)
            {
                _internetHealthSubscribers.Add(callback);
            }
            else
            {
                _internetHealthSubscribers.TryRemove(callback);
            }
        }

        public void SubscribeToInternetConnectivityUpdated(SWSubscribeType subscribeType, Func<InternetConnectivityUpdate, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Add)
            {
                _internetConnectivitySubscribers.Add(callback);
            }
            else
            {
                _internetConnectivitySubscribers.TryRemove(callback);
            }
        }

        #endregion

        #region More Buffer Info

        private async Task SendOnlineStatusAlong(OnlineMonitorEventArgs args)
        {
            // Subscribers are awaited one after another in the order the set enumerates them, not
            // in parallel.
            foreach (var subscriber in _onlineStatusSubscribers)
            {
                await subscriber(args);
            }
        }

        private async Task SendPingsAlong(Dictionary<string, List<SWPingReply>> args)
        {
            foreach (var subscriber in _pingsSubscribers)
            {
                await subscriber(args);
            }
        }

        private async Task SendInternetConnectivityUpdatedAlong(InternetConnectivityUpdate args)
        {
            // Full-update subscribers are served first. Health-only subscribers then receive just
            // the endpoint health list from the same update.
            foreach (var subscriber in _internetConnectivitySubscribers)
            {
                await subscriber(args);
            }

            foreach (var subscriber in _internetHealthSubscribers)
            {
                await subscriber(args.EndPointHealth);
            }
        }

        #endregion

        #region Connectivity Check

        private SWBuffer<OnlineMonitorEventArgs> _onlineStatusBuffer;
        private SWBuffer<Dictionary<string, List<SWPingReply>>> _pingsCompletedBuffer;
        private SWBuffer<InternetConnectivityUpdate> _internetHealthUpdatedBuffer;

        private ConcurrentHashSet<Func<OnlineMonitorEventArgs, Task>> _onlineStatusSubscribers = new ConcurrentHashSet<Func<OnlineMonitorEventArgs, Task>>();
        private ConcurrentHashSet<Func<Dictionary<string, List<SWPingReply>>, Task>> _pingsSubscribers = new ConcurrentHashSet<Func<Dictionary<string, List<SWPingReply>>, Task>>();
        private ConcurrentHashSet<Func<List<EndPointHealth>, Task>> _internetHealthSubscribers = new ConcurrentHashSet<Func<List<EndPointHealth>, Task>>();
        private ConcurrentHashSet<Func<InternetConnectivityUpdate, Task>> _internetConnectivitySubscribers = new ConcurrentHashSet<Func<InternetConnectivityUpdate, Task>>();

        /// <summary>
        /// Delay between the end of one round and the start of the next.
        /// </summary>
        private const int EvaluationReentryBackoffMilliseconds = 1000;

        /// <summary>
        /// async void because the timer cannot await it. Every exception is caught here, and the
        /// finally block re-arms the timer only after all awaits in the round have completed.
        /// </summary>
        private async void TimerCallback(object? state)
        {
            try
            {
                var pingReplies =
                    (await RunPings()).Select(pr => new SWPingReply(pr.Key, pr.Value)).ToList();

                // The round counts as ICMP-reachable if any single host replied successfully, for
                // example 1 of 4.
                int successfulPingCount = pingReplies.Count(x => x.Status == System.Net.NetworkInformation.IPStatus.Success);
                bool icmpReachable = successfulPingCount > 0;
                // Volatility is sampled before this round's offline transition is recorded further
                // down, so a transition in this round only affects the next round.
                bool connectionIsVolatile = _volatilityTracker.IsVolatile(DateTime.UtcNow);
                IReadOnlyList<ExchangeName> loadedExchangeNames;
                try
                {
                    // If the provider throws or returns null, the round falls back to an empty
                    // list and still runs the public HTTPS checks.
                    loadedExchangeNames = Volatile.Read(ref _getLoadedExchangeNames)() ?? Array.Empty<ExchangeName>();
                }
                catch (Exception ex)
                {
                    await _logger.LogWarningMessageOnce($"Unable to retrieve loaded exchanges for HTTPS fallback checks ({ex.GetType().Name}). Public HTTPS endpoints will still be checked.");
                    loadedExchangeNames = Array.Empty<ExchangeName>();
                }

                OnlineConnectivityRoundResult roundResult = await _connectivityCoordinator.EvaluateAsync(
                    icmpReachable,
                    loadedExchangeNames,
                    connectionIsVolatile,
                    CancellationToken.None);

                // Usable connectivity and status are refreshed every round, whether or not the
                // transition is published.
                OnlineAtLastCheck = roundResult.Transition.UsableConnectivity;
                StatusAtLastCheck = roundResult.Transition.Status;
                if (roundResult.Transition.ShouldPublishStatus)
                {
                    _publishedStatus = roundResult.Transition.Status;
                }
                if (roundResult.Transition.RecordOfflineTransition)
                {
                    _volatilityTracker.RecordOfflineTransition(DateTime.UtcNow);
                }

                await LogConnectivityDecision(icmpReachable, roundResult);

                foreach (var pr in pingReplies)
                {

                    if (!_pingReplies.ContainsKey(pr.EndPoint))
                    {
                        _pingReplies.Add(pr.EndPoint, new Queue<SWPingReply>());
                    }
                    _pingReplies[pr.EndPoint].Enqueue(pr);
                    // Keeps the newest 300 replies per host. Once a queue reaches 301 entries, the
                    // oldest is dropped.
                    while (_pingReplies[pr.EndPoint].Count >= 301)
                    {
                        _pingReplies[pr.EndPoint].TryDequeue(out _);
                    }

                    if (!_hostNames.TryGetValue(pr.EndPoint, out var exchangeName))
                    {
                        await _logger.LogWarningMessageOnce($"No mapping found for exchange {exchangeName} in online monitor. Please log a request for a developer to look at this.");
                        continue;
                    }
                    var endPointHealth = new EndPointHealth
                    {
                        ExchangeName = exchangeName,
                        EndPoint = pr.EndPoint,
                        LastStatus = pr.Status,
                        LastRoundTripTime = pr.RoundTripTime == null ? null : Convert.ToDecimal(pr.RoundTripTime)
                    };
                    // The statistics come from the whole retained history for the host, not just
                    // this round's reply.
                    PopulateEndPointHealth(endPointHealth, _pingReplies[pr.EndPoint]);

                    LatestInternetHealth[pr.EndPoint] = endPointHealth;
                }

                // Copies each queue into a new list so the background publish step does not share
                // the queues that later rounds keep changing.
                var pingReplyDictionary = new Dictionary<string, List<SWPingReply>>();
                foreach (var kvp in _pingReplies)
                {
                    if (kvp.Value != null)
                    {
                        pingReplyDictionary.Add(kvp.Key, kvp.Value.ToList());
                    }
                }

                var endPointHealthList = LatestInternetHealth.Values.ToList();
                // The decision is built after _publishedStatus and the volatility tracker have
                // been updated for this round, so the snapshot reflects this round's state.
                var decision = CreateConnectivityDecision(DateTime.UtcNow, successfulPingCount, pingReplies.Count, icmpReachable, connectionIsVolatile, roundResult);
                LatestConnectivityDecision = decision;
                var connectivityUpdate = new InternetConnectivityUpdate(endPointHealthList, decision);

                // Publish on a separate Task.Run off the timer thread.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (roundResult.Transition.ShouldPublishStatus)
                        {
                            await _onlineStatusBuffer.Enqueue(new OnlineMonitorEventArgs(roundResult.Transition.Status));
                        }
                        await _internetHealthUpdatedBuffer.Enqueue(connectivityUpdate);
                        await _pingsCompletedBuffer.Enqueue(pingReplyDictionary);
                        // always debug transitions but make offline become less noisy
                        if ((roundResult.Transition.StatusChanged && roundResult.Transition.Status != OnlineStatus.Offline)
                            || (roundResult.Transition.ShouldPublishStatus && roundResult.Transition.Status == OnlineStatus.Offline))
                        {

                            // Unstable and offline messages are followed by a per-host packet-loss
                            // summary from LatestInternetHealth.
                            switch (roundResult.Transition.Status)
                            {
                                case OnlineStatus.Online:
                                    await _logger.Debug("Internet connection ONLINE.");
                                    break;
                                case OnlineStatus.UnStable:
                                    await _logger.Debug("Internet connection UNSTABLE.");
                                    await LogInternetHealth();
                                    break;
                                case OnlineStatus.Offline:
                                    await _logger.Debug("Internet connection OFFLINE.");
                                    await LogInternetHealth();
                                    break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logging failures are swallowed so nothing escapes the background task.
                        try { await _logger.Error(ex, "TimerCallback"); } catch (Exception) { }
                    }
                })
                .ConfigureAwait(false);
               
            }
            catch (Exception ex)
            {
                // The finally block still runs after these returns, so the timer keeps going after
                // a failed round.
                try { await _logger.Error(ex, "TimerCallback"); return; } catch (Exception) { return; }
            }
            finally
            {
                _timer?.Change(EvaluationReentryBackoffMilliseconds, -1);
            }
        }

        /// <summary>
        /// Classifies the round by checking, in order: unusable connectivity, then ICMP and public
        /// HTTPS both reachable, then exchange fallback reachable, then ICMP unreachable, and
        /// otherwise the remaining case. The first match wins.
        /// </summary>
        private ConnectivityDecisionSnapshot CreateConnectivityDecision(DateTime checkedAtUtc, int successfulPingCount, int totalPingCount, bool icmpReachable, bool connectionIsVolatile, OnlineConnectivityRoundResult roundResult)
        {
            ConnectivityDecisionKind decisionKind;
            if (!roundResult.Transition.UsableConnectivity)
            {
                // For example, with a consecutive offline count of 2 and a threshold of 3 this
                // gives OfflineBelowThreshold, and a count of 3 gives OfflineConfirmed.
                decisionKind = roundResult.Transition.ConsecutiveOfflineCount < OfflineCounterBeforeRaisingEvent
                    ? ConnectivityDecisionKind.OfflineBelowThreshold
                    : ConnectivityDecisionKind.OfflineConfirmed;
            }
            else if (icmpReachable && roundResult.PublicHttps.Reachable)
            {
                // Both primary signals succeeded, but recent offline transitions mark the
                // connection as volatile.
                decisionKind = connectionIsVolatile ? ConnectivityDecisionKind.UnstableVolatility : ConnectivityDecisionKind.OnlineImmediate;
            }
            else if (roundResult.ExchangeFallback.Reachable)
            {
                decisionKind = ConnectivityDecisionKind.UsableByExchangeFallback;
            }
            else if (!icmpReachable)
            {
                decisionKind = ConnectivityDecisionKind.UsableByHttpsIcmpBlocked;
            }
            else
            {
                // Reached when ICMP succeeded but neither public HTTPS nor the exchange fallback
                // was reachable, while the round was still judged usable.
                decisionKind = ConnectivityDecisionKind.UsableByFallbackIcmpBlocked;
            }

            return new ConnectivityDecisionSnapshot(
                checkedAtUtc,
                decisionKind,
                roundResult.Transition.Status,
                _publishedStatus,
                roundResult.Transition.UsableConnectivity,
                successfulPingCount,
                totalPingCount,
                _volatilityTracker.RecentOfflineTransitionCount,
                GoneOfflineThreshold,
                TimeSpan.FromMinutes(MinutesToEvaluateThresholdOver),
                roundResult.Transition.ConsecutiveOfflineCount,
                OfflineCounterBeforeRaisingEvent,
                roundResult.PublicHttps.FromCache,
                roundResult.PublicHttps.EvidenceAtUtc,
                roundResult.PublicHttps.Targets,
                roundResult.ExchangeFallbackRequired,
                roundResult.ExchangeFallback.FromCache,
                roundResult.ExchangeFallback.EvidenceAtUtc,
                roundResult.ExchangeFallback.Targets);
        }

        private async Task LogConnectivityDecision(bool icmpReachable, OnlineConnectivityRoundResult roundResult)
        {
            // Rounds that need no exchange fallback clear the de-duplication state, so the next
            // fallback episode logs its reason again.
            if (!roundResult.ExchangeFallbackRequired)
            {
                _fallbackLoggingActive = false;
                _lastFallbackOutcomeLogKey = null;
                return;
            }

            // The reason is logged once, on the first round of a fallback episode.
            if (!_fallbackLoggingActive)
            {
                _fallbackLoggingActive = true;
                var reason = !icmpReachable && !roundResult.PublicHttps.Reachable
                    ? "ICMP and public HTTPS checks failed"
                    : !icmpReachable
                        ? "All ICMP checks failed"
                        : "All public HTTPS checks failed";
                await _logger.Debug($"{reason}. Checking loaded exchanges as a fallback.");
            }

            var fallbackResult = roundResult.ExchangeFallback;
            if (fallbackResult.Reachable)
            {
                var failures = fallbackResult.Failures.Count == 0
                    ? string.Empty
                    : $" Earlier exchange failures: {string.Join(", ", fallbackResult.Failures)}.";
                // A success is logged once for each exchange that confirms connectivity. Repeated
                // confirmations by the same exchange are suppressed until another exchange or a
                // failure breaks the run.
                var successKey = $"loaded:{fallbackResult.ExchangeName}";
                if (_lastFallbackOutcomeLogKey == successKey)
                {
                    return;
                }
                _lastFallbackOutcomeLogKey = successKey;
                await _logger.Debug($"HTTPS connectivity confirmed by loaded exchange {fallbackResult.ExchangeName}. Internet status is UNSTABLE because a primary connectivity signal failed.{failures}");
                return;
            }

            // The failure key encodes which primary signals held. For example, "failed:False:True"
            // repeats without logging unless the offline counter advanced this round.
            var failureKey = $"failed:{icmpReachable}:{roundResult.PublicHttps.Reachable}";
            if (_lastFallbackOutcomeLogKey == failureKey && !roundResult.Transition.OfflineCounterAdvanced)
            {
                return;
            }

            _lastFallbackOutcomeLogKey = failureKey;
            // A failed fallback is logged as unstable rather than offline when one primary signal
            // still succeeded.
            if (roundResult.Transition.UsableConnectivity)
            {
                var protectedSignal = icmpReachable ? "ICMP" : "public HTTPS";
                await _logger.Debug($"Loaded-exchange fallback checks failed or were unavailable, but {protectedSignal} still proves usable connectivity. Internet status is UNSTABLE.");
                return;
            }

            // When the round is unusable and the key is unchanged, nothing is logged unless the
            // offline counter advanced this round.
            if (!roundResult.Transition.OfflineCounterAdvanced)
            {
                return;
            }

            var allFailures = roundResult.PublicHttps.Failures.Concat(fallbackResult.Failures).ToList();
            var failureSummary = allFailures.Count == 0
                ? "No exchange fallback targets were available."
                : $"Failures: {string.Join(", ", allFailures)}.";
            await _logger.Debug($"All ICMP, public HTTPS, and exchange fallback checks failed. Offline counter advanced to {roundResult.Transition.ConsecutiveOfflineCount}/{OfflineCounterBeforeRaisingEvent}. {failureSummary}");
        }

        /// <summary>
        /// Derives average, jitter, packet loss and worst round-trip time from a host's retained
        /// reply history. Failed replies count toward packet loss but are excluded from every
        /// round-trip figure.
        /// </summary>
        private void PopulateEndPointHealth(EndPointHealth eph, IEnumerable<SWPingReply> pingReplies)
        {
            var successes = pingReplies.Where(x => x.Status == IPStatus.Success).ToList();
            var failures = pingReplies.Where(x => x.Status != IPStatus.Success).ToList();

            // With no successful replies the nullable average is null, which leaves
            // LatestAverageRoundTripTimes holding the host's previous value.
            eph.AvgRoundTripTime = successes.Average(x => x.RoundTripTime);
            if (eph.AvgRoundTripTime != null)
            {
                eph.AvgRoundTripTime = Math.Round(eph.AvgRoundTripTime.Value, 0);
                //set the latest rtt time
                if (eph.ExchangeName != ExchangeName.NONE)
                {
                    LatestAverageRoundTripTimes[eph.ExchangeName] = eph.AvgRoundTripTime.Value;
                }
            }

            if (successes.Count() >= 30 && eph.AvgRoundTripTime != null)
            {
                // Sample standard deviation around the rounded average, computed only from 30 or
                // more successes. For example, 30 successes whose squared deviations sum to 290
                // give sqrt(290 / 29) ≈ 3.16, stored as 3.
                var topClause = successes.Sum(p => (p.RoundTripTime.Value - eph.AvgRoundTripTime.Value) * (p.RoundTripTime.Value - eph.AvgRoundTripTime.Value));
                eph.Jitter = Math.Round((decimal)(Math.Sqrt((double)(topClause / (successes.Count() - 1)))), 0);
            }
            else
            {
                eph.Jitter = null;
            }

            if (pingReplies.Count() > 0)
            {
                // Percentage of failed replies. For example, 3 failures out of 300 gives 1.00.
                eph.PacketLoss = Math.Round((decimal)failures.Count / pingReplies.Count() * 100, 2);
                // Highest successful round-trip time. It stays null when the history has no
                // successes.
                eph.WorstRoundTripTime = successes.Max(x => x.RoundTripTime);
                if (eph.WorstRoundTripTime != null)
                {
                    eph.WorstRoundTripTime = Math.Round(eph.WorstRoundTripTime.Value, 0);
                }
            }
        }

        private async Task<Dictionary<string, PingReply>> RunPings()
        {
            // Pings every mapped host at the same time, so a round's ping phase takes roughly one
            // timeout at most instead of the sum of all timeouts.
            Task<KeyValuePair<string, PingReply>>[] allPingTasks = new Task<KeyValuePair<string, PingReply>>[_hostNames.Count];
            var hostNamesList = _hostNames.Keys.ToList();
            for (int i = 0; i < _hostNames.Count; i++)
            {
                allPingTasks[i] = RunPing(hostNamesList[i]);
            }
            return (await Task.WhenAll(allPingTasks)).ToDictionary(pair => pair.Key, pair => pair.Value);
        }
        private async Task<KeyValuePair<string, PingReply>> RunPing(string host)
        {
            try
            {
                string pingedHost = host;
                var reply = await new Ping().SendPingAsync(host, _pingTimeout);
                return new KeyValuePair<string, PingReply>(pingedHost, reply);
            }
            catch (Exception)
            {
                // Any exception becomes a null reply for that host, so one bad host cannot fault
                // Task.WhenAll for the others.
                return new KeyValuePair<string, PingReply>(host, null);
            }
        }

        private async Task LogInternetHealth()
        {
            string logMessage = $"Internet Health Summary: ";

            // Hosts are listed worst packet loss first.
            foreach (var ping in LatestInternetHealth.Values.OrderByDescending(x => x.PacketLoss))
            {
                logMessage += "EndPoint: " + ping.EndPoint + " Packet Loss: " + ping.PacketLoss + "%. ";
            }
            await _logger.Debug(logMessage);
        }

        #endregion

        /// <summary>
        /// Wait time is three times the exchange's average round-trip time, clamped between a floor
        /// and 2000 ms. The floor is 200 ms for Cloud_Carbonite and 50 ms for every other exchange.
        /// For example, 40 ms gives 120, 10 ms gives 30 raised to 50, and 900 ms gives 2700 capped
        /// at 2000.
        /// </summary>
        public async Task<int> GetExchangeSpecificWaitTimeMilliseconds(ExchangeName exchangeName)
        {
            decimal averageTime;
            if (!LatestAverageRoundTripTimes.TryGetValue(exchangeName, out averageTime))
            {
                // The missing-average warning is skipped for this exchange, which still gets the
                // 300 ms default.
                if (exchangeName != ExchangeName.Cloud_General_EmergencyAccess)
                {
                    await _logger.LogWarningMessageOnce($"Unable to retrieve average round trip time for exchange {exchangeName}. Will default to 300ms.");
                }
                // With the default of 300 ms the result is 900 ms.
                averageTime = 300;
            }          

            var time = 0;
            if (exchangeName == ExchangeName.Cloud_General_GigaTenant)
            {
                // Fixed at 900 ms regardless of the measured average. This still falls inside the
                // clamp.
                time = 900;
            }
            else
            {
                time = 3 * Convert.ToInt32(averageTime); 
            }
            return Math.Max(exchangeName == ExchangeName.Cloud_Carbonite ? 200 : 50, Math.Min(time, 2000));
        }
    }
}
