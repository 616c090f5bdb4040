/*
 * Combines the status levels of seven child nannies into one overall level, taking the greatest
 * level among those not muted. Each child's status-changed event arrives on a thread-pool thread
 * and triggers DetermineStatus. DetermineStatus rebuilds the combined status, appends it to
 * StatusHistory and publishes a change event only when the overall level moves. Each child's level
 * is carried in the published status alongside the overall level, with muted children reported as
 * OK. The mute-until time for this aggregator lives in engine settings.
 */
using System.Collections.Concurrent;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.Nannies
{
    public class HelicopterMom : NannyBase<Potato, HelicopterMomStatus>
    {
        private RateLimitNanny _rateLimitNanny;
        private BuffersNanny _buffersNanny;
        private InternetHealthNanny _internetHealthNanny;
        private SystemStatusNanny _systemStatusNanny;
        private TimeSyncNanny _timeSyncNanny;
        private SecurityNanny _securityNanny;
        private StabilityNanny _stabilityNanny;
        private RestRequestsDurationNanny _restRequestDurationNanny;
        public override string Name { get; } = "Helicopter Mom";
        private ConcurrentQueue<Potato> _history = new ConcurrentQueue<Potato>();
        public override Potato Snapshot { get; protected set; } = new Potato();
        public override List<Potato> History => _history.ToList();
        public override List<HelicopterMomStatus> StatusHistory { get; } = new List<HelicopterMomStatus>();
        public override HelicopterMomStatus Status { get; protected set; }


        public HelicopterMom(ILogger logger, IBufferManager bufferManager, BuffersNanny buffersNanny, RateLimitNanny rateLimitNanny, InternetHealthNanny internetHealthNanny, SystemStatusNanny systemStatusNanny, TimeSyncNanny timeSyncNanny, SecurityNanny securityNanny,StabilityNanny stabilityNanny, RestRequestsDurationNanny restRequestDurationNanny, IEngineSettingsService engineSettingsService) : base(logger, bufferManager, engineSettingsService)
        {
            _buffersNanny = buffersNanny;
            _rateLimitNanny = rateLimitNanny;
            _internetHealthNanny = internetHealthNanny;
            _systemStatusNanny = systemStatusNanny;
            _timeSyncNanny = timeSyncNanny;
            _securityNanny = securityNanny;
            _stabilityNanny = stabilityNanny;
            _restRequestDurationNanny = restRequestDurationNanny;

            // Every handler ignores its argument and recomputes from the children's current Status
            // properties, so the payload types only have to match each child's status type.
            _buffersNanny.SubscribeToStatusChanged(MITEVEX.Models.EngineModels.SWSubscribeType.CallBackOnThreadPoolThread, OnBuffersStatusChanged);
            _rateLimitNanny.SubscribeToStatusChanged(MITEVEX.Models.EngineModels.SWSubscribeType.CallBackOnThreadPoolThread, OnRateLimitsStatusChanged);
            _internetHealthNanny.SubscribeToStatusChanged(MITEVEX.Models.EngineModels.SWSubscribeType.CallBackOnThreadPoolThread, OnInternetStatusChanged);
            _systemStatusNanny.SubscribeToStatusChanged(MITEVEX.Models.EngineModels.SWSubscribeType.CallBackOnThreadPoolThread, OnSystemStatusChanged);
            _timeSyncNanny.SubscribeToStatusChanged(MITEVEX.Models.EngineModels.SWSubscribeType.CallBackOnThreadPoolThread, OnTimeSyncStatusChanged);
            _securityNanny.SubscribeToStatusChanged(MITEVEX.Models.EngineModels.SWSubscribeType.CallBackOnThreadPoolThread, OnSecurityStatusChanged);
            _stabilityNanny.SubscribeToStatusChanged(MITEVEX.Models.EngineModels.SWSubscribeType.CallBackOnThreadPoolThread, OnStabilityStatusChanged);

            // Starts with the overall level and all seven child levels at OK, and stores this as
            // the first history entry.
            Status = new HelicopterMomStatus(
                NannyStatusLevel.OK,
                NannyStatusLevel.OK,
                NannyStatusLevel.OK,
                NannyStatusLevel.OK,
                NannyStatusLevel.OK,
                NannyStatusLevel.OK,
                NannyStatusLevel.OK,
                NannyStatusLevel.OK,
                MITEVEX.Engine.Time.SWDateTime.UTCNow);
            StatusHistory.Add(Status);
        }

        private async Task DetermineStatus()
        {
            try
            {
                // The current status is captured once, so the comparison and the old value in the
                // change event refer to the same instance.
                var currentStatus = Status;

                // Only unmuted children are added to statuses, so a muted child cannot raise the
                // overall level; its local variable stays OK for the published record.
                var statuses = new List<NannyStatusLevel>();
                var rateLimitStatus = NannyStatusLevel.OK;
                var bufferStatus = NannyStatusLevel.OK;
                var internetStatus = NannyStatusLevel.OK;
                var systemStatus = NannyStatusLevel.OK;
                var timeSyncStatus = NannyStatusLevel.OK;
                var securityStatus = NannyStatusLevel.OK;
                var stabilityStatus = NannyStatusLevel.OK;

                // The children are read in a fixed order, and the order of arguments to
                // HelicopterMomStatus below must match it.
                if (!_rateLimitNanny.IsMuted())
                {
                    rateLimitStatus = _rateLimitNanny.Status.StatusLevel;
                    statuses.Add(rateLimitStatus);
                }
                if (!_buffersNanny.IsMuted())
                {
                    bufferStatus = _buffersNanny.Status.StatusLevel;
                    statuses.Add(bufferStatus);
                }
                if (!_internetHealthNanny.IsMuted())
                {
                    internetStatus = _internetHealthNanny.Status.StatusLevel;
                    statuses.Add(internetStatus);
                }
                if (!_systemStatusNanny.IsMuted())
                {
                    systemStatus = _systemStatusNanny.Status.StatusLevel;
                    statuses.Add(systemStatus);
                }
                if (!_timeSyncNanny.IsMuted())
                {
                    timeSyncStatus = _timeSyncNanny.Status.StatusLevel;
                    statuses.Add(timeSyncStatus);
                }
                if (!_securityNanny.IsMuted())
                {
                    securityStatus = _securityNanny.Status.StatusLevel;
                    statuses.Add(securityStatus);
                }
                if (!_stabilityNanny.IsMuted())
                {
                    stabilityStatus = _stabilityNanny.Status.StatusLevel;
                    statuses.Add(stabilityStatus);
                }

                // Max picks the greatest NannyStatusLevel value, so the overall level follows the
                // enum's own ordering of levels.
                var newStatus = statuses.Max();
                // A child change that leaves the overall level the same produces no new Status,
                // history entry or event. The child levels stored in Status are therefore those
                // captured at the last overall change.
                if (currentStatus.StatusLevel != newStatus)
                {
                    var newDto = new HelicopterMomStatus(newStatus,
                        rateLimitStatus, bufferStatus, internetStatus, systemStatus, timeSyncStatus, securityStatus, stabilityStatus, MITEVEX.Engine.Time.SWDateTime.UTCNow);
                    var dto = new StatusChangedDTO<HelicopterMomStatus>(currentStatus, newDto);
                    // Status and StatusHistory are updated even when muting suppresses the event
                    // itself.
                    Status = newDto;
                    StatusHistory.Add(Status);
                    await EnqueueToStatusUpdatedBufferIfNotMuted(dto);
                }
            }
            catch (Exception ex)
            {
                // Logging is guarded so a logger failure does not surface through the task
                // returned to the child nanny's event dispatch.
                try
                {
                    await Logger.Error(ex, "DetermineStatus");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Each handler forwards to DetermineStatus and returns its task, so the recomputation is
        /// part of the handler's completion.
        /// </summary>
        private Task OnBuffersStatusChanged(StatusChangedDTO<NannyStatus> e)
        {
            return DetermineStatus();
        }
        private Task OnRateLimitsStatusChanged(StatusChangedDTO<RateLimitStatus> e)
        {
            return DetermineStatus();
        }
        private Task OnInternetStatusChanged(StatusChangedDTO<InternetStatus> e)
        {
            return DetermineStatus();
        }
        private Task OnSystemStatusChanged(StatusChangedDTO<NannyStatus> e)
        {
            return DetermineStatus();
        }
        private Task OnTimeSyncStatusChanged(StatusChangedDTO<NannyStatus> e)
        {
            return DetermineStatus();
        }
        private Task OnSecurityStatusChanged(StatusChangedDTO<NannyStatus> e)
        {
            return DetermineStatus();
        }
        private Task OnStabilityStatusChanged(StatusChangedDTO<NannyStatus> e)
        {
            return DetermineStatus();
        }

        protected override void SaveMuteUntilSetting(DateTime? mutedUntil)
        {
            // Settings are cloned, changed and written back whole through UpdateTo.
            var settings = EngineSettingsService.GetEngineSettingsClone();
            settings.HelicopterMomMuteUntil = mutedUntil;
            EngineSettingsService.UpdateTo(settings);
        }

        protected override DateTime? LoadMuteUntilSetting()
        {
            return EngineSettingsService.GetEngineSettingsClone().HelicopterMomMuteUntil;
        }
    }
}
