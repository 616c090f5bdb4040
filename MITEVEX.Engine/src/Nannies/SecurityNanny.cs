/*
 * Runs a security check on a timer, 30 seconds after construction and then every ten minutes;
 * CheckSecurity can also be called directly. Each check builds a new snapshot from the
 * SecurityChecker's answers, replaces Snapshot, adds it to a 300-entry history and sends it to the
 * data buffer. The status is the highest of the three judged metrics. A status change is recorded
 * in StatusHistory and sent to the status buffer together with the previous status.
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
    /// Checks the host's security every ten minutes through the SecurityChecker: whether the user
    /// needs a password, when it last changed, the firewall, failed logins and pending security
    /// updates. A check that finds a weakness marks its metric Alert; the status is the highest
    /// level among the metrics.
    /// </summary>
    public class SecurityNanny : NannyBase<SecuritySnapshot, NannyStatus>
    {
        private static readonly TimeSpan _checkInterval = TimeSpan.FromMinutes(10);

        private readonly SecurityChecker _securityChecker;
        private readonly ConcurrentQueue<SecuritySnapshot> _history = new();
        private readonly Timer _checkTimer;

        public override string Name { get; } = "Security";

        public override NannyStatus Status { get; protected set; } = new NannyStatus(NannyStatusLevel.Unknown, SWDateTime.UTCNow);

        public override List<NannyStatus> StatusHistory { get; } = new List<NannyStatus>();

        public override SecuritySnapshot Snapshot { get; protected set; } = new SecuritySnapshot();

        public override List<SecuritySnapshot> History => _history.ToList();

        public SecurityNanny(ILogger logger, IBufferManager bufferManager, IEngineSettingsService engineSettingsService, SecurityChecker securityChecker) : base(logger, bufferManager, engineSettingsService)
        {
            _securityChecker = securityChecker;
            // The timer is held in a field so that it stays referenced for the life of the nanny.
            _checkTimer = new Timer(OnCheckTimerTick, null, TimeSpan.FromSeconds(30), _checkInterval);
        }

        /// <summary>
        /// An async void callback cannot hand exceptions back to the timer, so every failure is
        /// caught here. A failure while logging is swallowed as well, and the next tick runs
        /// normally.
        /// </summary>
        private async void OnCheckTimerTick(object? state)
        {
            try
            {
                await CheckSecurity();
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

        public async Task CheckSecurity()
        {
            var snapshot = new SecuritySnapshot();
            snapshot.WindowsUserName.Metric = Environment.UserName;
            snapshot.IsPasswordRequired.Metric = await _securityChecker.PasswordRequired();
            // Only a definite true counts as OK; a null answer is treated as Alert.
            snapshot.IsPasswordRequired.Status = snapshot.IsPasswordRequired.Metric == true ? NannyStatusLevel.OK : NannyStatusLevel.Alert;
            snapshot.PasswordLastChanged.Metric = await _securityChecker.GetLastOSPasswordChange();
            snapshot.IsFirewalleEnabled.Metric = await _securityChecker.FirewallEnabled();
            // This is the opposite rule: only a definite false is Alert, so an unknown firewall
            // state reads as OK.
            snapshot.IsFirewalleEnabled.Status = snapshot.IsFirewalleEnabled.Metric == false ? NannyStatusLevel.Alert : NannyStatusLevel.OK;
            // PasswordLastChanged and FailedLogins are recorded without a Status, so they never
            // affect the level.
            snapshot.FailedLogins.Metric = _securityChecker.GetNumberOfFailedRemoteLogin();
            // A null list gives a null count, and null > 0 is false, so unknown updates count as
            // OK; one or more pending updates is Alert.
            snapshot.PendingUpdates.Metric = (await _securityChecker.PendingOSUpdates())?.Count;
            snapshot.PendingUpdates.Status = snapshot.PendingUpdates.Metric > 0 ? NannyStatusLevel.Alert : NannyStatusLevel.OK;

            Snapshot = snapshot;
            _history.Enqueue(snapshot);
            while (_history.Count > 300)
            {
                _history.TryDequeue(out _);
            }
            await EnqueueToDataUpdatedBufferIfNotMuted(snapshot);

            // Max over nullable levels skips nulls and compares by the enum's order; the ?? OK
            // applies only if all three were null. Because Status starts as Unknown and each
            // judged metric is set to OK or Alert, the first check always reports a change.
            var level = new[] { snapshot.IsPasswordRequired.Status, snapshot.IsFirewalleEnabled.Status, snapshot.PendingUpdates.Status }.Max() ?? NannyStatusLevel.OK;
            if (level != Status.StatusLevel)
            {
                var newStatus = new NannyStatus(level, SWDateTime.UTCNow);
                // The change event is built before Status is replaced, so it carries the old
                // level.
                var changed = new StatusChangedDTO<NannyStatus>(Status, newStatus);
                Status = newStatus;
                StatusHistory.Add(newStatus);
                await EnqueueToStatusUpdatedBufferIfNotMuted(changed);
            }
        }

        protected override void SaveMuteUntilSetting(DateTime? mutedUntil)
        {
            // The mute time is kept in the SecurityNannyMuteUntil setting.
            var settings = EngineSettingsService.GetEngineSettingsClone();
            settings.SecurityNannyMuteUntil = mutedUntil;
            EngineSettingsService.UpdateTo(settings);
        }

        protected override DateTime? LoadMuteUntilSetting()
        {
            return EngineSettingsService.GetEngineSettingsClone().SecurityNannyMuteUntil;
        }
    }
}
