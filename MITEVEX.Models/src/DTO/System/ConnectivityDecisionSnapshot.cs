/*
 * Captures one connectivity evaluation as an immutable record: ping tallies, offline and
 * volatility thresholds, the evaluated and published status, and per-endpoint HTTPS probe results
 * for public and exchange-fallback targets. Reachability figures are derived on read from the
 * target lists rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MITEVEX.Models.UtilitiesModels;

namespace MITEVEX.Models.DTO.System;

public sealed record ConnectivityDecisionSnapshot(
		DateTime CheckedAtUtc,
		ConnectivityDecisionKind DecisionKind,
		OnlineStatus EvaluatedStatus,
		OnlineStatus PublishedStatus,
		bool UsableConnectivity,
		int SuccessfulPingCount,
		int TotalPingCount,
		int RecentOfflineTransitionCount,
		int VolatilityThreshold,
		TimeSpan VolatilityWindow,
		int ConsecutiveOfflineCount,
		int OfflineThreshold,
		bool PublicHttpsFromCache,
		DateTime? PublicHttpsEvidenceAtUtc,
		IReadOnlyList<HttpsConnectivityTargetResult> PublicHttpsTargets,
		bool ExchangeFallbackRequired,
		bool ExchangeFallbackFromCache,
		DateTime? ExchangeFallbackEvidenceAtUtc,
		IReadOnlyList<HttpsConnectivityTargetResult> ExchangeFallbackTargets)
{
	/// <summary>
	/// Created once on first use of the type, so its CheckedAtUtc is fixed at that moment; the
	/// empty target arrays make every derived property yield zero or false.
	/// </summary>
	public static ConnectivityDecisionSnapshot Loading { get; } = new(
			CheckedAtUtc: DateTime.UtcNow,
			DecisionKind: ConnectivityDecisionKind.Loading,
			EvaluatedStatus: OnlineStatus.Loading,
			PublishedStatus: OnlineStatus.Loading,
			UsableConnectivity: false,
			SuccessfulPingCount: 0,
			TotalPingCount: 0,
			RecentOfflineTransitionCount: 0,
			VolatilityThreshold: 0,
			VolatilityWindow: TimeSpan.Zero,
			ConsecutiveOfflineCount: 0,
			OfflineThreshold: 0,
			PublicHttpsFromCache: false,
			PublicHttpsEvidenceAtUtc: null,
			PublicHttpsTargets: Array.Empty<HttpsConnectivityTargetResult>(),
			ExchangeFallbackRequired: false,
			ExchangeFallbackFromCache: false,
			ExchangeFallbackEvidenceAtUtc: null,
			ExchangeFallbackTargets: Array.Empty<HttpsConnectivityTargetResult>());

	/// <summary>
	/// Counts only Reachable outcomes, e.g. three targets with two reachable gives 2 against a
	/// total of 3.
	/// </summary>
	public int SuccessfulPublicHttpsCount =>
            PublicHttpsTargets.Count(x => x.Outcome == HttpsConnectivityTargetOutcome.Reachable);

	public int TotalPublicHttpsCount => PublicHttpsTargets.Count;

	/// <summary>
	/// False when the list is empty.
	/// </summary>
	public bool PublicHttpsReachable => SuccessfulPublicHttpsCount > 0;

	/// <summary>
	/// False when the list is empty or no target is Reachable.
	/// </summary>
	public bool ExchangeFallbackReachable =>
            ExchangeFallbackTargets.Any(x => x.Outcome == HttpsConnectivityTargetOutcome.Reachable);

	/// <summary>
	/// Public targets come before fallback ones; each read builds a new array.
	/// </summary>
	public IReadOnlyList<HttpsConnectivityTargetResult> AllHttpsTargets =>
            PublicHttpsTargets.Concat(ExchangeFallbackTargets).ToArray();
}
