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
    private readonly Func<ServerCardViewModel, NewDelhiServerAction, Task> _manage;
    private CancellationTokenSource? _monitoring;
    private long? _inventoryRequestedAt;

    public ServerCardViewModel(NewDelhiServerInfo server, INewDelhiStatusClient statusClient,
        Func<ServerCardViewModel, NewDelhiServerAction, Task> manage)
    {
        Server = server;
        RegionName = server.Region;
        _statusClient = statusClient;
        _manage = manage;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart), nameof(CanStop), nameof(CanDelete))]
    public partial NewDelhiServerInfo Server { get; private set; }

    [ObservableProperty]
    public partial string RegionName { get; private set; }

    [ObservableProperty]
    public partial bool IsConnected { get; private set; }

    [ObservableProperty]
    public partial NewDelhiStatusUpdate? Status { get; private set; }

    [ObservableProperty]
    public partial TimeSpan? InventoryAge { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart), nameof(CanStop), nameof(CanDelete))]
    public partial bool IsSubmitting { get; private set; }

    [ObservableProperty]
    public partial string? ManagementError { get; private set; }

    public bool CanStart => !IsSubmitting && Server.InstanceState == NewDelhiInstanceState.Stopped;

    public bool CanStop => !IsSubmitting && Server.InstanceState == NewDelhiInstanceState.Running;

    public bool CanDelete => !IsSubmitting && Server.InstanceState is not (NewDelhiInstanceState.ShuttingDown or NewDelhiInstanceState.Terminated);

    public void Update(NewDelhiServerInfo server) => Server = server;

    public void UpdateRegionName(IEnumerable<NewDelhiRegionChoice> regions) =>
        RegionName = regions.FirstOrDefault(r => r.Region == Server.Region)?.Name ?? Server.Region;

    public void UpdateTradingConnection(IReadOnlyList<TradingServerConnection> trading) =>
        IsConnected = trading.Any(t => t.NewDelhiId == Server.NewDelhiId);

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

    public void StartMonitoring(int owner, CancellationToken token)
    {
        if (_monitoring is { IsCancellationRequested: false }) return;

        _monitoring = CancellationTokenSource.CreateLinkedTokenSource(token);
        var target = new NewDelhiStatusTarget(owner, Server.NewDelhiId, Server.Endpoint);
        _ = _statusClient.RunAsync(target, update =>
        {
            PlatformServices.Dispatcher.Post(() => Status = update);
            return Task.CompletedTask;
        }, _monitoring.Token);
    }

    public void StopMonitoring()
    {
        _monitoring?.Cancel();
        _monitoring?.Dispose();
        _monitoring = null;
    }

    [RelayCommand]
    private Task Start() => _manage(this, NewDelhiServerAction.Start);

    [RelayCommand]
    private Task Stop() => _manage(this, NewDelhiServerAction.Stop);

    [RelayCommand]
    private Task Delete() => _manage(this, NewDelhiServerAction.Delete);

    public void Dispose() => StopMonitoring();
}
