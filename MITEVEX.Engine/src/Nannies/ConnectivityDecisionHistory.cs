/*
 * Keeps a time-windowed log of connectivity decisions and separately remembers the latest decision
 * that required exchange fallback. A decision is logged only when it differs in a meaningful way
 * from the last logged one. Record is the single entry point: it updates the fallback marker,
 * appends the decision when ShouldRecord allows, then prunes relative to that decision's own check
 * time. The list is not synchronized; InternetHealthNanny calls Record under a lock.
 */
using MITEVEX.Models.DTO.System;

namespace MITEVEX.Engine.Nannies
{
    internal sealed class ConnectivityDecisionHistory
    {
        private readonly TimeSpan _window;
        private ConnectivityDecisionSnapshot? _lastRecordedDecision;
        private readonly List<ConnectivityDecisionHistoryItem> _items = new List<ConnectivityDecisionHistoryItem>();

        public ConnectivityDecisionHistory(TimeSpan window)
        {
            _window = window;
        }

        public ConnectivityDecisionSnapshot? LatestExchangeFallbackDecision { get; private set; }

        public IReadOnlyList<ConnectivityDecisionHistoryItem> Items => _items;

        public void Record(ConnectivityDecisionSnapshot decision)
        {
            if (decision.ExchangeFallbackRequired)
            {
                // Updated for every fallback decision, even when the decision is not added as a
                // history item.
                LatestExchangeFallbackDecision = decision;
            }

            if (ShouldRecord(decision))
            {
                _items.Add(CreateHistoryItem(decision));
                _lastRecordedDecision = decision;
            }

            Prune(decision.CheckedAtUtc);
        }

        private bool ShouldRecord(ConnectivityDecisionSnapshot decision)
        {
            // The first decision ever seen is always recorded, giving later comparisons a
            // baseline.
            if (_lastRecordedDecision == null)
            {
                return true;
            }

            var previousTarget = GetWinningTarget(_lastRecordedDecision);
            var currentTarget = GetWinningTarget(decision);
            // Because && binds tighter than ||, a change in ConsecutiveOfflineCount counts only
            // for the two healthy decision kinds. For other kinds, a changing offline count alone
            // adds no entry.
            return _lastRecordedDecision.DecisionKind != decision.DecisionKind ||
                   _lastRecordedDecision.PublishedStatus != decision.PublishedStatus ||
                   _lastRecordedDecision.OfflineThreshold != decision.OfflineThreshold ||
                   previousTarget?.Category != currentTarget?.Category ||
                   previousTarget?.Label != currentTarget?.Label ||
                   (decision.DecisionKind == ConnectivityDecisionKind.PubliclyHealthyWinning ||
                    decision.DecisionKind == ConnectivityDecisionKind.AllTargets404Healthy) &&
                   _lastRecordedDecision.ConsecutiveOfflineCount != decision.ConsecutiveOfflineCount;
        }

        private static ConnectivityDecisionHistoryItem CreateHistoryItem(ConnectivityDecisionSnapshot decision)
        {
            var target = GetWinningTarget(decision);
            return new ConnectivityDecisionHistoryItem(
                decision.CheckedAtUtc,
                decision.DecisionKind,
                decision.PublishedStatus,
                target?.Category,
                target?.Label,
                decision.RecentOfflineTransitionCount,
                decision.ConsecutiveOfflineCount,
                decision.OfflineThreshold);
        }

        /// <summary>
        /// The winning target is the first successful exchange-fallback target, else the first
        /// successful public HTTPS target, else null.
        /// </summary>
        private static HttpsConnectivityTargetResult? GetWinningTarget(ConnectivityDecisionSnapshot decision)
        {
            return decision.ExchangeFallbackTargets
                       .FirstOrDefault(x => x.Outcome == HttpsConnectivityTargetOutcome.Success) ??
                   decision.PublicHttpsTargets
                       .FirstOrDefault(x => x.Outcome == HttpsConnectivityTargetOutcome.Success);
        }

        private void Prune(DateTime nowUtc)
        {
            var cutoff = nowUtc.Subtract(_window);
            // One entry older than the cutoff is kept so the state in force at the window start
            // stays known. For example, with five items and the first in-window item at index 3,
            // RemoveRange(0, 2) drops indexes 0 and 1 and keeps index 2. If no item is in the
            // window, only the newest survives; an empty list is left as is.
            var firstRetainedIndex = _items.FindIndex(x => x.CheckedAtUtc >= cutoff);
            if (firstRetainedIndex > 1)
            {
                _items.RemoveRange(0, firstRetainedIndex - 1);
            }
            else if (firstRetainedIndex < 0 && _items.Count > 1)
            {
                _items.RemoveRange(0, _items.Count - 1);
            }
        }
    }
}
