/*
 * Immutable record of one connectivity check: its UTC time, decision kind and published status, an
 * optional confirmation category with label, and offline counters against the threshold.
 */
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.System;

public sealed record ConnectivityDecisionHistoryItem(
    DateTime CheckedAtUtc,
    ConnectivityDecisionKind DecisionKind,
    OnlineStatus PublishedStatus,
    HttpsConnectivityTargetCategory? ConfirmationCategory,
    string ConfirmationLabel,
    int RecentOfflineTransitionCount,
    int ConsecutiveOfflineCount,
    int OfflineThreshold
);
