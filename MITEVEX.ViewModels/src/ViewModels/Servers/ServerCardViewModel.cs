/*
 * Holds one server's NewDelhiServerInfo snapshot and derives its button availability, creation
 * steps and labels from it; Update swaps the snapshot and the NotifyPropertyChangedFor lists
 * refresh every dependent property. A separate status stream, started by StartMonitoring and
 * posted onto the UI dispatcher, fills Status, while SetInventoryFreshness and later Tick calls
 * set InventoryAge. The action commands don't act themselves: they pass this card and the action
 * to the manage delegate supplied by the page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Servers;

/// <summary>
/// One trading server on the servers page: its inventory entry, the live status its NewDelhi
/// reports while monitored, whether this program is connected to it, and the start, stop and
/// delete requests, which the page confirms and sends.
/// </summary>
public sealed partial class ServerCardViewModel : ViewModelBase, IDisposable
{
    private readonly INewDelhiStatusClient _statusClient;
    /// <summary>
    /// Called by the action commands with this card and the chosen action; the delegate does the
    /// work and reports back through SetManagementRequest.
    /// </summary>
    private readonly Func<ServerCardViewModel, NewDelhiServerAction, Task> _manage;
    /// <summary>
    /// Non-null while a status stream runs or until it is cancelled; linked to the token given to
    /// StartMonitoring.
    /// </summary>
    private CancellationTokenSource? _monitoring;
    /// <summary>
    /// A TimeProvider.System timestamp, as Tick passes it to GetElapsedTime; plain ticks or clock
    /// times would give wrong ages.
    /// </summary>
    private long? _inventoryRequestedAt;
    /// <summary>
    /// Set by Start, Stop and Delete so that Retry can send the same action again.
    /// </summary>
    private NewDelhiServerAction _lastAction;

    /// <summary>
    /// The deployment's creation steps in the order NewDelhi reports them.
    /// </summary>
    private static readonly (NewDelhiDeploymentStatus Status, string Label, string Details)[] CreationSteps =
    [
        (NewDelhiDeploymentStatus.Queued, "Queued", "The request waits for its turn to deploy."),
        (NewDelhiDeploymentStatus.CreatingInfrastructure, "Creating infrastructure", "The machine, its disk and network are created."),
        (NewDelhiDeploymentStatus.ValidatingCertificate, "Validating certificate", "The certificate for the server address is issued."),
        (NewDelhiDeploymentStatus.ConfiguringDns, "Configuring DNS", "The server address is pointed at the machine."),
        (NewDelhiDeploymentStatus.WaitingForStartup, "Waiting for startup", "NewDelhi starts on the machine and registers."),
    ];

    /// <summary>
    /// RegionName starts as the raw region value until UpdateRegionName finds its display name.
    /// </summary>
    public ServerCardViewModel(NewDelhiServerInfo server, INewDelhiStatusClient statusClient,
        Func<ServerCardViewModel, NewDelhiServerAction, Task> manage)
    {
        Server = server;
        RegionName = server.Region;
        _statusClient = statusClient;
        _manage = manage;
    }

    /// <summary>
    /// Replaced whole by Update; the listed properties all read Server, so they are re-announced
    /// with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart), nameof(CanStop), nameof(CanDelete), nameof(IsCreating), nameof(Steps),
        nameof(CreationProgress), nameof(Subtitle), nameof(LastCreationError), nameof(ServerProvisioningSchedulingLog))]
    public partial NewDelhiServerInfo Server { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Subtitle))]
    public partial string RegionName { get; private set; }

    [ObservableProperty]
    public partial bool IsConnected { get; private set; }

    /// <summary>
    /// Written only through the dispatcher post in StartMonitoring, so bound views see it change on
    /// the UI thread.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RunnersInfo), nameof(ServerProvisioningCpuUsage), nameof(ServerProvisioningCpu),
        nameof(ServerProvisioningRam), nameof(LoadedAccounts), nameof(OpenPositions), nameof(RunningAlgos),
        nameof(IsStale), nameof(ErrorMessage))]
    public partial NewDelhiStatusUpdate? Status { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WatchTowersInfo), nameof(IsStale), nameof(ErrorMessage))]
    public partial TimeSpan? InventoryAge { get; private set; }

    /// <summary>
    /// While true, all three actions are unavailable, preventing a second request during the first.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart), nameof(CanStop), nameof(CanDelete))]
    public partial bool IsSubmitting { get; private set; }

    [ObservableProperty]
    public partial string? ManagementError { get; private set; }

    /// <summary>
    /// A null InstanceState matches neither Stopped nor Running, so Start and Stop stay disabled;
    /// CanDelete, however, is true for null, since only ShuttingDown and Terminated exclude it.
    /// </summary>
    public bool CanStart => !IsSubmitting && Server.InstanceState == NewDelhiInstanceState.Stopped;

    public bool CanStop => !IsSubmitting && Server.InstanceState == NewDelhiInstanceState.Running;

    public bool CanDelete => !IsSubmitting && Server.InstanceState is not (NewDelhiInstanceState.ShuttingDown or NewDelhiInstanceState.Terminated);

    /// <summary>
    /// The deployment is still being created: its status has not yet reached Deployed.
    /// </summary>
    public bool IsCreating => Server.Status < NewDelhiDeploymentStatus.Deployed;

    /// <summary>
    /// Before the deployment reports a step (Registered), no step is confirmed.
    /// </summary>
    public IReadOnlyList<ServerCreationStepViewModel> Steps => CreationSteps
        .Select(step => new ServerCreationStepViewModel(step.Label, step.Details,
            complete: Server.Status > step.Status, current: Server.Status == step.Status,
            unknown: Server.Status == NewDelhiDeploymentStatus.Registered))
        .ToArray();

    /// <summary>
    /// Counts steps whose enum value is below the current status, so it depends on the values'
    /// numeric order; at ValidatingCertificate, with the two earlier steps lower, it reads "2 of 5
    /// steps".
    /// </summary>
    public string CreationProgress => $"{CreationSteps.Count(step => Server.Status > step.Status)} of {CreationSteps.Length} steps";

    /// <summary>
    /// The failure text is shown only while the status is Failed, and is null otherwise.
    /// </summary>
    public string? LastCreationError => Server.Status == NewDelhiDeploymentStatus.Failed ? Server.Failure : null;

    /// <summary>
    /// What the deployment does after creation, while it cleans up or deletes the server.
    /// </summary>
    public string? ServerProvisioningSchedulingLog => Server.Status switch
    {
        NewDelhiDeploymentStatus.CleaningUp => "Cleaning up the server's resources…",
        NewDelhiDeploymentStatus.Deleting => "Deleting the server…",
        _ => null
    };

    /// <summary>
    /// A null instance state is shown as Unknown, e.g. "eu-west · Unknown" before the state is
    /// known.
    /// </summary>
    public string Subtitle => $"{RegionName} · {Server.InstanceState ?? NewDelhiInstanceState.Unknown}";

    /// <summary>
    /// The NewDelhi build the server runs, as its status reports it.
    /// </summary>
    public string RunnersInfo => Status?.Snapshot?.BinaryVersion is { Length: > 0 } version ? $"v{version}" : "";

    /// <summary>
    /// The age is rounded to whole seconds: 4.6 s shows as "checked 5 s ago"; no known request time
    /// gives an empty string.
    /// </summary>
    public string WatchTowersInfo => InventoryAge is { } age ? $"checked {age.TotalSeconds:0} s ago" : "";

    public string ServerProvisioningCpuUsage => Percent(Status?.Snapshot?.ServerCpuPercent);

    public string ServerProvisioningCpu => Percent(Status?.Snapshot?.ProcessCpuPercent);

    /// <summary>
    /// Shows "–" when there is no status or snapshot yet, as the percent and count helpers do.
    /// </summary>
    public string ServerProvisioningRam => Status?.Snapshot?.WorkingSetMiB is { } mib ? $"{mib:0} MiB" : "–";

    public string LoadedAccounts => Count(Status?.Snapshot?.LoadedAccounts);

    public string OpenPositions => Count(Status?.Snapshot?.OpenPositions);

    public string RunningAlgos => Count(Status?.Snapshot?.RunningAlgos);

    /// <summary>
    /// The status monitor failed, or the inventory was not confirmed by the last polls (every five
    /// seconds).
    /// </summary>
    public bool IsStale => Status?.State == NewDelhiStatsConnectionState.Error || InventoryAge is not { TotalSeconds: < 15 };

    /// <summary>
    /// A monitor error takes precedence; a null age gives the "not yet confirmed" text, while an
    /// age of 15 s or more makes IsStale true with no message.
    /// </summary>
    public string? ErrorMessage => Status?.State == NewDelhiStatsConnectionState.Error ? Status.Error
        : InventoryAge is null ? "Status not yet confirmed" : null;

    /// <summary>
    /// "0.#" keeps at most one decimal: 12.34 gives "12.3 %" and 7 gives "7 %".
    /// </summary>
    private static string Percent(decimal? value) => value is { } percent ? $"{percent:0.#} %" : "–";

    private static string Count(int? value) => value?.ToString() ?? "–";

    public void Update(NewDelhiServerInfo server) => Server = server;

    /// <summary>
    /// Falls back to the raw region value when no choice matches it.
    /// </summary>
    public void UpdateRegionName(IEnumerable<NewDelhiRegionChoice> regions) =>
        RegionName = regions.FirstOrDefault(r => r.Region == Server.Region)?.Name ?? Server.Region;

    public void UpdateTradingConnection(IReadOnlyList<TradingServerConnection> trading) =>
        IsConnected = trading.Any(t => t.NewDelhiId == Server.NewDelhiId);

    /// <summary>
    /// Calls Tick at once so the age updates without waiting for the next tick; null clears the
    /// age, making the card stale and "not yet confirmed".
    /// </summary>
    public void SetInventoryFreshness(long? requestedAt)
    {
        _inventoryRequestedAt = requestedAt;
        Tick();
    }

    public void Tick() =>
        InventoryAge = _inventoryRequestedAt is { } requestedAt ? TimeProvider.System.GetElapsedTime(requestedAt) : null;

    public void SetManagementRequest(bool isSubmitting, string? error)
    {
        IsSubmitting = isSubmitting;
        ManagementError = error;
    }

    /// <summary>
    /// A second call while a stream is live returns here, so its owner and token are ignored; once
    /// cancelled, a new stream can start.
    /// </summary>
    public void StartMonitoring(int owner, CancellationToken token)
    {
        if (_monitoring is { IsCancellationRequested: false }) return;

        _monitoring = CancellationTokenSource.CreateLinkedTokenSource(token);
        var target = new NewDelhiStatusTarget(owner, Server.NewDelhiId, Server.Endpoint);
        // The stream task is not awaited; each update is posted to the UI dispatcher and the
        // callback returns at once, without waiting for the post.
        _ = _statusClient.RunAsync(target, update =>
        {
            PlatformServices.Dispatcher.Post(() => Status = update);
            return Task.CompletedTask;
        }, _monitoring.Token);
    }

    /// <summary>
    /// Cancels and releases the stream; calling it again when nothing runs does nothing.
    /// </summary>
    public void StopMonitoring()
    {
        _monitoring?.Cancel();
        _monitoring?.Dispose();
        _monitoring = null;
    }

    /// <summary>
    /// The action is stored before the delegate runs, so Retry repeats it even if the delegate
    /// fails.
    /// </summary>
    [RelayCommand]
    private Task Start() => _manage(this, _lastAction = NewDelhiServerAction.Start);

    [RelayCommand]
    private Task Stop() => _manage(this, _lastAction = NewDelhiServerAction.Stop);

    [RelayCommand]
    private Task Delete() => _manage(this, _lastAction = NewDelhiServerAction.Delete);

    /// <summary>
    /// Sends again the request whose failure <see cref="ManagementError"/> shows.
    /// </summary>
    [RelayCommand]
    private Task Retry() => _manage(this, _lastAction);

    /// <summary>
    /// Disposing only stops the status stream; the card's other state stays as it was.
    /// </summary>
    public void Dispose() => StopMonitoring();
}
