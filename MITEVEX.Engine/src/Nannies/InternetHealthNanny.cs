/*
 * Turns events from an OnlineMonitor into nanny status and data. An online-status change becomes
 * an InternetStatus change, with a history entry and a change event. Each connectivity update is
 * fed to a 90-minute ConnectivityDecisionHistory. It is then packaged with endpoint health and the
 * latest exchange-fallback decision into a snapshot, which is kept in a 300-entry history and
 * published as a data update. Both callbacks run on thread-pool threads, and snapshot building is
 * serialized by a lock.
 */
using MITEVEX.Models.DTO.Public;
using MITEVEX.Utilities;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using System.Collections.Concurrent;

namespace MITEVEX.Engine.Nannies
{
    public class InternetHealthNanny : NannyBase<InternetHealthSnapshot, InternetStatus>
    {
        private readonly OnlineMonitor _onlineMonitor;

        public override string Name { get; } = "Internet Health";

        /// <summary>
        /// Starts as Online, so a first Online report from the monitor produces no change event.
        /// </summary>
        public override InternetStatus Status { get; protected set; } = new InternetStatus(MITEVEX.Models.UtilitiesModels.OnlineStatus.Online, MITEVEX.Engine.Time.SWDateTime.UTCNow);

        public override List<InternetStatus> StatusHistory { get; } = new List<InternetStatus>();

        public override InternetHealthSnapshot Snapshot { get; protected set; } = new InternetHealthSnapshot();

        private ConcurrentQueue<InternetHealthSnapshot> _history = new ConcurrentQueue<InternetHealthSnapshot>();
        /// <summary>
        /// Guards the decision history and Snapshot together, because ConnectivityDecisionHistory
        /// keeps a plain list and concurrent updates could otherwise interleave Record with the
        /// copy of its items.
        /// </summary>
        private readonly object _snapshotLock = new object();
        /// <summary>
        /// Decisions older than 90 minutes are pruned, except the one entry kept to mark the state
        /// at the window start.
        /// </summary>
        private readonly ConnectivityDecisionHistory _decisionHistory = new ConnectivityDecisionHistory(TimeSpan.FromMinutes(90));

        public InternetHealthNanny(ILogger logger, IBufferManager bufferManager, OnlineMonitor onlineMonitor, IEngineSettingsService engineSettingsService) : base(logger, bufferManager, engineSettingsService)
        {
            _onlineMonitor = onlineMonitor;
            _onlineMonitor.SubscribeToOnlineStatusChanged(MITEVEX.Models.EngineModels.SWSubscribeType.CallBackOnThreadPoolThread, OnlineStatusChanged);
            _onlineMonitor.SubscribeToInternetConnectivityUpdated(MITEVEX.Models.EngineModels.SWSubscribeType.CallBackOnThreadPoolThread, OnlineMonitor_InternetConnectivityUpdated);
        }

        public override List<InternetHealthSnapshot> History => _history.ToList();

        private async Task OnlineStatusChanged(OnlineMonitorEventArgs e)
        {
            try
            {
                // Only a real change of online status is recorded and published; repeated reports
                // of the same status are ignored.
                if (Status.OnlineStatus != e.Status)
                {
                    var dto = new StatusChangedDTO<InternetStatus>(Status, new InternetStatus(e.Status, MITEVEX.Engine.Time.SWDateTime.UTCNow));
                    Status = new InternetStatus(e.Status, MITEVEX.Engine.Time.SWDateTime.UTCNow);
                    StatusHistory.Add(Status);
                    await EnqueueToStatusUpdatedBufferIfNotMuted(dto);
                }
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, "OnlineStatusChanged");
            }
        }

        private async Task OnlineMonitor_InternetConnectivityUpdated(InternetConnectivityUpdate update)
        {
            try
            {
                InternetHealthSnapshot snapshot;
                lock (_snapshotLock)
                {
                    var decision = update.Decision;
                    // Recording must come before the snapshot is built, so the snapshot's items
                    // and fallback decision already include this update.
                    _decisionHistory.Record(decision);
                    // Items is copied with ToArray so the snapshot does not share the history's
                    // live list, which later Record calls change.
                    snapshot = new InternetHealthSnapshot(
                        update.EndPointHealth,
                        decision,
                        _decisionHistory.LatestExchangeFallbackDecision,
                        _decisionHistory.Items.ToArray());
                    Snapshot = snapshot;
                }
                // Queueing and trimming happen outside the lock because ConcurrentQueue supports
                // concurrent use. The loop drops the oldest entries until at most 300 remain.
                _history.Enqueue(snapshot);

                while (_history.Count > 300)
                {
                    _history.TryDequeue(out _);
                }
                await EnqueueToDataUpdatedBufferIfNotMuted(snapshot);
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, "OnlineMonitor_InternetConnectivityUpdated");
            }
        }

        protected override void SaveMuteUntilSetting(DateTime? mutedUntil)
        {
            var settings = EngineSettingsService.GetEngineSettingsClone();
            // Settings are cloned, changed and written back whole, like the other nannies' mute
            // settings.
            settings.InternetHealthNannyMuteUntil = mutedUntil;
            EngineSettingsService.UpdateTo(settings);
        }

        protected override DateTime? LoadMuteUntilSetting()
        {
            return EngineSettingsService.GetEngineSettingsClone().InternetHealthNannyMuteUntil;
        }
    }
}
