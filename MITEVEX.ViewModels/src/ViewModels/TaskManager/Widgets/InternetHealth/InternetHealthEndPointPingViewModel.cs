/*
 * Shows internet health as two grids, one of per-endpoint health rows and one of public and
 * loaded-exchange HTTPS probe rows, plus a summary line and an evidence-age line. InitializeAsync
 * configures both grids, connects each to its source cache, renders the nanny's current snapshot
 * and then subscribes to updates. Each update is scheduled onto the main thread before
 * UpdateFromSnapshot edits the caches and the bound properties. StartAsync resumes grid updates,
 * and StopAsync disposes both grids and any disposable header content.
 */
using System.Runtime.Serialization;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System.Reactive.Concurrency;
using CommunityToolkit.Mvvm.ComponentModel;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;

[DataContract]
public partial class InternetHealthEndPointPingViewModel : ViewModelBase, IDockableContent
{
    private readonly INanny<InternetHealthSnapshot, InternetStatus> _internetHealthEndpointNanny;
    [ObservableProperty] public partial string HttpsChecksSummary { get; private set; } = "Waiting for the first public HTTPS checks.";
    [ObservableProperty] public partial string HttpsChecksEvidence { get; private set; } = string.Empty;

    public DataGridViewModel<EndPointHealth, string, EndPointHealthViewModel> DataGrid { get; }
    public DataGridViewModel<HttpsConnectivityTargetRow, string, HttpsConnectivityTargetRowViewModel>
        HttpsDataGrid { get; }

    /// <summary>
    /// Keyed by EndPoint, so a later snapshot with the same endpoint replaces that row instead of
    /// adding a second one.
    /// </summary>
    private readonly SourceCache<EndPointHealth, string> _sourceCache = new(status => status.EndPoint);
    /// <summary>
    /// Keyed by the Category:ExchangeName:Label id built in UpdateHttpsChecks, so rows with equal
    /// ids replace one another within a single edit.
    /// </summary>
    private readonly SourceCache<HttpsConnectivityTargetRow, string> _httpsSourceCache = new(row => row.Id);

    public InternetHealthEndPointPingViewModel(INanny<InternetHealthSnapshot, InternetStatus>
    internetHealthEndpointNanny)
    {
        _internetHealthEndpointNanny = internetHealthEndpointNanny;
        DataGrid = EndPointHealthGridMetaData.CreateDataGrid();
        HttpsDataGrid = HttpsConnectivityTargetGridMetaData.CreateDataGrid();
    }

    public Task InitializeAsync()
    {
        DataGrid
            .Configure(x =>
            {
                x.ShowHeader = false;
                x.ShowToolbox = false;
                x.IsRowSmall = true;
            })
            .WithColumns(
                EndPointHealthGridMetaData.Columns.All,
                EndPointHealthGridMetaData.Columns.Visible)
            .Connect(_sourceCache);

        HttpsDataGrid
            .Configure(x =>
            {
                x.ShowHeader = false;
                x.ShowToolbox = false;
                x.IsRowSmall = true;
            })
            .WithColumns(
                HttpsConnectivityTargetGridMetaData.Columns.All,
                HttpsConnectivityTargetGridMetaData.Columns.Visible)
            .Connect(_httpsSourceCache);

        // Renders the current snapshot before subscribing, so the grids are filled without waiting
        // for the next update.
        UpdateFromSnapshot(_internetHealthEndpointNanny.Snapshot);

        _internetHealthEndpointNanny.SubscribeToDataUpdated(SWSubscribeType.Normal, OnDataUpdated);
        return Task.CompletedTask;
    }

    private Task OnDataUpdated(InternetHealthSnapshot snapshot)
    {
        // Updates may arrive off the UI thread, and scheduling keeps cache edits and property
        // changes on the main thread; the returned task completes before the scheduled update
        // runs.
        RxApp.MainThreadScheduler.Schedule(() => UpdateFromSnapshot(snapshot));

        return Task.CompletedTask;
    }

    private void UpdateFromSnapshot(InternetHealthSnapshot snapshot)
    {
        // AddOrUpdate replaces only matching keys, so rows for endpoints missing from this
        // snapshot stay in the grid.
        _sourceCache.Edit(edit => edit.AddOrUpdate(snapshot.InternetHealth));
        UpdateHttpsChecks(
            snapshot.ConnectivityDecision,
            snapshot.LatestExchangeFallbackDecision);
    }

