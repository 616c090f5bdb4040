/*
 * Mirrors one socket's status, settings and log into observable properties for a detail view, and
 * passes three toggles and three commands back to the socket. Socket callbacks push into two Rx
 * subjects: status is sampled every 100 ms and log lines are buffered per 100 ms, and both are
 * delivered on the main thread scheduler. The toggle setters skip writes when the socket already
 * holds the value, so copying socket values into the toggles during status updates does not write
 * them back. The constructor hooks the socket's events last, and Dispose tears down the Rx
 * pipelines before unhooking them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI.Binding;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Socket;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.SocketSummary;
using ReactiveUI;

public partial class BosSocketDetailViewModel : ViewModelBase, IDisposable
{
    // Store the original model
    private readonly IBosSocket? _bosSocket;

    [ObservableProperty]
    public partial int TotalSubscriptionsSent { get; private set; }

    [ObservableProperty]
    public partial int SubscriptionsSentCount { get; private set; }

    [ObservableProperty]
    public partial int UnSubscriptionsSentCount { get; private set; }

    // Connection Settings Properties

    [ObservableProperty]
    public partial double AverageMessageDelayOnQueue { get; private set; }

    [ObservableProperty]
    public partial int MaximumMessageProcessDelay { get; private set; }

    [ObservableProperty]
    public partial bool ReconnectOnFailure { get; set; }

    [ObservableProperty]
    public partial bool ShowMessagesInLog { get; set; }

    [ObservableProperty]
    public partial bool DelayMessagesToBuildUpQueue { get; set; }

    /// <summary>
    /// Holds only the millisecond part of the current UTC time (0 to 999), not a full timestamp;
    /// two refreshes that land on the same millisecond value raise no change notification.
    /// </summary>
    [ObservableProperty]
    public partial int OnStatusChanged { get; private set; }

    // Client Connection Properties

    [ObservableProperty]
    public partial ExchangeName Exchange { get; private set; }

    [ObservableProperty]
    public partial ExchangeSite Site { get; private set; }

    [ObservableProperty]
    public partial string? AccountName { get; private set; }

    [ObservableProperty]
    public partial string? Name { get; private set; }

    [ObservableProperty]
    public partial string? Description { get; private set; }

    [ObservableProperty]
    public partial Guid Id { get; private set; }

    [ObservableProperty]
    public partial int NumSubscriptions { get; private set; }

    [ObservableProperty]
    public partial int MessageQueueCount { get; private set; }

    [ObservableProperty]
    public partial int MessagesInLastMinute { get; private set; }

    [ObservableProperty]
    public partial int DataQueueCount { get; private set; }

    [ObservableProperty]
    public partial int DataPacketsInLastMinute { get; private set; }

    [ObservableProperty]
    public partial int ReConnectionCount { get; private set; }

    [ObservableProperty]
    public partial bool IsConnected { get; private set; }

    [ObservableProperty]
    public partial bool IsOpen { get; private set; }

    [ObservableProperty]
    public partial bool IsOnline { get; private set; }

    [ObservableProperty]
    public partial bool IsAuthenticated { get; private set; }

    [ObservableProperty]
    public partial string Feedback { get; private set; } = "";

    public BosSocketSubsciptionGridViewModel Subscriptions { get; }

    private readonly Subject<BosSocketStatusDTO> _statusSubject = new();
    private readonly Subject<string> _feedbackSubject = new();
    private readonly IDisposable _statusSubscription;
    private readonly IDisposable _feedbackSubscription;

    public BosSocketDetailViewModel(IBosSocket bosSocket)
    {
        _bosSocket = bosSocket;

        // Fills the properties once, synchronously, before any pipeline exists. This also sets the
        // three toggles before their WhenAnyValue subscriptions are made.
        UpdateStatus(bosSocket.GetStatusDTO());

        Subscriptions = new BosSocketSubsciptionGridViewModel(bosSocket);

        Subscriptions.DataGrid.WithColumns(BosSocketSubscriptionGridMetaData.Columns.All, BosSocketSubscriptionGridMetaData.Columns.Visible)
            .Configure(x =>
            {
                x.ShowHeader = false;
                x.ShowToolbox = false;
                x.IsRowSmall = true;
                x.IsHeaderSmall = true;
            });

        // Sample keeps only the latest status in each 100 ms window. For example, five statuses
        // arriving within one window produce a single UpdateStatus call with the fifth one, and a
        // window with no status produces no call.
        _statusSubscription = _statusSubject
            .Sample(TimeSpan.FromMilliseconds(100))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(UpdateStatus);

        // Buffer emits a list every 100 ms even when no message arrived; UpdateFeedback then loops
        // over nothing.
        _feedbackSubscription = _feedbackSubject
            .Buffer(TimeSpan.FromMilliseconds(100))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(UpdateFeedback);

        // WhenAnyValue emits the current value at once, so each setter runs at construction with
        // the value UpdateStatus read from the socket, and its equality guard returns early.
        this.WhenAnyValue(x => x.ReconnectOnFailure)
            .Subscribe(SetReconnectOnFailureChanged);

        this.WhenAnyValue(x => x.DelayMessagesToBuildUpQueue)
            .Subscribe(SetDelayToBuildQueue);

        this.WhenAnyValue(x => x.ShowMessagesInLog)
            .Subscribe(SetShowMessagesInLogChanged);

        // Keeps the total as the sum of the two counts. For example, 3 subscriptions and 2
        // unsubscriptions give 5, recomputed whenever either count changes.
        this.WhenAnyValue(x => x.SubscriptionsSentCount, x => x.UnSubscriptionsSentCount)
            .Select(x => x.Property1 + x.Property2)
            .BindTo(this, x => x.TotalSubscriptionsSent);

        Exchange = bosSocket.Exchange;
        Site = bosSocket.Site;
        // A null account name is shown as "-".
        AccountName = bosSocket.AccountName ?? "-";
        Description = bosSocket.Description;
        Name = bosSocket.Name;
        Id = bosSocket.Id;
        // The trailing newline makes later appended log lines start on their own line.
        Feedback = string.Join(Environment.NewLine, bosSocket.GetLatestSocketLogMessages()) + Environment.NewLine;

        // Queues a fresh status into the sampled pipeline, applied on the main thread up to 100 ms
        // later, on top of the direct update above.
        _statusSubject.OnNext(bosSocket.GetStatusDTO());
        // Done last so socket callbacks can only arrive once the subjects and their subscriptions
        // exist.
        SubscribeToEvents(SWSubscribeType.Subscribe);
    }

    private void SetDelayToBuildQueue(bool value)
    {
        if (_bosSocket == null) return;
        // Skips the write when the socket already holds the value, which covers the echo from
        // UpdateStatus and the initial WhenAnyValue emission.
        if (_bosSocket.DelayMessagesToBuildUpQueue == value) return;
        _bosSocket.DelayMessagesToBuildUpQueue = value;
    }

    private void SetReconnectOnFailureChanged(bool value)
    {
        if (_bosSocket == null) return;
        if (_bosSocket.ReconnectOnFailure == value) return;
        _bosSocket.ReconnectOnFailure = value;
    }

    private void SetShowMessagesInLogChanged(bool value)
    {
        if (_bosSocket == null) return;
        if (_bosSocket.ShowMessagesInLog == value) return;
        _bosSocket.ShowMessagesInLog = value;
    }

    private void SetDebugProperties(IBosSocket bosSocket, BosSocketStatusDTO status)
    {
        SubscriptionsSentCount = status.SubscriptionsSentCount;
        UnSubscriptionsSentCount = status.UnSubscriptionsSentCount;
        AverageMessageDelayOnQueue = status.AverageMessageDelayOnQueue;
        // The delay limit and the three toggles are read live from the socket, not from the status
        // object.
        MaximumMessageProcessDelay = bosSocket.MaximumMessageProcessDelay;
        ReconnectOnFailure = bosSocket.ReconnectOnFailure;
        DelayMessagesToBuildUpQueue = bosSocket.DelayMessagesToBuildUpQueue;
        ShowMessagesInLog = bosSocket.ShowMessagesInLog;
        OnStatusChanged = DateTime.UtcNow.Millisecond;
    }

    private void SubscribeToEvents(SWSubscribeType type)
    {
        // The same method both hooks and unhooks the two handlers; type selects which. The
        // handlers are the same instance methods each time, so the unsubscribe call in Dispose
        // matches the subscribe call in the constructor.
        _bosSocket!.SubscribeToSocketLogMessage(type, OnSocketLogMessage);
        _bosSocket.SubscribeToStatusChanged(type, OnSocketStatusChanged);
    }

    private Task OnSocketStatusChanged(BosSocketStatusDTO status)
    {
        // Only queues the status; the real work runs later on the main thread, so the handler
        // returns a completed task.
        _statusSubject.OnNext(status);
        return Task.CompletedTask;
    }

    private Task OnSocketLogMessage(string message)
    {
        _feedbackSubject.OnNext(message);
        return Task.CompletedTask;
    }

    private void UpdateFeedback(IEnumerable<string> messages)
    {
        foreach (var message in messages)
        {
            // Each message adds one line and raises one change notification; Feedback keeps
            // growing for the life of the view model.
            Feedback += message + Environment.NewLine;
        }
    }

    private void UpdateStatus(BosSocketStatusDTO status)
    {
        // A null status is ignored and leaves every property at its last value.
        if (status == null) return;

        var numSubs = status.Subscriptions.Count;
        NumSubscriptions = numSubs;
        MessageQueueCount = status.MessageQueueCount;
        MessagesInLastMinute = status.MessagesInLastMinute;
        DataQueueCount = status.DataQueueCount;
        ReConnectionCount = status.ReConnectionCount;
        IsConnected = status.IsConnected;
        IsOpen = status.IsOpen;
        IsOnline = status.IsOnline;
        IsAuthenticated = status.IsAuthenticated;
        // Runs for both the direct constructor call and the sampled pipeline.
        SetDebugProperties(_bosSocket!, status);
    }

    [RelayCommand]
    private Task Connect()
    {
        // Only exceptions thrown before a task is returned are caught and logged here; a fault
        // inside the returned task is not handled by this catch.
        try
        {
            if (_bosSocket == null) return Task.CompletedTask;

            return _bosSocket.Connect();
        }
        catch (Exception e)
        {
            return Utilities.GlobalServices.Logger.Error(e, nameof(Connect));
        }
    }

    [RelayCommand]
    private Task Disconnect()
    {
        try
        {
            if (_bosSocket == null) return Task.CompletedTask;

            return _bosSocket.Disconnect();
        }
        catch (Exception e)
        {
            return Utilities.GlobalServices.Logger.Error(e, nameof(Disconnect));
        }
    }

    [RelayCommand]
    private Task SendCustomMessage(string? content)
    {
        try
        {
            if (_bosSocket == null) return Task.CompletedTask;

            return _bosSocket.SendManualRequest(content);
        }
        catch (Exception e)
        {
            return Utilities.GlobalServices.Logger.Error(e, nameof(SendCustomMessage));
        }
    }

    public void Dispose()
    {
        // The Rx pipelines are disposed before the socket events are unhooked, so a late callback
        // can still reach a subject but no longer updates properties.
        Subscriptions.Dispose();
        _statusSubscription.Dispose();
        _feedbackSubscription.Dispose();

        // Event unhooking is skipped when there is no socket.
        if (_bosSocket == null) return;
        SubscribeToEvents(SWSubscribeType.Unsubscribe);
    }

    /// <summary>
    /// The binding helper writes TotalSubscriptionsSent through this method because its setter is
    /// private.
    /// </summary>
    internal static void __SWBindingSet_TotalSubscriptionsSent(BosSocketDetailViewModel host, int value)
    {
        host.TotalSubscriptionsSent = value;
    }
}
