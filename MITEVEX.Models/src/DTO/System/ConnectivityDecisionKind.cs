namespace MITEVEX.Models.DTO.System;

/// <summary>
/// How OnlineMonitor reached its verdict in one round. The view models name the same verdicts
/// differently; those names are aliases of the values OnlineMonitor publishes.
/// </summary>
public enum ConnectivityDecisionKind
{
    Loading = 0,
    OnlineImmediate = 1,
    UnstableVolatility = 2,
    UsableByExchangeFallback = 3,
    UsableByHttpsIcmpBlocked = 4,
    UsableByFallbackIcmpBlocked = 5,
    OfflineBelowThreshold = 6,
    OfflineConfirmed = 7,
    AllTargets404Healthy = 8,
    NotChecked = Loading,
    NotYetEvaluated = Loading,
    Online = OnlineImmediate,
    OnlineStable = OnlineImmediate,
    PubliclyHealthyWinning = OnlineImmediate,
    OnlineUnstable = UnstableVolatility,
    UnstillOfflineTransitions = UnstableVolatility,
    OnlineViaExchangeFallback = UsableByExchangeFallback,
    UnstillExchangeConfirmed = UsableByExchangeFallback,
    OnlineViaPublicHttpsIcmpBlocked = UsableByHttpsIcmpBlocked,
    UnstillIcmpFailed = UsableByHttpsIcmpBlocked,
    OnlineViaIcmpPublicHttpsBlocked = UsableByFallbackIcmpBlocked,
    UnstillHttpsFailed = UsableByFallbackIcmpBlocked,
    ConfirmingOffline = OfflineBelowThreshold,
    Offline = OfflineConfirmed,
}