    private void UpdateHttpsChecks(
        ConnectivityDecisionSnapshot currentDecision,
        ConnectivityDecisionSnapshot? latestExchangeFallback)
    {
        // Before the first evaluation, the HTTPS grid is emptied and the summary goes back to its
        // initial text.
        if (currentDecision.DecisionKind == ConnectivityDecisionKind.NotYetEvaluated)
        {
            HttpsChecksSummary = "Waiting for the first public HTTPS checks.";
            HttpsChecksEvidence = string.Empty;
            _httpsSourceCache.Edit(edit => edit.Clear());
            return;
        }

        // Exchange rows come from the current decision when it required the fallback; otherwise
        // they come from the latest fallback decision of the session, which may be null.
        var exchangeDecision = currentDecision.ExchangeFallbackRequired
            ? currentDecision
            : latestExchangeFallback;
        var fallbackStatus = currentDecision.ExchangeFallbackRequired
            ? DescribeCurrentExchangeFallback(currentDecision)
            : latestExchangeFallback is null
                ? "Exchange fallback is on standby and has not run this session."
                : "Exchange fallback is on standby; the table includes its latest session evidence.";
        // For example, 3 of 4 successful public checks with no fallback run yet gives "Public
        // HTTPS 3/4 reachable. Exchange fallback is on standby and has not run this session."
        HttpsChecksSummary = $"Public HTTPS {currentDecision.SuccessfulPublicHttpsCount}/{currentDecision.TotalPublicHttpsCount} reachable. {fallbackStatus}";
        var publicStaleMark = currentDecision.PublicHttpsFromCache ? " · cached" : string.Empty;
        // The exchange age appears only when the chosen exchange decision has an evidence
        // timestamp, and its cached mark follows that age.
        var exchangeEvidence = exchangeDecision?.ExchangeFallbackEvidenceAtUtc is null
            ? string.Empty
            : $" · Exchange evidence {EvidenceAge(exchangeDecision.ExchangeFallbackEvidenceAtUtc)}" +
              (exchangeDecision.ExchangeFallbackFromCache ? " · cached" : string.Empty);
        HttpsChecksEvidence = $"Public evidence {EvidenceAge(currentDecision.PublicHttpsEvidenceAtUtc)}" +
            $"{publicStaleMark}{exchangeEvidence}";
        // Pairs each target with its own decision's evidence time, so public rows and exchange
        // rows can show different probe times.
        var targetRows = currentDecision.PublicHttpsTargets
            .Select(target => (
                Target: target,
                EvidenceAtUtc: currentDecision.PublicHttpsEvidenceAtUtc))
            .ToList();
        if (exchangeDecision is not null)
        {
            targetRows.AddRange(exchangeDecision.ExchangeFallbackTargets
                .Select(target => (
                    Target: target,
                    EvidenceAtUtc: exchangeDecision.ExchangeFallbackEvidenceAtUtc)));
        }

        // Rows are numbered from 1, public targets first and exchange targets after them. Skipped
        // targets, and targets with no evidence time, show a dash for the time.
        var rows = targetRows
            .Select((item, index) => new HttpsConnectivityTargetRow(
                $"{item.Target.Category}:{item.Target.ExchangeName}:{item.Target.Label}",
                index + 1,
                item.Target.Label,
                item.Target.Category == HttpsConnectivityTargetCategory.PublicHttps
                    ? "Public"
                    : "Loaded exchange",
                item.Target.Endpoint?.ToString() ?? "—",
                OutcomeText(item.Target.Outcome),
                DetailText(item.Target),
                item.Target.Outcome == HttpsConnectivityTargetOutcome.Skipped
                    ? "—"
                    : item.EvidenceAtUtc?.ToLocalTime().ToString("HH:mm:ss") ?? "—"))
            .ToArray();

        // Clearing and then adding in one edit replaces the whole set, so targets absent from this
        // decision leave the grid, unlike rows in the endpoint cache.
        _httpsSourceCache.Edit(edit =>
        {
            edit.Clear();
            edit.AddOrUpdate(rows);
        });
    }

