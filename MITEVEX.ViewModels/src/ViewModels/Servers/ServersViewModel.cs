/*
 * Keeps the signed-in user's server cards in step with a server list that is fetched every five
 * seconds while the view is open and visible, and always puts the add card last. Start and Stop
 * attach to sign-in changes, and SetMonitoringVisible starts or stops polling, so Start must run
 * first. Async work records the owner, the generation and the token when it begins, and checks
 * them again through Current before it applies a result. That way replies that arrive after a
 * sign-in change or a visibility change are dropped. A one-slot semaphore keeps inventory
 * refreshes apart from start, stop and delete requests, and _popup allows only one dialog at a
 * time.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Servers;

public sealed partial class ServersViewModel : ViewModelBase, IDisposable
{
  public const string Header = "Servers";

  private readonly INewDelhiServerManagementClient _client;
  private readonly ICredentialsManager _credentials;
  private readonly ISubWay _subWay;
  private readonly INewDelhiStatusClient _statusClient;
  private readonly NewServerCreation _creation;
  private readonly IWindowDialogService? _dialogs;
  /// <summary>
  /// Used to ask before start, stop or delete. It can be injected so the dialog can be swapped out.
  /// </summary>
  private readonly Func<WindowDialogConfig, Task<DialogResult>> _confirmation;
  /// <summary>
  /// Cards keyed by NewDelhiId. Cards holds these same instances in display order, plus AddCard.
  /// </summary>
  private readonly Dictionary<int, ServerCardViewModel> _cards = [];
  /// <summary>
  /// Only one holder at a time. Refresh skips when the gate is taken, while ManageServer waits for
  /// it.
  /// </summary>
  private readonly SemaphoreSlim _refreshGate = new(1, 1);
  private readonly IUiTimer _ageTimer;
  private NewDelhiServerOptions? _options;
  private CancellationTokenSource? _lifetime;
  /// <summary>
  /// Non-null while any dialog is open, which disables Add and ManageServer. _creationPopup is set
  /// only for the add dialog, so that a completed creation can close it.
  /// </summary>
  private CancellationTokenSource? _popup;
  private CancellationTokenSource? _creationPopup;
  /// <summary>
  /// Bumped whenever monitoring starts, stops or the user changes. Work that began under an older
  /// value throws away its result.
  /// </summary>
  private long _generation;
  private long _ownerRevision;
  /// <summary>
  /// The generation whose server list was last applied, or -1 if none has been. Cards monitor only
  /// while it equals _generation.
  /// </summary>
  private long _inventoryGeneration = -1;
  private bool _open;
  private bool _visible;
  private bool _disposed;
  private int? _owner;

  public ObservableCollection<object> Cards { get; } = [];

  public ServersViewModel(INewDelhiServerManagementClient client,
                          ICredentialsManager credentials,
                          INewDelhiStatusClient statusClient,
                          ISubWay subWay,
                          ILogger? logger = null,
                          IWindowDialogService? dialogs = null,
                          Func<WindowDialogConfig, Task<DialogResult>>? confirmation = null)
  {
    _client = client;
    _credentials = credentials;
    _subWay = subWay;
    _statusClient = statusClient;
    _dialogs = dialogs;
    _confirmation = confirmation ?? (config => (_dialogs ?? Services.DesktopServices.WindowDialogService).ShowAsync(config, true));
    _creation = new NewServerCreation(client, credentials, logger);
    _creation.ServerCreated += ServerCreated;
    AddCard = new AddServerCardViewModel(this);
    Cards.Add(AddCard);
    _ageTimer = PlatformServices.Dispatcher.CreateTimer();
    _ageTimer.Interval = TimeSpan.FromSeconds(1);
    _ageTimer.Tick += Tick;
  }

  public string Description => "Your trading servers";

  public NewServerDialogViewModel CreateNewServerDialog() => new(_client, _credentials, _creation, _options);
  public IReadOnlyCollection<ServerCardViewModel> Servers => _cards.Values;
  public AddServerCardViewModel AddCard { get; }
  [ObservableProperty]
  public partial string? Error { get; private set; }
  [ObservableProperty]
  public partial bool IsLoading { get; private set; }
  /// <summary>
  /// Add is allowed only while the view is shown for a signed-in user and no other dialog is open.
  /// </summary>
  private bool CanAdd => _open && _visible && _owner.HasValue && _popup == null;

  [RelayCommand]
  private Task RefreshAsync() => _lifetime != null ? Refresh(_lifetime.Token, true) : Task.CompletedTask;

  public void Start()
  {
    if (_open || _disposed) return;
    _open = true;
    // Cards are rebuilt only when the user differs, so a Stop/Start pair for the same user keeps
    // them.
    if (_owner != _credentials.SignedInUser?.IxnorenToken)
      ResetOwner();
    _credentials.OnSignedInUserChanged += UserChanged;
  }

  public void SetMonitoringVisible(bool visible)
  {
    if (!_open || _disposed || _visible == visible) return;

    _visible = visible;
    if (visible) BeginMonitoring();
    else StopMonitoring();
    AddCommand.NotifyCanExecuteChanged();
  }

  /// <summary>
  /// Cards are kept, and a later Start with the same user shows them again.
  /// </summary>
  public void Stop()
  {
    _open = false;
    _visible = false;
    _credentials.OnSignedInUserChanged -= UserChanged;
    StopMonitoring();
    _popup?.Cancel();
    AddCommand.NotifyCanExecuteChanged();
  }

  private void BeginMonitoring()
  {
    // Without a user, no lifetime is created, so polling, the age timer and Add all stay off.
    if (!_owner.HasValue)
    {
      Error = "Sign in to manage your servers.";
      return;
    }
    _lifetime = new CancellationTokenSource();
    // Bumping the generation marks anything still running from an earlier session as stale.
    Interlocked.Increment(ref _generation);
    _ageTimer.Start();
    _ = Poll(_lifetime.Token);
  }

  private void StopMonitoring()
  {
    // Resetting _inventoryGeneration to -1 keeps SynchroniseCard from restarting card monitors
    // until a new list arrives under the new generation.
    Interlocked.Increment(ref _generation);
    _inventoryGeneration = -1;
    _lifetime?.Cancel();
    _lifetime?.Dispose();
    _lifetime = null;
    _ageTimer.Stop();
    foreach (var card in Servers)
    {
      card.StopMonitoring();
      card.SetInventoryFreshness(null);
    }
    IsLoading = false;
  }

  public void Dispose()
  {
    if (_disposed) return;
    Stop();
    _disposed = true;
    _ageTimer.Tick -= Tick;
    _creation.ServerCreated -= ServerCreated;
    ClearCards();
  }

  private void UserChanged(object? sender, EventArgs args)
  {
    // Carries on when the user differs or the lifetime was cancelled. A null lifetime with the
    // same user returns here.
    if (_owner == _credentials.SignedInUser?.IxnorenToken && _lifetime?.IsCancellationRequested != true) return;
    // Each change takes a revision, and only the newest posted callback rebuilds.
    var revision = Interlocked.Increment(ref _ownerRevision);
    Interlocked.Increment(ref _generation);
    // Stops in-flight requests at once. The source may already have been disposed, so that
    // exception is ignored.
    try { _lifetime?.Cancel(); }
    catch (ObjectDisposedException) { }
    PlatformServices.Dispatcher.Post(() =>
    {
      if (!_open || _disposed || revision != _ownerRevision) return;
      StopMonitoring();
      ResetOwner();
      if (_visible) BeginMonitoring();
    });
  }

  private void ResetOwner()
  {
    // Also cancels any open dialog and forgets cached options, since they belonged to the previous
    // user.
    _owner = _credentials.SignedInUser?.IxnorenToken;
    ClearCards();
    Cards.Add(AddCard);
    _popup?.Cancel();
    _creation.ResetOwner();
    _options = null;
    Error = null;
    AddCommand.NotifyCanExecuteChanged();
  }

  /// <summary>
  /// True only if the view is still shown, the token is live, the generation is unchanged, and the
  /// captured owner is both the signed-in user and the displayed owner.
  /// </summary>
  private bool Current(int? owner,
                       CancellationToken token,
                       long generation) => _open && _visible && !_disposed &&
                                           !token.IsCancellationRequested &&
                                            generation == _generation &&
                                            owner == _credentials.SignedInUser?.IxnorenToken &&
                                            owner == _owner;

  private void ClearCards()
  {
    foreach (var card in Servers) card.Dispose();
    _cards.Clear();
    Cards.Clear();
  }

  private void UpdateServers(Dictionary<int, NewDelhiServerInfo> serversById)
  {
    // Ids missing from the new list are copied to an array first, because the dictionary is
    // changed while iterating.
    foreach (var id in _cards.Keys.Except(serversById.Keys).ToArray())
    {
      var card = _cards[id];
      _cards.Remove(id);
      card.Dispose();
    }

    foreach (var server in serversById.Values) AddOrUpdateCard(server);
    UpdateCards();
  }

  private void AddOrUpdateCard(NewDelhiServerInfo server)
  {
    if (_cards.TryGetValue(server.NewDelhiId, out var card))
    {
      card.Update(server);
    }
    else
    {
      card = new ServerCardViewModel(server,
                                     _statusClient,
                                     manage: ManageServer);
      _cards.Add(server.NewDelhiId, card);
    }
    SynchroniseCard(card);
  }

  private void UpdateCards()
  {
    // Newest CreatedAt first, with ties broken by the higher id, then AddCard. For example, Cards
    // [A, Add] and ordered [B, A, Add]: B is absent, so it is inserted at 0, and A and Add then
    // already match. If the owner no longer matches, only AddCard stays.
    var ordered = Servers.Where(_ => _owner == _credentials.SignedInUser?.IxnorenToken)
                         .OrderByDescending(card => card.Server.CreatedAt)
                         .ThenByDescending(card => card.Server.NewDelhiId)
                         .Cast<object>()
                         .Append(AddCard)
                         .ToArray();
    for (var index = 0; index < ordered.Length; index++)
    {
      if (index < Cards.Count && ReferenceEquals(Cards[index], ordered[index])) continue;
      var current = Cards.IndexOf(ordered[index]);
      if (current >= 0) Cards.Move(current, index);
      else Cards.Insert(index, ordered[index]);
    }
    while (Cards.Count > ordered.Length) Cards.RemoveAt(Cards.Count - 1);
  }

  private void SynchroniseCard(ServerCardViewModel card)
  {
    card.UpdateRegionName(_options?.Regions ?? []);
    // A card monitors only under a live lifetime, for the current user, and once the list applied
    // belongs to the current generation.
    if (_lifetime == null ||
        _lifetime.IsCancellationRequested ||
        !_owner.HasValue ||
        _owner != _credentials.SignedInUser?.IxnorenToken ||
        _inventoryGeneration != _generation)
    {
      card.StopMonitoring();
      return;
    }

    card.StartMonitoring(_owner.Value, _lifetime.Token);
  }

  private void Tick(object? sender, EventArgs args)
  {
    // Runs every second. It skips work while hidden or not monitoring, and otherwise refreshes
    // trading connections and card ages.
    if (!_visible || _lifetime == null || _lifetime.IsCancellationRequested) return;

    var trading = _subWay.GetConnectedTradingServers();
    foreach (var card in Servers)
    {
      card.UpdateTradingConnection(trading);
      card.Tick();
    }
  }

  [RelayCommand(CanExecute = nameof(CanAdd))]
  private async Task Add()
  {
    if (_lifetime == null || _popup != null) return;

    // The same source serves as both _popup and _creationPopup, so either a dialog close or a
    // finished creation cancels it.
    using var popup = new CancellationTokenSource();
    _creationPopup = popup;
    _popup = popup;
    AddCommand.NotifyCanExecuteChanged();
    NewServerDialogViewModel form;
    form = CreateNewServerDialog();
    form.ChoicesChanged += ChoicesChanged;
    form.Open(popup.Token);
    try
    {
      // Choices are loaded only when nothing is cached.
      if (_options == null) form.LoadChoices(popup.Token);
      await (_dialogs ?? Services.DesktopServices.WindowDialogService).ShowAsync(new WindowDialogConfig
      {
        Title = "Add server",
        Content = form,
        YesText = form.YesText,
        CancelText = form.CancelText,
        InitialSize = new DialogSize(520, 470),
        MinimumSize = new DialogSize(440, 400),
        CanResize = true,
        CancellationToken = popup.Token
      }, true);
    }
    finally
    {
      // The fields are cleared only if they still point at this dialog, because ResetOwner may
      // have moved on.
      popup.Cancel();
      form.Close();
      form.ChoicesChanged -= ChoicesChanged;
      if (ReferenceEquals(_popup, popup)) _popup = null;
      if (ReferenceEquals(_creationPopup, popup)) _creationPopup = null;
      AddCommand.NotifyCanExecuteChanged();
    }
  }

  private async Task Poll(CancellationToken token)
  {
    try
    {
      // Only the first pass reloads choices. Cancelling during the five-second delay ends the loop
      // quietly.
      var first = true;
      while (!token.IsCancellationRequested)
      {
        await Refresh(token, first);
        first = false;
        await Task.Delay(TimeSpan.FromSeconds(5), token);
      }
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested)
    {
    }
  }

  private async Task ManageServer(ServerCardViewModel card, NewDelhiServerAction action)
  {
    // The card must still be the instance stored for its id, and the card's own flag must allow
    // the action.
    if (_lifetime == null ||
        _popup != null ||
        !_cards.TryGetValue(card.Server.NewDelhiId, out var current) ||
        !ReferenceEquals(current, card) ||
        !(action switch
        {
          NewDelhiServerAction.Start => card.CanStart,
          NewDelhiServerAction.Stop => card.CanStop,
          NewDelhiServerAction.Delete => card.CanDelete,
          _ => false
        })) return;

    var owner = _owner;
    var generation = _generation;
    var token = _lifetime.Token;
    if (!Current(owner, token, generation)) return;

    // Linked to the lifetime, so stopping monitoring cancels the confirmation and the request.
    using var popup = CancellationTokenSource.CreateLinkedTokenSource(token);
    _popup = popup;
    AddCommand.NotifyCanExecuteChanged();
    var gateHeld = false;
    var submitted = false;
    card.SetManagementRequest(true, null);
    try
    {
      var name = card.Server.Name;
      var message = action == NewDelhiServerAction.Start
        ? $"Start {name}? NewDelhi will start automatically when the VM boots, using its saved settings and credentials."
        : action == NewDelhiServerAction.Stop
        ? $"Stop {name}? This will stop NewDelhi and any algos, bots or automations running on this server. It will not cancel exchange orders or close positions. The server disk and saved files will be kept."
        : $"Permanently delete {name}? This removes its AWS resources, disk and saved files, server address, and server credentials. This cannot be undone. Its name will be available again after deletion finishes.";
      // Anything but Yes, or stale state after the dialog, ends the method without sending
      // anything.
      if (await _confirmation(new WindowDialogConfig
      {
        Title = $"{action} server",
        Content = new TextMessageViewModel(message, "iconQuestion"),
        YesText = $"{action} server",
        CancelText = "Cancel",
        CancellationToken = popup.Token
      }) != DialogResult.Yes ||
          !Current(owner, token, generation)) return;

      // Waits rather than skips, so the request never overlaps a list being applied.
      await _refreshGate.WaitAsync(popup.Token);
      gateHeld = true;
      if (!Current(owner, token, generation)) return;
      // Set before the call, so any later failure means the outcome is unknown.
      submitted = true;
      // Taken before the call, so freshness reflects the time of the request and not the time of
      // the reply.
      var requestedAt = TimeProvider.System.GetTimestamp();
      var updated = action == NewDelhiServerAction.Start
        ? await _client.Start(card.Server.NewDelhiId, popup.Token)
        : action == NewDelhiServerAction.Stop
        ? await _client.Stop(card.Server.NewDelhiId, popup.Token)
        : await _client.Delete(card.Server.NewDelhiId, popup.Token);
      if (!Current(owner, token, generation)) return;
      if (updated.NewDelhiId != card.Server.NewDelhiId)
        throw new InvalidDataException("The management response did not match its server.");

      AddOrUpdateCard(updated);
      card.SetInventoryFreshness(requestedAt);
    }
    catch (OperationCanceledException) when (popup.IsCancellationRequested)
    {
    }
    catch (Exception ex)
    {
      if (!Current(owner, token, generation)) return;
      // Freshness is cleared after a failure once the request was sent. A failure before sending
      // gets the generic message.
      if (submitted) card.SetInventoryFreshness(null);
      card.SetManagementRequest(false, !submitted
        ? "Could not confirm this request. Try again."
        : ex is HttpRequestException { StatusCode: HttpStatusCode.NotFound }
        ? "This server is no longer available to your account."
        : ex is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }
        ? "Your login cannot manage servers. Sign in again."
        : ex is HttpRequestException { StatusCode: HttpStatusCode.BadRequest }
        ? "The server request was rejected. Refresh before trying again."
        : ex is HttpRequestException { StatusCode: HttpStatusCode.Conflict }
        ? "The server state changed. Refresh before trying again."
        : "The request was not confirmed. Refresh AWS state before trying again.");
    }
    finally
    {
      // The submitting flag is cleared only if the card is still shown for the same user. Any
      // error already set on the card is kept.
      if (gateHeld) _refreshGate.Release();
      popup.Cancel();
      if (ReferenceEquals(_popup, popup)) _popup = null;
      if (!_disposed && owner == _owner &&
          owner == _credentials.SignedInUser?.IxnorenToken &&
          _cards.Values.Contains(card))
        card.SetManagementRequest(false, card.ManagementError);
      AddCommand.NotifyCanExecuteChanged();
      // The gate was released just above, so this refresh can run. It still skips if a poll takes
      // the gate first.
      if (submitted && Current(owner, token, generation)) _ = Refresh(token);
    }
  }

  private async Task Refresh(CancellationToken token, bool refreshChoices = false)
  {
    // Non-blocking: if a poll or a management request holds the gate, this refresh is dropped.
    if (!await _refreshGate.WaitAsync(0, token)) return;
    var owner = _owner;
    var generation = _generation;
    var requestedAt = TimeProvider.System.GetTimestamp();
    if (!Current(owner, token, generation))
    {
      _refreshGate.Release();
      return;
    }
    IsLoading = true;
    try
    {
      if (!owner.HasValue)
      {
        Error = "Sign in to manage your servers.";
        return;
      }

      var servers = await _client.List(token);
      if (!Current(owner, token, generation)) return;

      // Duplicate ids throw here and end up as the generic refresh error.
      var serversById = servers.ToDictionary(server => server.NewDelhiId);
      // Set before UpdateServers so that SynchroniseCard starts monitoring for each card.
      _inventoryGeneration = generation;
      UpdateServers(serversById);
      foreach (var card in Servers)
      {
        card.SetInventoryFreshness(requestedAt);
        // Cards without a state error lose their management error but keep their submitting flag.
        if (card.Server.StateError == null)
          card.SetManagementRequest(card.IsSubmitting, null);
      }
      Tick(null, EventArgs.Empty);
      // A reconciled creation closes the add dialog.
      if (_creation.Reconcile(servers)) _creationPopup?.Cancel();
      Error = null;
      if (refreshChoices || _options == null) await RefreshChoices(owner, token, generation);
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested)
    {
    }
    catch (Exception ex)
    {
      // Failures are logged even when stale. Only current ones change the cards or the error.
      await _creation.LogFailure("Server inventory", ex);
      if (Current(owner, token, generation))
      {
        foreach (var card in Servers) card.SetInventoryFreshness(null);
        Error = ex is HttpRequestException
          { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }
          ? "Your login cannot manage servers. Sign in again."
          : "Could not refresh the server list. The cards may be out of date.";
      }
    }
    finally
    {
      // A stale refresh leaves IsLoading to newer work, but it always releases the gate.
      if (Current(owner, token, generation)) IsLoading = false;
      _refreshGate.Release();
    }
  }

  private async Task RefreshChoices(int? owner, CancellationToken token, long generation)
  {
    try
    {
      var options = await _client.Options(token);
      if (!Current(owner, token, generation)) return;

      _options = options;
      foreach (var card in Servers) card.UpdateRegionName(options.Regions);
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested)
    {
    }
    catch (Exception ex)
    {
      await _creation.LogFailure("Server choices", ex);
      if (Current(owner, token, generation))
        Error = "Could not load the regions for adding a server. Please retry.";
    }
  }

  private void ServerCreated(object? sender, NewDelhiServerInfo server)
  {
    if (_disposed || !_owner.HasValue || _owner != _credentials.SignedInUser?.IxnorenToken) return;
    // Marks the list current, so the new card starts monitoring when it is shown.
    if (_open && _visible) _inventoryGeneration = _generation;
    _creationPopup?.Cancel();
    AddOrUpdateCard(server);
    UpdateCards();
  }

  private void ChoicesChanged(object? sender, EventArgs args)
  {
    if (sender is not NewServerDialogViewModel form) return;

    // Rebuilt from a copy of the form's regions, so later edits to the form do not change the
    // cache.
    _options = new NewDelhiServerOptions([.. form.Regions], form.MaximumNameLength);
    foreach (var card in Servers) card.UpdateRegionName(_options.Regions);
  }
}
