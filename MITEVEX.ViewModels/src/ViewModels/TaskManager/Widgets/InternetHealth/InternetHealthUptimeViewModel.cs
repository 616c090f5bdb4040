/*
 * Keeps a rolling 90-minute strip of one-minute connectivity buckets, plus a summary of the latest
 * connectivity decision, for display. The constructor seeds the buckets from the nanny's decision
 * history, or from its legacy status history when that is empty. It then merges two streams into
 * the same bucket update: decisions pushed through `_decisionSubject`, and a one-second clock that
 * replays the current decision. Buckets are edited in `_source` and mirrored, sorted, into
 * `Items`, with a start-time lookup kept in step. `InitializeAsync` starts the pushes and
 * `StopAsync` ends them and disposes every pipeline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;

[DataContract]
public partial class InternetHealthUptimeViewModel : ViewModelBase, IDockableContent
{
    private readonly INanny<InternetHealthSnapshot, InternetStatus> _internetHealthNanny;
    /// <summary>
    /// Process start in UTC; `BuildInitial` uses it to decide from which bucket a never-checked
    /// state is shown as online.
    /// </summary>
    private readonly DateTime _appStartTime = Process.GetCurrentProcess().StartTime.ToUniversalTime();
    /// <summary>
    /// 90 buckets of one minute each give the 90-minute window, which `CalculateUpTimePercentage`
    /// also uses.
    /// </summary>
    private readonly int _bucketCount = 90;
    private readonly TimeSpan _bucketTimeSpan = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Working list of buckets; every edit happens here, and `Items` is its sorted copy, updated on
    /// the main thread.
    /// </summary>
    private readonly SourceList<InternetHealthUptimeViewModelItem> _source = new();
    private readonly Subject<ConnectivityDecisionSnapshot> _decisionSubject = new();
    /// <summary>
    /// Owns the bucket binding and the merged decision pipeline; disposed in `StopAsync`.
    /// </summary>
    private readonly CompositeDisposable _subscriptions = new();
    /// <summary>
    /// Latest decision. It is set on the main thread, read each second by the clock stream, and
    /// read by `BuildInitial` for its offline threshold.
    /// </summary>
    private ConnectivityDecisionSnapshot _currentDecision;

    public ObservableCollectionExtended<InternetHealthUptimeViewModelItem> Items { get; } = new();
    public ObservableCollection<ConnectivitySignalViewModel> Signals { get; } = new();

    [ObservableProperty] public partial decimal? UptimePercentage { get; private set; }
    [ObservableProperty] public partial string DecisionAgeText { get; private set; } = "waiting for first check";
    [ObservableProperty] public partial string OverallStatusText { get; private set; } = "Checking";
    [ObservableProperty] public partial string OverallReasonText { get; private set; } = "Waiting for the first connectivity check.";
    [ObservableProperty] public partial ConnectivitySignalState OverallState { get; private set; } = ConnectivitySignalState.Inactive;

    public InternetHealthUptimeViewModel(INanny<InternetHealthSnapshot, InternetStatus> internetHealthNanny)
    {
        _internetHealthNanny = internetHealthNanny;
        // Must be assigned before `BuildInitial` runs, because that method reads
        // `_currentDecision.OfflineThreshold`.
        _currentDecision = internetHealthNanny.Snapshot.ConnectivityDecision;

        // Sorting by start time keeps `Items` in time order, even though new buckets are appended
        // at the end of `_source`.
        _source.Connect()
            .Sort(SortExpressionComparer<InternetHealthUptimeViewModelItem>.Ascending(x => x.StartTime))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(Items)
            .Subscribe()
            .DisposeWith(_subscriptions);

        // Maps a bucket's start time to its item so a decision finds its bucket without a scan.
        // Every add to or removal from `_source` below also updates this map.
        Dictionary<DateTime, InternetHealthUptimeViewModelItem> lookup = new();

        foreach (InternetHealthUptimeViewModelItem item in BuildInitial(
            internetHealthNanny.Snapshot.DecisionHistory,
            internetHealthNanny.StatusHistory))
        {
            lookup[item.StartTime] = item;
            _source.Add(item);
        }

        // The `Do` step runs for every pushed decision, so the summary and `_currentDecision` stay
        // current. Only then does `DistinctUntilChanged` drop consecutive items with the same
        // signature, so a repeated identical decision is not added to a bucket again.
        IObservable<ConnectivityDecisionHistoryItem> authoritativeTransitions =
            _decisionSubject
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(decision =>
                {
                    _currentDecision = decision;
                    UpdateSummary(decision);
                })
                .Select(ToHistoryItem)
                .DistinctUntilChanged(HistorySignature);

        // Every second, rebuilds a history item from `_currentDecision` and passes it on only when
        // the minute of its check time differs from the last one emitted. While the decision keeps
        // the same check time, nothing further is emitted.
        IObservable<ConnectivityDecisionHistoryItem> clockedLoadingBuckets =
            Observable.Interval(TimeSpan.FromSeconds(1))
                .Select(_ => ToHistoryItem(_currentDecision))
                .DistinctUntilChanged(x => RoundDown(x.CheckedAtUtc, _bucketTimeSpan));

        authoritativeTransitions
            .Merge(clockedLoadingBuckets)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(decision =>
            {
                // For example, a check at 12:34:56.7 lands in the bucket starting 12:34:00.
                DateTime bucketStart = RoundDown(decision.CheckedAtUtc, _bucketTimeSpan);

                _source.Edit(list =>
                {
                    // The first decision in a minute creates that minute's bucket. Later decisions
                    // in the same minute are added to the existing one.
                    if (!lookup.TryGetValue(bucketStart, out InternetHealthUptimeViewModelItem? bucket))
                    {
                        bucket = new InternetHealthUptimeViewModelItem(
                            bucketStart,
                            bucketStart.Add(_bucketTimeSpan),
                            decision);

                        lookup.Add(bucketStart, bucket);
                        list.Add(bucket);
                    }
                    else
                    {
                        bucket.AddDecision(decision);
                    }

                    // Each edit adds at most one bucket, so removing a single bucket brings the
                    // count back to 90. The oldest is found by start time because `list` order is
                    // append order. It can be the bucket just added if its check time is older
                    // than every kept bucket.
                    if (list.Count > _bucketCount)
                    {
                        InternetHealthUptimeViewModelItem oldest = list.OrderBy(x => x.StartTime).First();
                        list.Remove(oldest);
                        lookup.Remove(oldest.StartTime);
                    }
                });

                // Recomputed from the nanny's status history after every bucket update, not from
                // the buckets themselves.
                UptimePercentage = CalculateUpTimePercentage(_internetHealthNanny.StatusHistory);
            })
            .DisposeWith(_subscriptions);

        // Fills the summary and uptime once from the seeded decision, so values show before the
        // first pushed update.
        UpdateSummary(_currentDecision);
        UptimePercentage = CalculateUpTimePercentage(internetHealthNanny.StatusHistory);
    }

    #region Historical bucket construction

    /// <summary>
    /// Builds exactly 90 consecutive one-minute buckets ending with the current minute. Each bucket
    /// starts from the state carried over from the previous minute and then takes that minute's own
    /// decisions in time order.
    /// </summary>
    private List<InternetHealthUptimeViewModelItem> BuildInitial(
        IReadOnlyList<ConnectivityDecisionHistoryItem> decisionHistory,
        List<InternetStatus> statusHistory)
    {
        // For example, at 12:34:56 the current bucket is 12:34 and `start` is 11:05. That gives
        // buckets 11:05 through 12:34 inclusive.
        DateTime currentBucket = RoundDown(DateTime.UtcNow, _bucketTimeSpan);
        DateTime start = currentBucket.Add(-(_bucketCount - 1) * _bucketTimeSpan);

        // Legacy status entries are used only when there is no decision history at all.
        List<ConnectivityDecisionHistoryItem> decisions = decisionHistory.Count > 0
            ? decisionHistory.ToList()
            : statusHistory.Select(status =>
                ToLegacyHistoryItem(status, _currentDecision.OfflineThreshold)).ToList();

        // The last decision before the window supplies the state of the first bucket. Without one,
        // the strip starts in a not-checked loading state.
        ConnectivityDecisionHistoryItem previous = decisions
            .Where(x => x.CheckedAtUtc < start)
            .OrderBy(x => x.CheckedAtUtc)
            .LastOrDefault() ?? LoadingHistoryItem(start, _currentDecision.OfflineThreshold);

        // In-window decisions grouped by their minute, each group sorted by check time. Groups
        // with keys after the current minute are never looked up.
        Dictionary<DateTime, List<ConnectivityDecisionHistoryItem>> grouped = decisions
            .Where(x => x.CheckedAtUtc >= start)
            .GroupBy(x => RoundDown(x.CheckedAtUtc, _bucketTimeSpan))
            .ToDictionary(
                x => x.Key,
                x => x.OrderBy(y => y.CheckedAtUtc).ToList());

        List<InternetHealthUptimeViewModelItem> result = new();

        for (int i = 0; i < _bucketCount; i++)
        {
            DateTime bucketStart = start.Add(i * _bucketTimeSpan);

            // Once a bucket starts after the process started and the carried state is still not
            // checked, it is shown as stable online. Buckets before process start keep the
            // not-checked state.
            if (bucketStart > _appStartTime && previous.DecisionKind == ConnectivityDecisionKind.NotChecked)
            {
                previous = new ConnectivityDecisionHistoryItem(
                    bucketStart,
                    ConnectivityDecisionKind.OnlineStable,
                    OnlineStatus.Online,
                    null,
                    null,
                    0,
                    0,
                    previous.OfflineThreshold);
            }

            // The carried state is restamped to the bucket start. After this bucket's own
            // decisions are added, the last of them becomes the state carried into the next
            // bucket.
            InternetHealthUptimeViewModelItem item = new(
                bucketStart,
                bucketStart.Add(_bucketTimeSpan),
                previous with { CheckedAtUtc = bucketStart });

            if (grouped.TryGetValue(bucketStart, out List<ConnectivityDecisionHistoryItem>? bucketItems))
            {
                foreach (ConnectivityDecisionHistoryItem decision in bucketItems)
                {
                    item.AddDecision(decision);
                    previous = decision;
                }
            }

            result.Add(item);
        }

        return result;
    }

    /// <summary>
    /// Returns a fraction between 0 and 1, not a 0–100 value. Each Offline entry inside the last 90
    /// minutes counts as offline until the next entry, or until now for the last one. For example,
    /// Offline at now−9m followed by Online at now−6m gives 1 − 3/90 ≈ 0.967.
    /// </summary>
    private decimal CalculateUpTimePercentage(List<InternetStatus> history)
    {
        DateTime now = DateTime.UtcNow;
        DateTime periodStart = now.Add(-_bucketCount * _bucketTimeSpan);
        // Only entries inside the window are kept. Time before the first kept entry therefore
        // counts as up, whatever state an earlier entry had.
        List<InternetStatus> filteredHistory = history
            .Where(x => x.DateTimeUTC > periodStart)
            .OrderBy(x => x.DateTimeUTC)
            .ToList();

        // No entries in the window count as full uptime.
        if (filteredHistory.Count == 0)
        {
            return 1m;
        }

        TimeSpan offlineDuration = TimeSpan.Zero;

        for (int i = 0; i < filteredHistory.Count; i++)
        {
            if (filteredHistory[i].OnlineStatus != OnlineStatus.Offline)
            {
                continue;
            }

            DateTime intervalEnd = i < filteredHistory.Count - 1
                ? filteredHistory[i + 1].DateTimeUTC
                : now;

            offlineDuration += intervalEnd - filteredHistory[i].DateTimeUTC;
        }

        return 1m - (decimal)(offlineDuration / (now - periodStart));
    }

    #endregion

    #region Presentation and status mapping

    /// <summary>
    /// Signals are rebuilt in a fixed order: ICMP, public HTTPS, exchange fallback. The age text is
    /// computed only here, so it stays the same until the next decision arrives.
    /// </summary>
    private void UpdateSummary(ConnectivityDecisionSnapshot decision)
    {
        UpdateSignals(
            CreateIcmpSignal(decision),
            CreatePublicHttpsSignal(decision),
            CreateExchangeFallbackSignal(decision));

        (string status, string reason, ConnectivitySignalState state) = DescribeOverallState(decision);
        OverallStatusText = status;
        OverallReasonText = reason;
        OverallState = state;
        TimeSpan age = DateTime.UtcNow - decision.CheckedAtUtc;
        DecisionAgeText = decision.DecisionKind == ConnectivityDecisionKind.NotChecked
            ? "waiting for first check"
            : $"checked {FormatAge(age)} ago";
    }

    /// <summary>
    /// Updates existing signal view models by position so bound items are reused. Items are added
    /// only on the first call, when `Signals` is still short.
    /// </summary>
    private void UpdateSignals(params ConnectivitySignalViewModel[] updatedSignals)
    {
        for (int i = 0; i < updatedSignals.Length; i++)
        {
            if (i < Signals.Count)
            {
                Signals[i].UpdateFrom(updatedSignals[i]);
            }
            else
            {
                Signals.Add(updatedSignals[i]);
            }
        }
    }

    private static ConnectivitySignalViewModel CreateIcmpSignal(ConnectivityDecisionSnapshot decision)
    {
        if (decision.DecisionKind == ConnectivityDecisionKind.NotChecked)
        {
            return Signal("ICMP", "Waiting", "No connectivity check has completed yet.", ConnectivitySignalState.Inactive);
        }

        // One successful ping is enough to pass; the primary text shows successes over total, such
        // as "2/3".
        bool passed = decision.SuccessfulPingCount > 0;
        return Signal(
            "ICMP",
            $"{decision.SuccessfulPingCount}/{decision.TotalPingCount}",
            passed
                ? "At least one direct ICMP check responded. ICMP is checked every second."
                : "All direct ICMP checks failed. A firewall, VPN, or network policy may be blocking ping.",
            passed ? ConnectivitySignalState.Good : ConnectivitySignalState.Error);
    }

    private static ConnectivitySignalViewModel CreatePublicHttpsSignal(ConnectivityDecisionSnapshot decision)
    {
        if (decision.DecisionKind == ConnectivityDecisionKind.NotChecked || decision.TotalPublicHttpsCount == 0)
        {
            return Signal("Public HTTPS", "Waiting", "No public HTTPS evidence is available yet.", ConnectivitySignalState.Inactive);
        }

        // With no successes the state is Error, with all successes Good, and otherwise Warning.
        // For example, 2/3 gives Warning.
        ConnectivitySignalState state;
        int successful = decision.SuccessfulPublicHttpsCount;
        if (successful == 0)
        {
            state = ConnectivitySignalState.Error;
        }
        else if (successful == decision.TotalPublicHttpsCount)
        {
            state = ConnectivitySignalState.Good;
        }
        else
        {
            state = ConnectivitySignalState.Warning;
        }

        // The age is measured from the evidence time, which can differ from the decision's check
        // time.
        string age = decision.PublicHttpsEvidenceAtUtc is { } evidenceAt
            ? $"Evidence {FormatAge(DateTime.UtcNow - evidenceAt)} old"
            : "Evidence age unknown";

        string cache = decision.PublicHttpsFromCache ? " · cached" : " · refreshed";
        string detail = string.Join(
            Environment.NewLine,
            decision.PublicHttpsTargets.Select(DescribeTarget));

        return Signal(
            "Public HTTPS",
            $"{decision.SuccessfulPublicHttpsCount}/{decision.TotalPublicHttpsCount}",
            $"{age}{cache}{Environment.NewLine}{detail}",
            state);
    }

    private static ConnectivitySignalViewModel CreateExchangeFallbackSignal(ConnectivityDecisionSnapshot decision)
    {
        // This depends only on the required flag, so the signal shows Standby even before the
        // first check has completed.
        if (!decision.ExchangeFallbackRequired)
        {
            return Signal(
                "Exchange fallback",
                "Standby",
                "Both primary signal groups passed, so loaded exchanges were not contacted.",
                ConnectivitySignalState.Inactive);
        }

        // The first successful fallback target is enough to report the fallback as good.
        HttpsConnectivityTargetResult? success = decision.ExchangeFallbackTargets
            .FirstOrDefault(x => x.Outcome == HttpsConnectivityTargetOutcome.Success);

        if (success is not null)
        {
            string age = decision.ExchangeFallbackEvidenceAtUtc is { } evidenceAt
                ? $"Evidence {FormatAge(DateTime.UtcNow - evidenceAt)} old"
                : "Evidence age unknown";

            string cache = decision.ExchangeFallbackFromCache ? " · cached" : " · refreshed";

            return Signal(
                "Exchange fallback",
                success.Label,
                $"{success.Label} returned an HTTPS response. {age}{cache}.",
                ConnectivitySignalState.Good);
        }

        // With no successful target, an empty target list reads Unavailable, while a non-empty one
        // lists each target's failure.
        if (decision.ExchangeFallbackTargets.Count == 0)
        {
            return Signal(
                "Exchange fallback",
                "Unavailable",
                "No externally reachable loaded exchange was available to check.",
                ConnectivitySignalState.Error);
        }

        return Signal(
            "Exchange fallback",
            "Failed",
            string.Join(Environment.NewLine, decision.ExchangeFallbackTargets.Select(DescribeTarget)),
            ConnectivitySignalState.Error);
    }

    /// <summary>
    /// Maps the decision kind to status text, reason and colour state. The default covers not
    /// checked and any kind not listed.
    /// </summary>
    private static (string Status, string Reason, ConnectivitySignalState State) DescribeOverallState(
        ConnectivityDecisionSnapshot decision)
    {
        switch (decision.DecisionKind)
        {
            case ConnectivityDecisionKind.OnlineStable:
                return ("Online", "Public internet and direct checks passed · Stable", ConnectivitySignalState.Good);

            case ConnectivityDecisionKind.OnlineUnstable:
                return (
                    "Unstable",
                    $"Connectivity is available · {decision.RecentOfflineTransitionCount}/{decision.VolatilityThreshold} recent drops",
                    ConnectivitySignalState.Warning);

            case ConnectivityDecisionKind.OnlineViaPublicHttpsIcmpBlocked:
                return ("Unstable", "Public HTTPS is working, but all direct ICMP checks failed", ConnectivitySignalState.Warning);

            case ConnectivityDecisionKind.OnlineViaIcmpPublicHttpsBlocked:
                return ("Unstable", "Direct checks are working, but all public HTTPS checks failed", ConnectivitySignalState.Warning);

            case ConnectivityDecisionKind.OnlineViaExchangeFallback:
                return ("Unstable", ExchangeFallbackReason(decision), ConnectivitySignalState.Warning);

            case ConnectivityDecisionKind.ConfirmingOffline:
                return (
                    "Confirming offline",
                    $"All connectivity paths failed · attempt {decision.ConsecutiveOfflineCount}/{decision.OfflineThreshold}",
                    ConnectivitySignalState.Warning);

            case ConnectivityDecisionKind.Offline:
                return ("Offline", "ICMP, public HTTPS, and loaded-exchange fallback all failed", ConnectivitySignalState.Error);

            default:
                return ("Checking", "Waiting for the first connectivity check.", ConnectivitySignalState.Inactive);
        }
    }

    /// <summary>
    /// Names the first successful exchange, or a generic phrase when none succeeded. The reason is
    /// chosen by which primary check failed: both, pings only, or otherwise public HTTPS.
    /// </summary>
    private static string ExchangeFallbackReason(ConnectivityDecisionSnapshot decision)
    {
        string successfulExchange =
            decision.ExchangeFallbackTargets.FirstOrDefault(
                x => x.Outcome == HttpsConnectivityTargetOutcome.Success)?.Label ?? "a loaded exchange";

        if (decision.SuccessfulPingCount == 0 && !decision.PublicHttpsReachable)
        {
            return $"Primary checks failed · HTTPS confirmed by {successfulExchange}";
        }

        if (decision.SuccessfulPingCount == 0)
        {
            return $"Direct checks failed · HTTPS confirmed by {successfulExchange}";
        }

        return $"Public HTTPS checks failed · HTTPS confirmed by {successfulExchange}";
    }

    private static ConnectivitySignalViewModel Signal(
        string heading,
        string primaryText,
        string detailText,
        ConnectivitySignalState state)
    {
        return new ConnectivitySignalViewModel(heading, primaryText, detailText, state);
    }

    private static string DescribeTarget(HttpsConnectivityTargetResult target)
    {
        return target.Outcome switch
        {
            HttpsConnectivityTargetOutcome.Success => $"{target.Label}: reachable",
            HttpsConnectivityTargetOutcome.Timeout => $"{target.Label}: timeout",
            HttpsConnectivityTargetOutcome.NetworkFailure => $"{target.Label}: network failure",
            HttpsConnectivityTargetOutcome.Cancelled => $"{target.Label}: cancelled",
            HttpsConnectivityTargetOutcome.NotConfigured => $"{target.Label}: no endpoint",
            HttpsConnectivityTargetOutcome.Skipped => $"{target.Label}: skipped",
            _ => $"{target.Label}: unexpected failure"
        };
    }

    /// <summary>
    /// The confirming target is the first successful fallback exchange if there is one, and
    /// otherwise the first successful public HTTPS target. Category and label stay null when
    /// neither succeeded.
    /// </summary>
    private static ConnectivityDecisionHistoryItem ToHistoryItem(ConnectivityDecisionSnapshot decision)
    {
        HttpsConnectivityTargetResult? successfulExchange = decision.ExchangeFallbackTargets
            .FirstOrDefault(x => x.Outcome == HttpsConnectivityTargetOutcome.Success);

        successfulExchange ??= decision.PublicHttpsTargets
            .FirstOrDefault(x => x.Outcome == HttpsConnectivityTargetOutcome.Success);

        return new ConnectivityDecisionHistoryItem(
            decision.CheckedAtUtc,
            decision.DecisionKind,
            decision.PublishedStatus,
            successfulExchange?.Category,
            successfulExchange?.Label,
            decision.RecentOfflineTransitionCount,
            decision.ConsecutiveOfflineCount,
            decision.OfflineThreshold);
    }

    /// <summary>
    /// Converts an old-style status entry into a decision item. Statuses other than Online,
    /// OnlineUnstable and Offline become not checked, and counters are zero with no confirming
    /// target.
    /// </summary>
    private static ConnectivityDecisionHistoryItem ToLegacyHistoryItem(
        InternetStatus status,
        int offlineThreshold)
    {
        ConnectivityDecisionKind kind = status.OnlineStatus switch
        {
            OnlineStatus.Online => ConnectivityDecisionKind.OnlineStable,
            OnlineStatus.OnlineUnstable => ConnectivityDecisionKind.OnlineUnstable,
            OnlineStatus.Offline => ConnectivityDecisionKind.Offline,
            _ => ConnectivityDecisionKind.NotChecked
        };

        return new ConnectivityDecisionHistoryItem(
            status.DateTimeUTC,
            kind,
            status.OnlineStatus,
            null,
            null,
            0,
            0,
            offlineThreshold);
    }

    private static ConnectivityDecisionHistoryItem LoadingHistoryItem(
        DateTime checkedAtUtc,
        int offlineThreshold)
    {
        return new ConnectivityDecisionHistoryItem(
            checkedAtUtc,
            ConnectivityDecisionKind.NotChecked,
            OnlineStatus.Loading,
            null,
            null,
            0,
            0,
            offlineThreshold);
    }

    /// <summary>
    /// The check time and the recent-offline-transition count are left out. A decision that differs
    /// only in those is therefore not treated as a new transition.
    /// </summary>
    private static string HistorySignature(ConnectivityDecisionHistoryItem item)
    {
        return string.Join(
            '|',
            item.DecisionKind,
            item.PublishedStatus,
            item.ConfirmationCategory,
            item.ConfirmationLabel,
            item.ConsecutiveOfflineCount,
            item.OfflineThreshold);
    }

    /// <summary>
    /// Integer division of ticks truncates to the interval. For example, 12:34:56 with one minute
    /// becomes 12:34:00. The result is always marked UTC.
    /// </summary>
    private static DateTime RoundDown(DateTime dateTimeUtc, TimeSpan interval)
    {
        return new DateTime(
            dateTimeUtc.Ticks / interval.Ticks * interval.Ticks,
            DateTimeKind.Utc);
    }

    private static string FormatAge(TimeSpan age)
    {
        // Negative ages, such as evidence stamped slightly in the future, are shown as 0s.
        if (age < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }

        // Values are truncated to the largest unit below its next threshold. For example, 59.9s
        // shows "59s", 75s shows "1m", and 3h20m shows "3h".
        return age.TotalSeconds < 60
            ? $"{Math.Floor(age.TotalSeconds):0}s"
            : age.TotalMinutes < 60
                ? $"{Math.Floor(age.TotalMinutes):0}m"
                : $"{Math.Floor(age.TotalHours):0}h";
    }

    #endregion

    /// <summary>
    /// Registers for nanny updates. Pushed decisions reach the bucket pipeline only after this
    /// call.
    /// </summary>
    public Task InitializeAsync()
    {
        _internetHealthNanny.SubscribeToDataUpdated(SWSubscribeType.Minimal, OnInternetHealthUpdated);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only forwards the decision. The subject's pipeline moves the handling onto the main thread.
    /// </summary>
    private Task OnInternetHealthUpdated(InternetHealthSnapshot snapshot)
    {
        _decisionSubject.OnNext(snapshot.ConnectivityDecision);
        return Task.CompletedTask;
    }

    public Task StartAsync() => Task.CompletedTask;

    /// <summary>
    /// Unsubscribes from the nanny first, then disposes the binding and the merged pipelines, which
    /// stops the one-second clock.
    /// </summary>
    public Task StopAsync()
    {
        _internetHealthNanny.SubscribeToDataUpdated(SWSubscribeType.Unsubscribe, OnInternetHealthUpdated);
        _subscriptions.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The toolkit generates a command from this method, which opens the explanation dialog and
    /// waits until it is closed.
    /// </summary>
    [RelayCommand]
    private async Task ShowExplanation()
    {
        await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig
        {
            Title = "About Internet Health",
            Content = new InternetHealthExplanationViewModel(),
            YesText = "Close",
            InitialSize = new DialogSize(680, 620),
            MinimumSize = new DialogSize(520, 420)
        });
    }
}
