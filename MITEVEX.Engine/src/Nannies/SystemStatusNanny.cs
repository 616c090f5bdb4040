/*
 * Reacts to each performance-metrics change from the PC health monitor by copying the last value
 * of every metric series into a new snapshot. Only the available-storage metric, looked up by its
 * exact name, is judged; the other metrics are carried without a status. The snapshot replaces
 * Snapshot, joins a 300-entry history and goes to the data buffer. The status is the worst judged
 * level, and each change is sent to the status buffer. Any failure during a pass is logged and the
 * rest of that pass is skipped.
 */
using System.Collections.Concurrent;
using MITEVEX.Engine.PC;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.Nannies
{
    /// <summary>
    /// Turns each pass of the PC health monitor into a snapshot of the latest metrics. Free disk
    /// space is judged: below 5 Gb is a warning and below 1 Gb an alert, and the nanny's status is
    /// the worst judged level.
    /// </summary>
    public class SystemStatusNanny : NannyBase<SystemPerformanceSnapshot, NannyStatus>
    {
        /// <summary>
        /// This name must match the health monitor's metric key exactly; otherwise storage goes
        /// unjudged and the status stays OK.
        /// </summary>
        private const string AvailableStorageMetric = "Storage (a): Available capacity in Gb on disk running Ixnoren";
        private const decimal StorageWarningGb = 5m;
        private const decimal StorageAlertGb = 1m;

        private readonly PCHealthMonitor _pcHealthMonitor;
        private readonly ConcurrentQueue<SystemPerformanceSnapshot> _history = new();

        public override string Name { get; } = "System";

        public override NannyStatus Status { get; protected set; } = new NannyStatus(NannyStatusLevel.OK, SWDateTime.UTCNow);

        public override List<NannyStatus> StatusHistory { get; } = new List<NannyStatus>();

        public override SystemPerformanceSnapshot Snapshot { get; protected set; } = new SystemPerformanceSnapshot();

        public override List<SystemPerformanceSnapshot> History => _history.ToList();

        public SystemStatusNanny(ILogger logger, IBufferManager bufferManager, IEngineSettingsService engineSettingsService, PCHealthMonitor pcHealthMonitor) : base(logger, bufferManager, engineSettingsService)
        {
            _pcHealthMonitor = pcHealthMonitor;
            _pcHealthMonitor.SubscribeToPerformanceMetricsChanged(SWSubscribeType.Subscribe, OnPerformanceMetricsChanged);
        }

        private async Task OnPerformanceMetricsChanged(EventArgs args)
        {
            try
            {
                var snapshot = new SystemPerformanceSnapshot { SnapshotTime = SWDateTime.UTCNow };
                foreach (var metric in _pcHealthMonitor.GetPerformanceMetricsOverTime())
                {
                    // LastOrDefault yields the default value for an empty series, so a metric with
                    // no samples is stored without a value.
                    snapshot.Metrics[metric.Key] = metric.Value.LastOrDefault();
                }
                // The warning limit is published as the threshold even when no storage value is
                // available.
                snapshot.UnstableThresholds[AvailableStorageMetric] = StorageWarningGb;
                if (snapshot.Metrics.TryGetValue(AvailableStorageMetric, out var availableGb) && availableGb.HasValue)
                {
                    // Both comparisons are strict: 3.2 Gb is Warning and 0.5 Gb is Alert, while
                    // exactly 5 Gb is OK and exactly 1 Gb is Warning.
                    snapshot.Statuses[AvailableStorageMetric] = availableGb < StorageAlertGb ? NannyStatusLevel.Alert
                        : availableGb < StorageWarningGb ? NannyStatusLevel.Warning
                        : NannyStatusLevel.OK;
                }

                Snapshot = snapshot;
                _history.Enqueue(snapshot);
                while (_history.Count > 300)
                {
                    _history.TryDequeue(out _);
                }
                await EnqueueToDataUpdatedBufferIfNotMuted(snapshot);

                // With no judged metric, DefaultIfEmpty supplies OK; otherwise Max picks the level
                // that ranks highest in the enum's order.
                var level = snapshot.Statuses.Values.DefaultIfEmpty(NannyStatusLevel.OK).Max();
                if (level != Status.StatusLevel)
                {
                    // The new status is stamped with the snapshot's time rather than a fresh clock
                    // read.
                    var newStatus = new NannyStatus(level, snapshot.SnapshotTime);
                    var changed = new StatusChangedDTO<NannyStatus>(Status, newStatus);
                    Status = newStatus;
                    StatusHistory.Add(newStatus);
                    await EnqueueToStatusUpdatedBufferIfNotMuted(changed);
                }
            }
            catch (Exception ex)
            {
                // Snapshot, history and status keep whatever state they had reached before the
                // failure.
                await Logger.Error(ex, nameof(OnPerformanceMetricsChanged));
            }
        }

        protected override void SaveMuteUntilSetting(DateTime? mutedUntil)
        {
            var settings = EngineSettingsService.GetEngineSettingsClone();
            settings.SystemNannyMuteUntil = mutedUntil;
            EngineSettingsService.UpdateTo(settings);
        }

        protected override DateTime? LoadMuteUntilSetting()
        {
            return EngineSettingsService.GetEngineSettingsClone().SystemNannyMuteUntil;
        }
    }
}
