/*
 * Samples buffer statuses from the buffer manager on a self-rearming timer and keeps the latest
 * ten snapshots. Each snapshot is published as a data update. A status change is raised when the
 * number of oversized buffers moves the alert level. The mute-until time is stored in engine
 * settings.
 */
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.DTO.System;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Models.Interfaces;
using System.Collections.Concurrent;

namespace MITEVEX.Engine.Nannies
{
    public class BuffersNanny : NannyBase<BufferSnapshots, NannyStatus>
    {
        public override string Name { get; } = "Buffers";

        public override List<NannyStatus> StatusHistory { get; } = new List<NannyStatus>();

        public BuffersNanny(IBufferManager bufferManager, ILogger logger, IEngineSettingsService engineSettingsService) : base(logger, bufferManager, engineSettingsService)
        {
            // A due time of 0 with an infinite period fires OnRefreshTimer once, right away; later
            // runs come only from the re-arm in its finally block, so runs never overlap.
            _refreshTimer = new Timer(OnRefreshTimer);
            _refreshTimer.Change(0, Timeout.Infinite);

            Status = new NannyStatus(NannyStatusLevel.OK, MITEVEX.Engine.Time.SWDateTime.UTCNow);
            Snapshot = new BufferSnapshots(bufferManager.GetBufferStatuses());
        }

        public override BufferSnapshots Snapshot { get; protected set; }

        public override List<BufferSnapshots> History => _history.ToList();

        public override NannyStatus Status { get; protected set; }

        private Timer _refreshTimer;
        private ConcurrentQueue<BufferSnapshots> _history = new ConcurrentQueue<BufferSnapshots>();

        private async void OnRefreshTimer(object state)
        {
            try
            {
                var snapshot = new BufferSnapshots(BufferManager.GetBufferStatuses());
                Snapshot = snapshot;
                _history.Enqueue(snapshot);

                // Caps the retained history at ten snapshots, dropping the oldest first.
                while (History.Count > 10)
                {
                    _history.TryDequeue(out _);
                }

                await EnqueueToDataUpdatedBufferIfNotMuted(snapshot);

                await DetectAlerts();
            }
            catch (Exception ex)
            {
                // The logger call is wrapped again because this is an async void handler, where
                // anything thrown would escape to the thread pool with no caller to observe it.
                try
                {
                    await Logger.Error(ex, "OnRefreshTimer");
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Runs even after a failure, so sampling continues every five seconds, measured
                // from the end of the previous run.
                _refreshTimer?.Change(5000, Timeout.Infinite);
            }
        }

        private async Task DetectAlerts()
        {
            try
            {
                // Counts buffers whose Length exceeds 500. For example, lengths 600, 700 and 20
                // give 2, which maps to Alert; a single oversized buffer gives Warning, and none
                // gives OK.
                var highWatermarkBuffers = Snapshot.BufferStatuses.Count(x => x.Length > 500);

                var status = highWatermarkBuffers switch
                {
                    0 => NannyStatusLevel.OK,
                    1 => NannyStatusLevel.Warning,
                    _ => NannyStatusLevel.Alert,
                };

                // A change event is sent only when the level differs, and it carries both the old
                // and the new status.
                if (status != Status.StatusLevel)
                {
                    var newStatus = new NannyStatus(status, MITEVEX.Engine.Time.SWDateTime.UTCNow);
                    var dto = new StatusChangedDTO<NannyStatus>(Status, newStatus);
                    Status = newStatus;
                    await EnqueueToStatusUpdatedBufferIfNotMuted(dto);
                }
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, "DetectAlerts");
            }
        }
        protected override void SaveMuteUntilSetting(DateTime? mutedUntil)
        {
            // Settings are edited on a clone and then written back whole through UpdateTo.
            var settings = EngineSettingsService.GetEngineSettingsClone();
            settings.BufferNannyMuteUntil = mutedUntil;
            EngineSettingsService.UpdateTo(settings);
        }

        /// <summary>
        /// Reads the mute-until value from a fresh settings clone on each call.
        /// </summary>
        protected override DateTime? LoadMuteUntilSetting()
        {
            return EngineSettingsService.GetEngineSettingsClone().BufferNannyMuteUntil;
        }
    }
}
