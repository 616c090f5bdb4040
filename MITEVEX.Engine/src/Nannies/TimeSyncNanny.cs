/*
 * Compares the PC clock with the time oracle ten seconds after construction and then every five
 * minutes, or whenever CheckTime is called. Each check builds a list of the oracle's result, a row
 * for the local clock and the oracle's constituent sources. That list is stored as Snapshot and in
 * a 300-entry history and sent to the data buffer. The status starts as Unknown and is judged only
 * from the oracle's timestamp delta; a change is recorded and sent to the status buffer along with
 * the old status.
 */
using System.Collections.Concurrent;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.Nannies
{
    /// <summary>
    /// Checks the PC clock against the time oracle every five minutes. The snapshot lists the
    /// oracle, the PC clock and each source; the status is InSync while the PC is within the
    /// acceptable difference and Alert otherwise.
    /// </summary>
    public class TimeSyncNanny : NannyBase<TimeDataSnapshot, NannyStatus>
    {
        private static readonly TimeSpan _checkInterval = TimeSpan.FromMinutes(5);

        private readonly TimeHelper _timeHelper;
        private readonly ConcurrentQueue<TimeDataSnapshot> _history = new();
        private readonly Timer _checkTimer;

        public override string Name { get; } = "Time Sync";

        public override NannyStatus Status { get; protected set; } = new NannyStatus(NannyStatusLevel.Unknown, SWDateTime.UTCNow);

        public override List<NannyStatus> StatusHistory { get; } = new List<NannyStatus>();

        public override TimeDataSnapshot Snapshot { get; protected set; } = new TimeDataSnapshot(new List<TimeDataDTO>());

        public override List<TimeDataSnapshot> History => _history.ToList();

        public TimeSyncNanny(ILogger logger, IBufferManager bufferManager, IEngineSettingsService engineSettingsService, TimeHelper timeHelper) : base(logger, bufferManager, engineSettingsService)
        {
            _timeHelper = timeHelper;
            // The timer is held in a field so that it stays referenced while the nanny lives.
            _checkTimer = new Timer(OnCheckTimerTick, null, TimeSpan.FromSeconds(10), _checkInterval);
        }

        /// <summary>
        /// Exceptions are caught here because an async void callback has no caller to receive them;
        /// a failing log call is ignored, and the timer keeps ticking.
        /// </summary>
        private async void OnCheckTimerTick(object? state)
        {
            try
            {
                await CheckTime();
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, nameof(OnCheckTimerTick));
                }
                catch (Exception)
                {
                }
            }
        }

        public async Task CheckTime()
        {
            var oracleTime = await _timeHelper.GetSWOracleTime();
            // The clock is read once and used both for the local row and as the time of any new
            // status, so the two agree.
            var pcNow = SWDateTime.UTCNow;
            var timeData = new List<TimeDataDTO>();
            if (oracleTime.OracleTime != null)
            {
                timeData.Add(oracleTime.OracleTime);
            }
            // The local row serves as its own reference, so its server and PC times are equal and
            // its delta is zero.
            timeData.Add(new TimeDataDTO { Source = "Local PC time", ServerTimeUTC = pcNow, PCClockTimeUTC = pcNow, TimestampDeltaMilliseconds = 0, Valid = true });
            // Constituents are added even when the oracle gave no time, so the snapshot still
            // shows each source.
            timeData.AddRange(oracleTime.Constituents);

            var snapshot = new TimeDataSnapshot(timeData);
            Snapshot = snapshot;
            _history.Enqueue(snapshot);
            while (_history.Count > 300)
            {
                _history.TryDequeue(out _);
            }
            await EnqueueToDataUpdatedBufferIfNotMuted(snapshot);

            // Without any answering source the clock cannot be judged, so the status is left.
            if (oracleTime.OracleTime?.TimestampDeltaMilliseconds is not long delta)
            {
                return;
            }
            // The bound is strict and applies to the absolute delta: if the limit were 1000,
            // deltas of 999 or -999 would be InSync, and 1000 or -1000 would be Alert.
            var level = Math.Abs(delta) < _timeHelper.AcceptibleTimeDifferenceMilliseconds ? NannyStatusLevel.InSync : NannyStatusLevel.Alert;
            if (level != Status.StatusLevel)
            {
                var newStatus = new NannyStatus(level, pcNow);
                // The change event is built before Status is replaced, so it carries the previous
                // level.
                var changed = new StatusChangedDTO<NannyStatus>(Status, newStatus);
                Status = newStatus;
                StatusHistory.Add(newStatus);
                await EnqueueToStatusUpdatedBufferIfNotMuted(changed);
            }
        }

        protected override void SaveMuteUntilSetting(DateTime? mutedUntil)
        {
            // The mute time is kept in the TimeSyncNannyMuteUntil setting of a settings copy saved
            // through UpdateTo.
            var settings = EngineSettingsService.GetEngineSettingsClone();
            settings.TimeSyncNannyMuteUntil = mutedUntil;
            EngineSettingsService.UpdateTo(settings);
        }

        protected override DateTime? LoadMuteUntilSetting()
        {
            return EngineSettingsService.GetEngineSettingsClone().TimeSyncNannyMuteUntil;
        }
    }
}
