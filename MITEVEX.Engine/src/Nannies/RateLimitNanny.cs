/*
 * Keeps a dictionary of rate limit snapshots for the loaded exchange accounts and turns rate limit
 * monitor events into nanny status changes. Each exchange load progress event from SubWay
 * subscribes OnRateLimitChanged on every loaded exchange and its Bob. The same event records key
 * ids and exchange names and detaches exchanges that have gone, deleting their entries and
 * publishing the deleted ids. Each rate limit update overwrites one dictionary entry and pushes
 * the whole snapshot through the base snapshot buffer. A refresh timer puts any non-resolved
 * status back to Resolved once it is older than STATUS_LIFESPAN seconds.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Nannies
{
    public class RateLimitNanny : NannyBase<RateLimitSnapshot, RateLimitStatus>
    {
        #region Consts

        /// <summary>
        /// In seconds. It serves both as the age limit for a status and as the refresh timer's
        /// interval (5000 ms).
        /// </summary>
        public const int STATUS_LIFESPAN = 5;
        public const int ALERT_LIFESPAN = 1;

        #endregion

        #region Fields

        private bool _updatingRateLimits;

        private readonly RateLimitMonitor _rateLimitMonitor;
        private readonly SubWay _subWay;

        private Timer _refreshTimer;

        private SWBuffer<RatesDeletedEventArgs> _rateLimitsDeletedBuffer;
        /// <summary>
        /// Counts ObjectDisposedExceptions caught in OnRateLimitChanged; a warning is logged on
        /// every fifth one.
        /// </summary>
        private int _objectDisposedExceptionCounter = 0;

        /// <summary>
        /// The exchanges seen at the previous load progress event, compared against the next event
        /// to find exchanges that were unloaded.
        /// </summary>
        private List<SWExchangeBase> _currentlyLoadedExchanges = new List<SWExchangeBase>();
        private SWConcDictionary<string, bool> _apiKeyUniqueIds = new SWConcDictionary<string, bool>();

        private ConcurrentHashSet<Func<RatesDeletedEventArgs, Task>> _rateLimitsDeletedSubscribers = new ConcurrentHashSet<Func<RatesDeletedEventArgs, Task>>();

        #endregion

        #region Properties

        /// <summary>
        /// Set to false when an exchange loads and true when the monitor reports an IP ban. The
        /// entry is removed when the exchange is unloaded.
        /// </summary>
        public SWConcDictionary<ExchangeName, bool> BannedExchanges { get; private set; } = new SWConcDictionary<ExchangeName, bool>();

        #endregion

        #region INanny Properties

        public override string Name { get; } = "Rate Limits";

        public override RateLimitSnapshot Snapshot { get; protected set; } = new RateLimitSnapshot();
        public override List<RateLimitSnapshot> History { get; } = new List<RateLimitSnapshot>();

        public override RateLimitStatus Status { get; protected set; } = new RateLimitStatus(NannyStatusLevel.Resolved, null, SWDateTime.UTCNow);
        public override List<RateLimitStatus> StatusHistory { get; } = new List<RateLimitStatus>();

        /// <summary>
        /// Having a value makes the base class use a last-item snapshot buffer with this timeout.
        /// </summary>
        protected override int? DataUpdateBufferTimeout { get; } = 1000;

        private ConcurrentQueue<RateLimitSnapshot> _history = new ConcurrentQueue<RateLimitSnapshot>();

        #endregion

        #region Constructors

        public RateLimitNanny(ILogger logger, IBufferManager bufferManager, RateLimitMonitor rateLimitMonitor, SubWay subWay, IEngineSettingsService engineSettingsService)
        : base(logger, bufferManager, engineSettingsService)
        {
            _rateLimitMonitor = rateLimitMonitor;
            _subWay = subWay;

            // The base constructor has already built the buffers, so events that arrive at once
            // can be enqueued.
            _subWay.SubscribeToSWExchangeLoadProgress(SWSubscribeType.Add, OnAccountsUpdated);

            // Buffers
            _rateLimitsDeletedBuffer = BufferManager.CreateAllItemsBuffer<RatesDeletedEventArgs>(PassAlongRateLimitsDeleted, "NannyRateLimits|Deleted");

            // Rate Limit monitor
            _rateLimitMonitor.SubscribeToOnIPBanned(SWSubscribeType.Add, _rateLimitMonitor_OnIPBanned);
            _rateLimitMonitor.SubscribeToOnRateLimitsRunningLow(SWSubscribeType.Add, _rateLimitMonitor_OnRateLimitsRunningLow);
            _rateLimitMonitor.SubscribeToOnRateLimitsExceeded(SWSubscribeType.Add, _rateLimitMonitor_OnRateLimitsExceeded);

            // Stale check
            _refreshTimer = new Timer(OnRefreshTimer);
            // The first check runs at once with no period. Each tick reschedules itself in its
            // finally block, so a new tick starts only after the last one has finished.
            _refreshTimer.Change(0, -1);
        }

        #endregion

        #region Public Methods

        public void SubscribeToRateLimitsDeleted(SWSubscribeType subscribeType, Func<RatesDeletedEventArgs, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Add)
            {
                _rateLimitsDeletedSubscribers.Add(callback);
            }
            else
            {
                _rateLimitsDeletedSubscribers.TryRemove(callback);
            }
        }

        private async Task PassAlongRateLimitsDeleted(RatesDeletedEventArgs args)
        {
            foreach (Func<RatesDeletedEventArgs, Task> callback in _rateLimitsDeletedSubscribers)
            {
                await callback(args);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Example: a status set at 10:00:00 and checked at 10:00:07 is older than 10:00:00 + 5 s,
        /// so it is reset. Because checks run about every 5 s, a status can last close to 10 s. The
        /// reset is not added to StatusHistory.
        /// </summary>
        private async void OnRefreshTimer(object state)
        {
            try
            {
                // We should give status lifetimes
                if (Status.StatusLevel != NannyStatusLevel.Resolved && Status.DateTimeUTC.AddSeconds(STATUS_LIFESPAN) < SWDateTime.UTCNow)
                {
                    // Reset
                    RateLimitStatus oldStatus = Status;
                    RateLimitStatus newStatus = new RateLimitStatus(NannyStatusLevel.Resolved, null, SWDateTime.UTCNow);
                    Status = newStatus;

                    // Callbacks
                    await EnqueueToStatusUpdatedBufferIfNotMuted(new StatusChangedDTO<RateLimitStatus>(oldStatus, newStatus));
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, nameof(OnRefreshTimer));
                }
                catch (Exception)
                {
                    // Swallow
                }
            }
            finally
            {
                // The reschedule runs even after a failure, so the check keeps running.
                _refreshTimer?.Change(1000 * STATUS_LIFESPAN, -1);
            }
        }

        /// <summary>
        /// The attach step runs for every loaded exchange on every event, not only for new ones.
        /// Removals are checked only when the exchange count differs from the cached list, so a
        /// swap that keeps the count the same detaches nothing.
        /// </summary>
        private async Task OnAccountsUpdated(SWExchangeLoadProgressDTO e)
        {
            try
            {
                var loadedExchanges = _subWay.GetLoadedSWExchangesBase();
                foreach (SWExchangeBase exchange in loadedExchanges)
                {
                    await AttachToRateLimits(exchange);

                    // Add
                    _apiKeyUniqueIds.TryAdd(exchange.SWExchangeInfo.KeyDTO.UniqueId, false);

                    // TryAdd keeps an existing entry, so an exchange already marked as banned
                    // stays true.
                    BannedExchanges.TryAdd(exchange.SWExchangeInfo.KeyDTO.ExchangeName, false);
                }

                // Remove unloaded exchanges now to not accidently delete shared rate limits
                var exchanges = _subWay.GetLoadedSWExchanges();
                // Detaching happens after all loaded exchanges are attached, so Bob sharing is
                // judged against the new set.
                if (_currentlyLoadedExchanges.Count != exchanges.Count)
                {
                    foreach (SWExchangeBase exchange in _currentlyLoadedExchanges)
                    {
                        if (exchanges.Contains(exchange) == false)
                        {
                            await DettachRateLimit(exchange);

                            // Remove
                            _apiKeyUniqueIds.TryRemove(exchange.SWExchangeInfo.KeyDTO.UniqueId, out var _);

                            bool _;
                            BannedExchanges.TryRemove(exchange.SWExchangeInfo.KeyDTO.ExchangeName, out _);
                        }
                    }
                }

                // Cache
                _currentlyLoadedExchanges = loadedExchanges;
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, nameof(OnAccountsUpdated));
            }
        }

        private async Task DettachRateLimit(SWExchangeBase swExchange)
        {
            try
            {
                if (swExchange == null)
                {
                    return;
                }

                // bobStillInUse is true when any exchange loaded now shares this exchange's Bob.
                // In that case the Bob subscription and its Common scope entries are kept.
                if (swExchange?.PrivateExchange?.Requestor?.SyncContext != null)
                {
                    // Check if Bob is still used by other accounts
                    bool bobStillInUse = swExchange.Bob != null && _subWay.GetLoadedSWExchangesBase().Any(x => x.Bob == swExchange.Bob);

                    // Unsub
                    await swExchange.SubscribeToRateLimitUpdates(SWSubscribeType.Remove, OnRateLimitChanged, SWOriginScope.Account);
                    if (swExchange.Bob != null && bobStillInUse == false)
                    {
                        await swExchange.Bob.SubscribeToRateLimitUpdates(SWSubscribeType.Remove, OnRateLimitChanged, SWOriginScope.Account);
                    }

                    // Fetches every rate limit snapshot for this account's key unique id. These
                    // ids decide which dictionary entries go.
                    List<RateLimitSnapshotDTO> snapshots = await swExchange.PrivateExchange.Requestor.SyncContext.GetRateLimitSnapshots(swExchange.SWExchangeInfo.KeyDTO.UniqueId);
                    List<string> ids = new List<string>();

                    foreach (RateLimitSnapshotDTO snapshot in snapshots)
                    {
                        if (Snapshot.RateLimitDictionary.ContainsKey(snapshot.RateLimitModelUniqueId))
                        {
                            // Example: two accounts share one Bob. Unloading the first removes its
                            // non-Common entries but keeps the Common ones, which go only when the
                            // last account using that Bob is unloaded.
                            if (snapshot.Scope == RateLimitScope.Common)
                            {
                                if (bobStillInUse == false)
                                {
                                    // Can clear up this one as bob no longer needs it
                                    Snapshot.RateLimitDictionary.TryRemove(snapshot.RateLimitModelUniqueId, out var _);
                                    ids.Add(snapshot.RateLimitModelUniqueId);
                                }
                            }
                            else
                            {
                                Snapshot.RateLimitDictionary.TryRemove(snapshot.RateLimitModelUniqueId, out var _);
                                ids.Add(snapshot.RateLimitModelUniqueId);
                            }
                        }
                    }
                    // The event is published even when the id list is empty.
                    await _rateLimitsDeletedBuffer.Enqueue(new RatesDeletedEventArgs(ids));
                }
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, nameof(DettachRateLimit));
            }
        }
        /// <summary>
        /// Subscribes only when the requestor has a sync context, so accounts without one get no
        /// rate limit updates.
        /// </summary>
        private async Task AttachToRateLimits(SWExchangeBase swExchange)
        {
            if (swExchange == null)
            {
                return;
            }

            if (swExchange.PrivateExchange.Requestor.SyncContext != null)
            {
                await swExchange.SubscribeToRateLimitUpdates(SWSubscribeType.Add, OnRateLimitChanged, SWOriginScope.Account);
                if (swExchange.Bob != null)
                {
                    await swExchange.Bob.SubscribeToRateLimitUpdates(SWSubscribeType.Add, OnRateLimitChanged, SWOriginScope.Account);
                }
            }
        }

        /// <summary>
        /// An ObjectDisposedException is counted and otherwise ignored. Other exceptions are
        /// logged, so an update never throws back into the exchange's subscription.
        /// </summary>
        private async Task OnRateLimitChanged(RateLimitSnapshotDTO snapshot)
        {
            try
            {
                await UpdateRateLimits(snapshot);
            }
            catch (ObjectDisposedException _)
            {
                // This will blow up debug, but its one of those where waiting for all websockets and their tasks to
                // resolve will cause delayed restart times during deployment which would be horrible.

                // As long as there are no memory issues with onboarding new accounts and removing exchanges
                // we will just ignore this.

                _objectDisposedExceptionCounter++;
                // The warning goes out on the 5th, 10th, 15th and later exceptions.
                if (_objectDisposedExceptionCounter % 5 == 0)
                {
                    // Encourage fixing (without spamming)
                    await Logger.LogWarningMessageOnce($"RateLimitNanny has encountered {_objectDisposedExceptionCounter} ObjectDisposedException(s) and this is blowing up debug builds, causing developers to spend time finding these swallowed problems. Please sort out logic to prevent this.");
                }
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, nameof(OnRateLimitChanged));
            }
        }

        /// <summary>
        /// Entries are keyed by RateLimitModelUniqueId, so a later update for the same model
        /// replaces the earlier one. The whole snapshot, not just the changed entry, is handed to
        /// the buffer.
        /// </summary>
        private async Task UpdateRateLimits(RateLimitSnapshotDTO rateLimitSnapshot)
        {
            try
            {
                // Save
                Snapshot.RateLimitDictionary[rateLimitSnapshot.RateLimitModelUniqueId] = rateLimitSnapshot;

                // Subs/buffer
                await EnqueueToDataUpdatedBufferIfNotMuted(Snapshot);
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, nameof(UpdateRateLimits));
            }
        }

        private async Task _rateLimitMonitor_OnRateLimitsExceeded(List<RateLimitSnapshotDTO> exceededRateLimits)
        {
            try
            {
                RateLimitStatus newStatus = new RateLimitStatus(NannyStatusLevel.AttentionRequired, exceededRateLimits, SWDateTime.UTCNow);
                // The change record is built before Status is replaced, so it carries the previous
                // status as its old value.
                StatusChangedDTO<RateLimitStatus> statusChanged = new StatusChangedDTO<RateLimitStatus>(Status, newStatus);
                Status = newStatus;

                // Callbacks
                StatusHistory.Add(newStatus);

                await EnqueueToStatusUpdatedBufferIfNotMuted(statusChanged);
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, nameof(_rateLimitMonitor_OnRateLimitsExceeded));
            }
        }
        /// <summary>
        /// A Resolved status moves up to MonitorClosely, while MonitorClosely and AttentionRequired
        /// keep their level. The new status reuses the existing snapshot list when there is one, so
        /// the old status's list gains the new entry too. For example, an old list [A] becomes [A,
        /// B] in both. The fresh timestamp restarts the refresh timer's lifespan.
        /// </summary>
        private async Task _rateLimitMonitor_OnRateLimitsRunningLow(RateLimitSnapshotDTO rateLimitSnapshot)
        {
            try
            {
                // Replace what's there unless its already attention required
                RateLimitStatus newStatus = new RateLimitStatus(
                    Status.StatusLevel == NannyStatusLevel.Resolved ? NannyStatusLevel.MonitorClosely : Status.StatusLevel, 
                    Status.Snapshots ?? new List<RateLimitSnapshotDTO>(), 
                    SWDateTime.UTCNow);

                // Add
                newStatus.Snapshots?.Add(rateLimitSnapshot);
                StatusChangedDTO<RateLimitStatus> statusChanged = new StatusChangedDTO<RateLimitStatus>(Status, newStatus);
                Status = newStatus;

                // Callbacks
                StatusHistory.Add(newStatus);
                await EnqueueToStatusUpdatedBufferIfNotMuted(statusChanged);
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, nameof(_rateLimitMonitor_OnRateLimitsRunningLow));
            }
        }
        /// <summary>
        /// The published change carries an AttentionRequired status, but Status and StatusHistory
        /// are not updated here. The refresh timer therefore does not act on the ban.
        /// </summary>
        private async Task _rateLimitMonitor_OnIPBanned(IPBannedDTO ipBanned)
        {
            try
            {
                // Dictionary update
                if (BannedExchanges.ContainsKey(ipBanned.ExchangeName))
                {
                    BannedExchanges[ipBanned.ExchangeName] = true;
                }
                else
                {
                    BannedExchanges.TryAdd(ipBanned.ExchangeName, true);
                }

                // Callbacks
                await EnqueueToStatusUpdatedBufferIfNotMuted(new StatusChangedDTO<RateLimitStatus>(Status, new RateLimitStatus(NannyStatusLevel.AttentionRequired, null, SWDateTime.UTCNow)));
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, nameof(_rateLimitMonitor_OnIPBanned));
            }
        }

        #endregion

        #region Override Methods

        /// <summary>
        /// A clone is edited and then handed back through UpdateTo, so only the mute expiry of this
        /// nanny changes in the saved settings.
        /// </summary>
        protected override void SaveMuteUntilSetting(DateTime? mutedUntil)
        {
            EngineSettingsDTO settings = EngineSettingsService.GetEngineSettingsClone();
            settings.RateLimitNannyMuteUntil = mutedUntil;
            EngineSettingsService.UpdateTo(settings);
        }
        protected override DateTime? LoadMuteUntilSetting()
        {
            return EngineSettingsService.GetEngineSettingsClone().RateLimitNannyMuteUntil;
        }

        #endregion
    }
}
