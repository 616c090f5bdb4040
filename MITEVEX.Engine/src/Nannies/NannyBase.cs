/*
 * Supplies the mute handling, subscriber lists and buffered notifications shared by nannies that
 * publish a status and a data snapshot. The constructor builds three buffers through the buffer
 * manager, for mute changes, status changes and snapshots. Each buffer hands its items to a
 * private pass-along method that awaits every registered callback in turn. Derived classes feed
 * the status and snapshot buffers through the two protected enqueue helpers. A mute stores an
 * expiry time, saves it through the abstract save and load pair, and arms a one-shot timer that
 * calls Unmute when that time passes.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Nannies
{
    public abstract class NannyBase<TSnapshot, TStatus> : INanny<TSnapshot, TStatus>, IDisposable where TStatus : NannyStatus
    {
        #region Fields

        protected readonly ILogger Logger;
        protected readonly IBufferManager BufferManager;
        protected readonly IEngineSettingsService EngineSettingsService;

        /// <summary>
        /// Mute changes use a last-item buffer and, unlike the status and snapshot buffers, get no
        /// IsMuted predicate.
        /// </summary>
        private readonly SWBuffer<StatusChangedDTO<DateTime?>> _muteUntilBuffer;
        private readonly SWBuffer<StatusChangedDTO<TStatus>> _statusChangedBuffer;
        private readonly SWBuffer<TSnapshot> _dataUpdatedBuffer;

        private Timer _muteTimer;

        private readonly ConcurrentHashSet<Func<StatusChangedDTO<DateTime?>, Task>> _muteUntilCallbacks = new ConcurrentHashSet<Func<StatusChangedDTO<DateTime?>, Task>>();
        private readonly ConcurrentHashSet<Func<StatusChangedDTO<TStatus>, Task>> _statusChangedSubscribers = new ConcurrentHashSet<Func<StatusChangedDTO<TStatus>, Task>>();
        private readonly ConcurrentHashSet<Func<TSnapshot, Task>> _dataUpdatedSubscribers = new ConcurrentHashSet<Func<TSnapshot, Task>>();

        #endregion

        #region Abstract Properties

        public abstract string Name { get; }

        public abstract TStatus Status { get; protected set; }

        public abstract System.Collections.Generic.List<TStatus> StatusHistory { get; }

        public abstract TSnapshot Snapshot { get; protected set; }

        public abstract System.Collections.Generic.List<TSnapshot> History { get; }

        #endregion

        #region Abstract Methods (Persistence)

        protected abstract DateTime? LoadMuteUntilSetting();

        protected abstract void SaveMuteUntilSetting(DateTime? mutedUntil);

        #endregion

        #region Mute Properties

        public DateTime? MutedUntil { get; protected set; }

        #endregion

        #region Virtual Properties

        protected virtual int? DataUpdateBufferTimeout => null;

        #endregion

        #region Constructors

        /// <summary>
        /// Name, DataUpdateBufferTimeout and LoadMuteUntilSetting are called here, before the
        /// derived constructor body runs. Overrides of these members may rely only on derived
        /// property initializers and on the services set just above.
        /// </summary>
        protected NannyBase(ILogger logger, IBufferManager bufferManager, IEngineSettingsService engineSettingsService)
        {
            Logger = logger;
            BufferManager = bufferManager;
            EngineSettingsService = engineSettingsService;

            _muteUntilBuffer = BufferManager.CreateLastItemBuffer<StatusChangedDTO<DateTime?>>(PassAlongMuteUntilChanged, 100, $"Nanny|{Name}|Mute");
            _statusChangedBuffer = BufferManager.CreateAllItemsBuffer<StatusChangedDTO<TStatus>>(PassAlongStatusChanged, $"Nanny|{Name}|Status", status => IsMuted());

            // With no timeout, every snapshot goes through an all-items buffer. With a timeout, a
            // last-item buffer is created and the timeout is passed to it; RateLimitNanny uses
            // 1000.
            if (DataUpdateBufferTimeout.HasValue)
            {
                _dataUpdatedBuffer = BufferManager.CreateLastItemBuffer<TSnapshot>(PassAlongDataUpdated, DataUpdateBufferTimeout.Value, $"Nanny|{Name}|Snapshot", snapshot => IsMuted());
            }
            else
            {
                _dataUpdatedBuffer = BufferManager.CreateAllItemsBuffer<TSnapshot>(PassAlongDataUpdated, $"Nanny|{Name}|Snapshot", snapshot => IsMuted());
            }

            // Load
            MutedUntil = LoadMuteUntilSetting();
            // A saved expiry that has already passed arms no timer and stays in MutedUntil.
            // IsMuted still reports false because it compares against the clock.
            StartMuteTimerIfRequired(MutedUntil);
        }

        #endregion

        #region INanny Implementation

        public Task Mute(TimeSpan timeToMuteFor)
        {
            // The expiry is the current UTC time plus the span, so a 30 minute mute at 10:00 UTC
            // sets 10:30. A zero or negative span gives an expiry that is not in the future, so
            // IsMuted returns false and no timer starts.
            DateTime expiry = SWDateTime.UTCNow.Add(timeToMuteFor);
            return UpdateMutedUntilAndNotifyIfChanged(expiry);
        }
        public Task Unmute()
        {
            return UpdateMutedUntilAndNotifyIfChanged(null);
        }
        /// <summary>
        /// This reads the clock on each call, so it turns false at the expiry even before the
        /// timer's Unmute has run.
        /// </summary>
        public bool IsMuted()
        {
            if (MutedUntil.HasValue)
            {
                return MutedUntil.Value > SWDateTime.UTCNow;
            }
            return false;
        }

        /// <summary>
        /// Any value other than Add removes the callback. Adding the same delegate twice keeps only
        /// one entry in the set.
        /// </summary>
        public void SubscribeToMuteUntilUpdated(SWSubscribeType type, Func<StatusChangedDTO<DateTime?>, Task> callback)
        {
            if (type == SWSubscribeType.Add)
            {
                _muteUntilCallbacks.Add(callback);
            }
            else
            {
                _muteUntilCallbacks.TryRemove(callback);
            }
        }
        public void SubscribeToStatusChanged(SWSubscribeType subscribeType, Func<StatusChangedDTO<TStatus>, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Add)
            {
                _statusChangedSubscribers.Add(callback);
            }
            else
            {
                _statusChangedSubscribers.TryRemove(callback);
            }
        }
        public void SubscribeToDataUpdated(SWSubscribeType subscribeType, Func<TSnapshot, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Add)
            {
                _dataUpdatedSubscribers.Add(callback);
            }
            else
            {
                _dataUpdatedSubscribers.TryRemove(callback);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The item is always enqueued here. Any holding back while muted depends on what the
        /// buffer does with the IsMuted predicate given to it in the constructor.
        /// </summary>
        protected Task EnqueueToStatusUpdatedBufferIfNotMuted(StatusChangedDTO<TStatus> statusChanged)
        {
            return _statusChangedBuffer.Enqueue(statusChanged);
        }
        protected Task EnqueueToDataUpdatedBufferIfNotMuted(TSnapshot data)
        {
            return _dataUpdatedBuffer.Enqueue(data);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Callbacks are awaited one after another. A callback that throws stops the rest and
        /// passes the exception to the buffer.
        /// </summary>
        private async Task PassAlongMuteUntilChanged(StatusChangedDTO<DateTime?> muteUntil)
        {
            foreach (Func<StatusChangedDTO<DateTime?>, Task> callback in _muteUntilCallbacks)
            {
                await callback(muteUntil);
            }
        }
        private async Task PassAlongStatusChanged(StatusChangedDTO<TStatus> args)
        {
            foreach (Func<StatusChangedDTO<TStatus>, Task> callback in _statusChangedSubscribers)
            {
                await callback(args);
            }
        }
        private async Task PassAlongDataUpdated(TSnapshot snapshots)
        {
            foreach (Func<TSnapshot, Task> callback in _dataUpdatedSubscribers)
            {
                await callback(snapshots);
            }
        }

        /// <summary>
        /// This is async void because it is a timer callback, so every exception is caught here and
        /// none escapes onto the thread pool. Even a failure while logging is swallowed.
        /// </summary>
        private async void OnMuteTimerTick(object state)
        {
            try
            {
                await Unmute();
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, nameof(OnMuteTimerTick));
                }
                catch (Exception)
                {
                    // Swallow all
                }
            }
        }
        /// <summary>
        /// When the new value equals the current one, nothing else happens: no timer change, no
        /// notification and no save. For example, Unmute while already unmuted does nothing. The
        /// timer is reset before subscribers hear of the change, and the setting is saved last, so
        /// it is not saved if the enqueue throws.
        /// </summary>
        private async Task UpdateMutedUntilAndNotifyIfChanged(DateTime? muteUntil)
        {
            // Grab reference to old value, set new one
            DateTime? old = MutedUntil;
            if (MutedUntil == muteUntil)
            {
                // No change, ignore
                return;
            }
            MutedUntil = muteUntil;

            StartMuteTimerIfRequired(muteUntil);

            // Callbacks and buffer
            await _muteUntilBuffer.Enqueue(new StatusChangedDTO<DateTime?>(old, muteUntil));

            // Save
            SaveMuteUntilSetting(muteUntil);
        }
        /// <summary>
        /// The old timer is always disposed first, so a new mute replaces the old expiry. For
        /// example, muting until 11:00 while muted until 10:30 drops the 10:30 timer. Unmute leaves
        /// no timer at all.
        /// </summary>
        private void StartMuteTimerIfRequired(DateTime? muteUntil)
        {
            _muteTimer?.Dispose();
            _muteTimer = null;

            var utcNow = SWDateTime.UTCNow;
            if (muteUntil != null && muteUntil.Value > utcNow)
            {
                // We should start a timer to unmute
                var triggerTime = muteUntil.Value - utcNow;
                // An infinite period makes this a single-shot timer that fires once, after the
                // remaining mute time.
                _muteTimer = new Timer(OnMuteTimerTick, null, triggerTime, Timeout.InfiniteTimeSpan);
            }
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            // Timer is the only thing here that needs disposal
            _muteTimer?.Dispose();
        }

        #endregion
    }
}