    /// <summary>
    /// Names the first reachable loaded-exchange target. If none is reachable, the text tells "no
    /// targets" apart from "all targets failed".
    /// </summary>
    private static string DescribeCurrentExchangeFallback(
        ConnectivityDecisionSnapshot decision)
    {
        var confirmed = decision.ExchangeFallbackTargets
            .FirstOrDefault(x => x.Outcome == HttpsConnectivityTargetOutcome.Reachable);
        if (confirmed is not null)
        {
            return $"{confirmed.Label} confirmed loaded-exchange connectivity.";
        }

        return decision.ExchangeFallbackTargets.Count == 0
            ? "No applicable loaded exchange is available."
            : "Every applicable loaded-exchange check failed.";
    }

    /// <summary>
    /// A null evidence time yields "unknown"; otherwise, for example, 90 seconds elapsed gives "1m
    /// ago".
    /// </summary>
    private static string EvidenceAge(DateTime? evidenceAtUtc)
    {
        return evidenceAtUtc is null
            ? "unknown"
            : $"{FormatAge(DateTime.UtcNow - evidenceAtUtc.Value)} ago";
    }

    /// <summary>
    /// Outcomes not listed here fall back to the enum member's name.
    /// </summary>
    private static string OutcomeText(HttpsConnectivityTargetOutcome outcome) => outcome switch
    {
        HttpsConnectivityTargetOutcome.Reachable => "Reachable",
        HttpsConnectivityTargetOutcome.Timeout => "Timeout",
        HttpsConnectivityTargetOutcome.NetworkFailure => "Network failure",
        HttpsConnectivityTargetOutcome.Cancelled => "Cancelled",
        HttpsConnectivityTargetOutcome.UnexpectedFailure => "Unexpected failure",
        HttpsConnectivityTargetOutcome.MissingEndpoint => "Missing endpoint",
        HttpsConnectivityTargetOutcome.Skipped => "Skipped",
        _ => outcome.ToString()
    };

    /// <summary>
    /// For a reachable target, the text shows the numeric status code when one is present, such as
    /// "HTTP 200 received". Outcomes not listed here get empty text.
    /// </summary>
    private static string DetailText(HttpsConnectivityTargetResult target)
    {
        return target.Outcome switch
        {
            HttpsConnectivityTargetOutcome.Reachable
                => target.HttpStatusCode is null
                    ? "HTTP response received"
                    : $"HTTP {(int)target.HttpStatusCode} received",
            HttpsConnectivityTargetOutcome.Timeout => "Probe exceeded the 2 second timeout",
            HttpsConnectivityTargetOutcome.NetworkFailure
                => "DNS, TCP, TLS, or connection failure",
            HttpsConnectivityTargetOutcome.Cancelled => "Probe was cancelled",
            HttpsConnectivityTargetOutcome.UnexpectedFailure => "Unexpected probe failure",
            HttpsConnectivityTargetOutcome.MissingEndpoint
                => "No public HTTPS endpoint is configured",
            HttpsConnectivityTargetOutcome.Skipped
                => "Connectivity was already confirmed",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Negative ages, such as a timestamp slightly ahead of the local clock, are clamped to zero.
    /// Each unit is floored, so 59.9 seconds gives "59s" and 125 minutes gives "2h".
    /// </summary>
    private static string FormatAge(TimeSpan age)
    {
        if (age < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }

        if (age.TotalSeconds < 60)
        {
            return $"{Math.Floor(age.TotalSeconds):0}s";
        }

        return age.TotalMinutes < 60
            ? $"{Math.Floor(age.TotalMinutes):0}m"
            : $"{Math.Floor(age.TotalHours):0}h";
    }

    /// <summary>
    /// Resumes rendering of cache changes in both grids.
    /// </summary>
    public Task StartAsync()
    {
        DataGrid.ResumeUpdates();
        HttpsDataGrid.ResumeUpdates();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disposes both grids first, then any header content that implements IDisposable.
    /// </summary>
    public Task StopAsync()
    {
        DataGrid.Dispose();
        HttpsDataGrid.Dispose();

        if (DataGrid.HeaderContent is IDisposable vmHeaderDisposable)
            vmHeaderDisposable.Dispose();
        if (HttpsDataGrid.HeaderContent is IDisposable httpsHeaderDisposable)
            httpsHeaderDisposable.Dispose();

        _internetHealthEndpointNanny.SubscribeToDataUpdated(SWSubscribeType.Refresh, OnDataUpdated);
        return Task.CompletedTask;
    }
}
