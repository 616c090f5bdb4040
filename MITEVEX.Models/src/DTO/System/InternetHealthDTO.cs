/*
 * Defines the health-reporting types: per-endpoint latency and loss figures, a base status holding
 * a level and a UTC time, subtypes for a multi-area status rollup and for internet connectivity, a
 * wrapper for a buffer status list, and an internet health snapshot. The snapshot indexes endpoint
 * figures by endpoint string and carries the current connectivity decision, an optional exchange
 * fallback decision and the decision history. The status types here are read-only once
 * constructed, while EndPointHealth is a mutable bag of settable values.
 */
using System.Net.NetworkInformation;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.System
{
    /// <summary>
    /// LastStatus is a ping IPStatus; the round-trip, jitter and loss figures are nullable
    /// decimals, so each can be absent independently of the others.
    /// </summary>
    public class EndPointHealth
    {
        public ExchangeName ExchangeName { get; set; }
        public string EndPoint {  get; set; }
        public IPStatus LastStatus {  get; set; }
        public decimal? LastRoundTripTime { get; set; }
        public decimal? AvgRoundTripTime {  get; set; }
        public decimal? Jitter { get; set; }
        public decimal? PacketLoss { get; set; }
        public decimal? WorstRoundTripTime {  get; set; }
    }

    public class NannyStatus
    {
        public NannyStatus (NannyStatusLevel status, DateTime utcNow)
        {
            StatusLevel = status;
            DateTimeUTC = utcNow;
        }

        public NannyStatusLevel StatusLevel { get; }
        public DateTime DateTimeUTC { get; }
    }

    public class BufferSnapshots
    {
        public BufferSnapshots(List<BufferStatus> bufferStatuses)
        {
            BufferStatuses = bufferStatuses;
        }

        public List<BufferStatus> BufferStatuses { get; }
    }

    public class Potato {}

    public class HelicopterMomStatus : NannyStatus 
    {
        /// <summary>
        /// The first level becomes the base StatusLevel and the seven category levels are stored
        /// beside it; nothing here derives the overall level from them.
        /// </summary>
        public HelicopterMomStatus(NannyStatusLevel overallStatus,
                                   NannyStatusLevel rateStatus,
                                   NannyStatusLevel bufferStatus,
                                   NannyStatusLevel onlineStatus,
                                   NannyStatusLevel systemStatus,
                                   NannyStatusLevel timeStatus,
                                   NannyStatusLevel securityStatus,
                                   NannyStatusLevel stabilityStatus,
                                   DateTime utcNow) : base(overallStatus, utcNow)
        {
            RateStatus = rateStatus;
            BufferStatus = bufferStatus;
            OnlineStatus = onlineStatus;
            SystemStatus = systemStatus;
            TimeStatus= timeStatus;
            SecurityStatus = securityStatus;
            StabilityStatus = stabilityStatus;
        }

        public NannyStatusLevel RateStatus { get; }
        public NannyStatusLevel BufferStatus { get; }
        public NannyStatusLevel OnlineStatus { get; }
        public NannyStatusLevel SystemStatus { get; }
        public NannyStatusLevel TimeStatus { get; }
        public NannyStatusLevel SecurityStatus { get; }
        public NannyStatusLevel StabilityStatus { get; }
    }
    public class InternetStatus : NannyStatus
    {
        /// <summary>
        /// The base level is the OnlineStatus cast by its underlying number, so the numbering of
        /// both enums decides which level each online state maps to.
        /// </summary>
        public InternetStatus(OnlineStatus onlineStatus, DateTime utcNow) : base((NannyStatusLevel)onlineStatus, utcNow) 
        {
            OnlineStatus = onlineStatus;
        }
        public OnlineStatus OnlineStatus { get;  }
    }

    public class InternetHealthSnapshot
    {
        /// <summary>
        /// Both shorter constructors delegate to the four-argument one with a Loading decision, no
        /// fallback decision and an empty history; this one also passes an empty list, so
        /// InternetHealth stays empty.
        /// </summary>
        public InternetHealthSnapshot() : this(new List<EndPointHealth>(), ConnectivityDecisionSnapshot.Loading, null, Array.Empty<ConnectivityDecisionHistoryItem>()) {}

        public InternetHealthSnapshot (List<EndPointHealth> e) : this(e, ConnectivityDecisionSnapshot.Loading, null, Array.Empty<ConnectivityDecisionHistoryItem>()) {}


        /// <summary>
        /// Public field keyed by the EndPoint string; its initializer runs before any constructor
        /// body, so the loop below can already add to it.
        /// </summary>
        public Engine.Utilities.SWConcDictionary<String, EndPointHealth> InternetHealth = new Engine.Utilities.SWConcDictionary<String, EndPointHealth>();

        public InternetHealthSnapshot(
            List<EndPointHealth> endPointHealth,
            ConnectivityDecisionSnapshot connectivityDecision,
            ConnectivityDecisionSnapshot? latestExchangeFallbackDecision,
            IReadOnlyList<ConnectivityDecisionHistoryItem> decisionHistory)
        {
            ConnectivityDecision = connectivityDecision;
            LatestExchangeFallbackDecision = latestExchangeFallbackDecision;
            DecisionHistory = decisionHistory;

            // Entries are added in list order and the TryAdd result is ignored; a null list throws
            // when enumerated.
            foreach (var e in endPointHealth)
            {
                InternetHealth.TryAdd(e.EndPoint, e);
            }
        }

        public ConnectivityDecisionSnapshot ConnectivityDecision { get; }
        public ConnectivityDecisionSnapshot? LatestExchangeFallbackDecision { get; }
        public IReadOnlyList<ConnectivityDecisionHistoryItem> DecisionHistory { get; }
    }
}
