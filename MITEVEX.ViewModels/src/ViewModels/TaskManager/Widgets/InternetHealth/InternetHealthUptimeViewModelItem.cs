/*
 * Groups the connectivity decisions for one time slot and keeps the most severe one as the slot's
 * state and status. Each AddDecision call appends the decision, raises the state if the new one is
 * at least as severe, and rebuilds the alert text from every decision so far.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.UtilitiesModels;
using System;
using System.Collections.Generic;
using System.Linq;
using static MITEVEX.Models.UtilitiesModels.OnlineStatus;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;

public partial class InternetHealthUptimeViewModelItem : ViewModelBase
{
    /// <summary>
    /// A slot can't exist empty: the constructor records its first decision at once.
    /// </summary>
    public InternetHealthUptimeViewModelItem(DateTime startTime, DateTime endTime, ConnectivityDecisionHistoryItem decision)
    {
        StartTime = startTime;
        EndTime = endTime;
        AddDecision(decision);
    }

    public DateTime StartTime { get; }

    public DateTime EndTime { get; }

    /// <summary>
    /// Decisions keep the order they were added in, while the alert text sorts them by check time.
    /// </summary>
    public List<ConnectivityDecisionHistoryItem> Decisions { get; } = [];

    [ObservableProperty]
    public partial OnlineStatus Status { get; private set; }

    [ObservableProperty]
    public partial ConnectivityTimelineState TimelineState { get; private set; }

    [ObservableProperty]
    public partial string AlertText { get; private set; } = string.Empty;

    public void AddDecision(ConnectivityDecisionHistoryItem decision)
    {
        Decisions.Add(decision);

        var nextState = ToTimelineState(decision.DecisionKind);
        // Severity never goes down. For Online, then ConfirmingOffline, then Online, the scores
        // are 1, 3 and 1, so the slot stays ConfirmingOffline. On a tie the later decision wins.
        if (Severity(nextState) >= Severity(TimelineState))
        {
            TimelineState = nextState;
            // Status always comes from the decision that set the state, not from the latest one.
            Status = decision.PublishedStatus;
        }

        // The text is rebuilt in full on each add, so adding costs more as the slot fills up.
        AlertText = GetAlertText();
    }

    public static ConnectivityTimelineState ToTimelineState(ConnectivityDecisionKind decisionKind)
        => decisionKind switch
        {
            ConnectivityDecisionKind.Online => ConnectivityTimelineState.Online,
            ConnectivityDecisionKind.UnstillOfflineTransitions or
            ConnectivityDecisionKind.UnstillIcmpFailed or
            ConnectivityDecisionKind.UnstillHttpsFailed or
            ConnectivityDecisionKind.UnstillExchangeConfirmed => ConnectivityTimelineState.Unstable,
            ConnectivityDecisionKind.ConfirmingOffline => ConnectivityTimelineState.ConfirmingOffline,
            ConnectivityDecisionKind.Offline => ConnectivityTimelineState.Offline,
            _ => ConnectivityTimelineState.Loading
        };

    /// <summary>
    /// Unknown states score 0, the same as Loading.
    /// </summary>
    private static int Severity(ConnectivityTimelineState state) => state switch
    {
        ConnectivityTimelineState.Loading => 0,
        ConnectivityTimelineState.Online => 1,
        ConnectivityTimelineState.Unstable => 2,
        ConnectivityTimelineState.ConfirmingOffline => 3,
        ConnectivityTimelineState.Offline => 4,
        _ => 0
    };

    private string GetAlertText() => Decisions.Count switch
    {
        0 => "Unknown status",
        _ => string.Join(Environment.NewLine, Decisions.OrderBy(x => x.CheckedAtUtc).Select(x => $"{x.CheckedAtUtc.ToLocalTime():HH:mm:ss}: {Describe(x)}")),
    };

    private static string Describe(ConnectivityDecisionHistoryItem item) => item.DecisionKind switch
    {
        ConnectivityDecisionKind.Online => "Online — ICMP and public HTTPS checks passed",
        ConnectivityDecisionKind.UnstillOfflineTransitions => "Unstable — " + item.RecentOfflineTransitionCount + " recent drops",
        ConnectivityDecisionKind.UnstillIcmpFailed => "Unstable — ICMP failed; public HTTPS remains reachable",
        ConnectivityDecisionKind.UnstillHttpsFailed => "Unstable — public HTTPS failed; ICMP remains reachable",
        ConnectivityDecisionKind.UnstillExchangeConfirmed => "Unstable — HTTPS confirmed by loaded exchange " + item.ConfirmationLabel,
        ConnectivityDecisionKind.ConfirmingOffline => $"Confirming offline — {item.ConsecutiveOfflineCount}/{item.OfflineThreshold} failures",
        ConnectivityDecisionKind.Offline => "Offline — all connectivity checks failed",
        _ => "Loading"
    };
}
