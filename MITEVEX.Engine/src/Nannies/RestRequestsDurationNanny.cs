/*
 * Collects REST request durations reported by every bob and every exchange object the SubWay
 * constructs, keeping a window of the latest 100 per exchange. Each feedback re-sorts that
 * exchange's window and passes its min, max, median and quartiles to the exchange's entry in the
 * shared Snapshot. Only when that entry's Update returns true is the Snapshot added to a 300-entry
 * history and sent to the data buffer. This class never assigns Status, so it keeps its initial
 * OK.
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
    /// Follows the REST request feedback of every bob and account the SubWay builds. The snapshot
    /// holds, per exchange, the spread (min, quartiles, median, max) of the last requests' durations.
    /// </summary>
    public class RestRequestsDurationNanny : NannyBase<RestRequestDurationSnapshot, NannyStatus>
    {
        /// <summary>
        /// Size of each exchange's window; the oldest durations are dropped first, so the figures
        /// describe only the latest 100 requests.
        /// </summary>
        private const int DURATIONS_KEPT = 100;

        private readonly ConcurrentDictionary<ExchangeName, ConcurrentQueue<double>> _durationsPerExchange = new();
        private readonly ConcurrentQueue<RestRequestDurationSnapshot> _history = new();

        public override string Name { get; } = "Rest Requests Duration";

        public override NannyStatus Status { get; protected set; } = new NannyStatus(NannyStatusLevel.OK, SWDateTime.UTCNow);

        public override List<NannyStatus> StatusHistory { get; } = new List<NannyStatus>();

        public override RestRequestDurationSnapshot Snapshot { get; protected set; } = new RestRequestDurationSnapshot();

        public override List<RestRequestDurationSnapshot> History => _history.ToList();

        protected override int? DataUpdateBufferTimeout { get; } = 1000;

        public RestRequestsDurationNanny(ILogger logger, IBufferManager bufferManager, IEngineSettingsService engineSettingsService, SubWay subWay) : base(logger, bufferManager, engineSettingsService)
        {
            // Subscribing at construction means every bob and exchange built afterwards reports
            // here; bob feedback is limited to local origin, while exchange feedback uses the
            // default scope.
            subWay.SubscribeToBobConstructed(bob => bob.SubscribeToRestRequestFeedback(SWSubscribeType.Subscribe, OnRestRequestFeedback, SWOriginScope.LocalOnly));
            subWay.SubscribeToSWExchangeConstructed(swExchange => swExchange.SubscribeToRestRequestFeedback(SWSubscribeType.Subscribe, OnRestRequestFeedback));
        }

        private async Task OnRestRequestFeedback(RestRequestFeedbackDTO feedback)
        {
            var durations = _durationsPerExchange.GetOrAdd(feedback.Exchange, _ => new ConcurrentQueue<double>());
            durations.Enqueue(feedback.DurationInMilliseconds());
            // Trimming runs after the enqueue, so the new duration is always kept and the oldest
            // ones go.
            while (durations.Count > DURATIONS_KEPT)
            {
                durations.TryDequeue(out _);
            }

            // Sorting a copy makes sorted[0] the min and sorted[^1] the max; the array cannot be
            // empty because this call has just added a value.
            var sorted = durations.OrderBy(x => x).ToArray();
            var duration = Snapshot.RestRequestInfoPerExchange.GetOrAdd(feedback.Exchange, _ => new RestRequestDuration());
            // Argument order is min, max, median, lower quartile, upper quartile.
            if (duration.Update(sorted[0], sorted[^1], Quantile(sorted, 0.5), Quantile(sorted, 0.25), Quantile(sorted, 0.75)))
            {
                _history.Enqueue(Snapshot);
                while (_history.Count > 300)
                {
                    _history.TryDequeue(out _);
                }
                await EnqueueToDataUpdatedBufferIfNotMuted(Snapshot);
            }
        }

        /// <summary>
        /// Linear interpolation between the two nearest ranks of the sorted durations.
        /// </summary>
        private static double Quantile(double[] sorted, double q)
        {
            // Example: for [10, 20, 30, 40] and q = 0.5, position is 1.5, lower 1 and upper 2,
            // giving 20 + (30 - 20) * 0.5 = 25. With a single value the position is 0 and that
            // value is returned.
            double position = (sorted.Length - 1) * q;
            int lower = (int)Math.Floor(position);
            int upper = (int)Math.Ceiling(position);
            return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
        }

        protected override void SaveMuteUntilSetting(DateTime? mutedUntil)
        {
            // The mute time is written into the RestRequestDurationnannyMuteUntil field of a
            // settings copy, which is then saved back through UpdateTo.
            var settings = EngineSettingsService.GetEngineSettingsClone();
            settings.RestRequestDurationnannyMuteUntil = mutedUntil;
            EngineSettingsService.UpdateTo(settings);
        }

        protected override DateTime? LoadMuteUntilSetting()
        {
            return EngineSettingsService.GetEngineSettingsClone().RestRequestDurationnannyMuteUntil;
        }
    }
}
