/*
 * Turns each round's reachability flags into an online status and decides whether the new status
 * should be published. Any reachable signal counts as usable connectivity and resets the
 * consecutive-offline counter. A round with no signal advances that counter, which stops at the
 * publish threshold. Offline is published once, on the round where the counter first reaches the
 * threshold. Other statuses are published whenever they change.
 */
using MITEVEX.Models.UtilitiesModels;

namespace MITEVEX.Utilities;

internal sealed record OnlineConnectivityTransition(
    bool UsableConnectivity,
    OnlineStatus Status,
    bool StatusChanged,
    bool ShouldPublishStatus,
    bool RecordOfflineTransition,
    int ConsecutiveOfflineCount,
    bool OfflineCounterAdvanced);

/// <summary>
/// Applies one already-resolved connectivity round to the online-status contract.
/// ICMP can only contribute a Healthy signal; it never overrides usable HTTPS.
/// </summary>
internal sealed class OnlineConnectivityStateMachine
{
    private readonly int _offlinePublishThreshold;

    public OnlineConnectivityStateMachine(int offlinePublishThreshold)
    {
        _offlinePublishThreshold = offlinePublishThreshold;
    }

    public OnlineStatus Status { get; private set; }

    public int ConsecutiveOfflineCount { get; private set; }

    public bool OfflinePublishThresholdReached => ConsecutiveOfflineCount >= _offlinePublishThreshold;

    public OnlineConnectivityTransition Evaluate(
        bool icmpReachable,
        bool publicHttpsReachable,
        bool exchangeFallbackReachable,
        bool connectionIsVolatile)
    {
        OnlineStatus previousStatus = Status;
        bool usableConnectivity = icmpReachable || publicHttpsReachable || exchangeFallbackReachable;
        bool offlineCounterAdvanced = false;

        if (usableConnectivity)
        {
            ConsecutiveOfflineCount = 0;
            // Healthy needs ICMP and public HTTPS together on a non-volatile connection. Example:
            // ICMP down but exchange fallback up gives Degraded.
            Status = (!icmpReachable || !publicHttpsReachable) || connectionIsVolatile
                ? OnlineStatus.Degraded
                : OnlineStatus.Healthy;
        }
        else
        {
            int previousCount = ConsecutiveOfflineCount;
            // Clamping stops the counter at the threshold. Example: with threshold 3, offline
            // rounds give counts 1, 2, 3, 3. Only the third advances to the threshold.
            ConsecutiveOfflineCount = Math.Min(ConsecutiveOfflineCount + 1, _offlinePublishThreshold);
            offlineCounterAdvanced = ConsecutiveOfflineCount != previousCount;
            Status = OnlineStatus.Offline;
        }

        bool statusChanged = previousStatus != Status;
        // Example with threshold 3: the first offline round changes status but is not published.
        // The third is published, and the fourth is not, because its counter did not advance.
        bool shouldPublish = Status == OnlineStatus.Offline
            ? ConsecutiveOfflineCount == _offlinePublishThreshold && offlineCounterAdvanced
            : statusChanged;

        // RecordOfflineTransition is true only on the round that enters Offline. It is not
        // repeated on the Offline rounds that follow.
        return new OnlineConnectivityTransition(
            usableConnectivity,
            Status,
            statusChanged,
            shouldPublish,
            statusChanged && Status == OnlineStatus.Offline,
            ConsecutiveOfflineCount,
            offlineCounterAdvanced);
    }
}
