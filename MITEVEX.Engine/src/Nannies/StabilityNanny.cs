/*
 * Subscribes to bob info from every bob the SubWay constructs and keeps the latest info per
 * exchange. Each update copies that map into a new snapshot, stores it as Snapshot and in a
 * 300-entry history, and sends it to the data buffer. The status becomes Alert as soon as any
 * exchange's latest info reports unstable public data, and it returns to OK when none does. Each
 * change goes to StatusHistory and to the status buffer.
 */
using System.Collections.Concurrent;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Time;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Nannies
{
    /// <summary>
    /// Follows the bob info of every bob the SubWay builds. The snapshot holds the latest info per
    /// exchange; the status is Alert while any bob's public data is unstable and OK otherwise.
    /// </summary>
    public class StabilityNanny : NannyBase<StabilitySnapshots, NannyStatus>
    {
        /// <summary>
        /// The map is keyed by exchange, so newer info replaces the older info for that exchange
        /// whichever bob sent it.
        /// </summary>
        private readonly ConcurrentDictionary<ExchangeName, BobInfoDTO> _latestInfoPerExchange = new();
        private readonly ConcurrentQueue<StabilitySnapshots> _history = new();

        public override string Name { get; } = "Exchange Stability";

        public override NannyStatus Status { get; protected set; } = new NannyStatus(NannyStatusLevel.OK, SWDateTime.UTCNow);

        public override List<NannyStatus> StatusHistory { get; } = new List<NannyStatus>();

        public override StabilitySnapshots Snapshot { get; protected set; } = new StabilitySnapshots(new Dictionary<ExchangeName, BobInfoDTO>());

        public override List<StabilitySnapshots> History => _history.ToList();

        protected override int? DataUpdateBufferTimeout { get; } = 1000;

        public StabilityNanny(ILogger logger, IBufferManager bufferManager, IEngineSettingsService engineSettingsService, SubWay subWay) : base(logger, bufferManager, engineSettingsService)
        {
            subWay.SubscribeToBobConstructed(OnBobConstructed);
        }

        private Task OnBobConstructed(IBob bob)
        {
            // Only info that originates locally is subscribed to.
            return bob.SubscribeToBobInfo(SWSubscribeType.Subscribe, OnBobInfo, SWOriginScope.LocalOnly);
        }

        private async Task OnBobInfo(BobInfoDTO info)
        {
            _latestInfoPerExchange[info.ExchangeName] = info;
            // The snapshot gets its own copy of the map, so later updates do not alter snapshots
            // already held in history.
            var snapshot = new StabilitySnapshots(new Dictionary<ExchangeName, BobInfoDTO>(_latestInfoPerExchange));
            Snapshot = snapshot;
            _history.Enqueue(snapshot);
            while (_history.Count > 300)
            {
                _history.TryDequeue(out _);
            }
            await EnqueueToDataUpdatedBufferIfNotMuted(snapshot);

            // The map always holds at least the info just stored, so All never runs over an empty
            // set here.
            var level = snapshot.LatestInfoPerExchange.Values.All(x => x.PublicDataIsStable) ? NannyStatusLevel.OK : NannyStatusLevel.Alert;
            if (level != Status.StatusLevel)
            {
                var newStatus = new NannyStatus(level, SWDateTime.UTCNow);
                // The change event is built before Status is replaced, so it carries both the old
                // and the new level.
                var changed = new StatusChangedDTO<NannyStatus>(Status, newStatus);
                Status = newStatus;
                StatusHistory.Add(newStatus);
                await EnqueueToStatusUpdatedBufferIfNotMuted(changed);
            }
        }

        protected override void SaveMuteUntilSetting(DateTime? mutedUntil)
        {
            var settings = EngineSettingsService.GetEngineSettingsClone();
            settings.StabilityNannyMuteUntil = mutedUntil;
            EngineSettingsService.UpdateTo(settings);
        }

        protected override DateTime? LoadMuteUntilSetting()
        {
            return EngineSettingsService.GetEngineSettingsClone().StabilityNannyMuteUntil;
        }
    }
}
