/*
 * Keeps the state of toast notifications and drives a lazily created presenter that draws them.
 * Show builds a request from a kind. On the UI dispatcher it either updates the live toast that
 * already carries the same trimmed request id, or creates a new notification that is shown at once
 * or queued in a high or low priority FIFO when the MaxVisible cap is reached. Dismissal has two
 * phases: a visible toast is marked closing and handed to the presenter, and only the presenter's
 * ToastDismissed event drops it from the collections, frees its slot and promotes queued toasts.
 * The collections use no locks; every entry point except SetTimeoutsPaused reaches them through
 * the UI dispatcher.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using MITEVEX.Core.ViewModels.Services.Platform;

namespace MITEVEX.Core.ViewModels.Services.Toasts;

public sealed class ToastService : IToastService
{
    private readonly ToastOptions _options;
    private readonly Func<IToastPresenter> _presenterFactory;
    /// <summary>
    /// Set only for a macOS process running as x64; ShowCore then ignores every request and returns
    /// an empty string.
    /// </summary>
    private readonly bool _isMacIntel = false;
    /// <summary>
    /// Created on first use by EnsurePresenter, so code that runs before any toast was shown sees
    /// null and skips presenter calls.
    /// </summary>
    private IToastPresenter? _presenter;
    /// <summary>
    /// Every toast the service still knows about, whether visible, closing or queued, keyed by its
    /// internal Guid.
    /// </summary>
    private readonly Dictionary<Guid, ToastNotification> _notifications = new();
    /// <summary>
    /// Maps a caller's trimmed request id to the Guid of the toast currently using it; keys are
    /// compared ordinally, so case matters.
    /// </summary>
    private readonly Dictionary<string, Guid> _requestIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Auto-dismiss timers, created only for visible toasts that count toward the limit.
    /// </summary>
    private readonly Dictionary<Guid, ToastTimeoutState> _timeouts = new();
    /// <summary>
    /// FIFO queues for toasts waiting for a free limited slot; the high queue drains first.
    /// </summary>
    private readonly LinkedList<ToastNotification> _pendingHigh = new();
    private readonly LinkedList<ToastNotification> _pendingLow = new();
    /// <summary>
    /// Toasts handed to the presenter, including ones still closing.
    /// </summary>
    private readonly HashSet<Guid> _visible = new();
    /// <summary>
    /// The subset of visible toasts that count toward MaxVisible; its count decides whether
    /// capacity is reached.
    /// </summary>
    private readonly HashSet<Guid> _limitedVisible = new();
    /// <summary>
    /// Toasts asked to close whose removal the presenter has not reported yet; blocks a second
    /// dismissal request and any further updates.
    /// </summary>
    private readonly HashSet<Guid> _closing = new();
    /// <summary>
    /// Closing toasts for which the presenter was asked to keep the slot.
    /// </summary>
    private readonly HashSet<Guid> _slotPreserved = new();
    /// <summary>
    /// The two pause sources are kept apart so that timers resume only when both are false.
    /// </summary>
    private bool _isPointerPaused;
    private bool _isExternalPaused;

    /// <summary>
    /// Detects the macOS x64 case once, falls back to default options when none are given, and
    /// listens for MaxVisible changes.
    /// </summary>
    public ToastService(ILogger logger, ToastOptions options, Func<IToastPresenter> presenterFactory)
    {
        if (OperatingSystem.IsMacOS() is true)
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
            {
                _isMacIntel = true;
                logger.LogWarning("Ixnoren does not support Toast Notifications on Intel based Mac devices. Please contact support if you would like to see this feature added.");
            }
        }
        _options = options ?? new ToastOptions();
        _presenterFactory = presenterFactory ?? throw new ArgumentNullException(nameof(presenterFactory));
        _options.MaxVisibleChanged += OnMaxVisibleChanged;
    }

    public event EventHandler? SettingsRequested;

    /// <summary>
    /// Arguments are checked on the calling thread, so a null content throws there. ShowCore then
    /// runs on the UI thread, and a background caller is blocked until the dispatcher has run it,
    /// so the returned id is already registered. Returns the caller's trimmed id or a generated
    /// one.
    /// </summary>
    public string Show(
        ToastKind kind,
        string content,
        Action<object?>? onClick = null,
        object? state = null,
        string? id = null,
        ToastSeverity? severity = null)
    {
        ArgumentNullException.ThrowIfNull(kind.Name);
        ArgumentNullException.ThrowIfNull(content);
        ToastRequest request = CreateRequest(kind, message: content, onClick: onClick, state: state, id: id, severity: severity);
        if (PlatformServices.Dispatcher.CheckAccess() is true)
        {
            return ShowCore(request);
        }
        else
        {
            Task<string> result = PlatformServices.Dispatcher.InvokeAsync(() => ShowCore(request));
            return result.GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Same as the string overload, except that the object goes into Content instead of Message.
    /// </summary>
    public string Show(
        ToastKind kind,
        object content,
        Action<object?>? onClick = null,
        object? state = null,
        string? id = null,
        ToastSeverity? severity = null)
    {
        ArgumentNullException.ThrowIfNull(kind.Name);
        ArgumentNullException.ThrowIfNull(content);

        ToastRequest request = CreateRequest(kind, content: content, onClick: onClick, state: state, id: id, severity: severity);
        if (PlatformServices.Dispatcher.CheckAccess() is true)
        {
            return ShowCore(request);
        }
        else
        {
            Task<string> result = PlatformServices.Dispatcher.InvokeAsync(() => ShowCore(request));
            return result.GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// A null or whitespace id is ignored. Otherwise the lookup runs later on the UI thread, and an
    /// id that is unknown by then, or already dismissed, does nothing.
    /// </summary>
    public void Dismiss(string id)
    {
        string? requestId = NormalizeRequestId(id);
        if (requestId is null)
        {
            return;
        }

        PlatformServices.Dispatcher.Post(() =>
        {
            if (_requestIds.TryGetValue(requestId, out Guid notificationId) is false)
            {
                return;
            }

            DismissNotification(notificationId, requestId);
        });
    }

    /// <summary>
    /// Changes only the severity of a toast. Unlike an update through Show, the value is applied as
    /// given, so passing null clears the severity instead of keeping the old one.
    /// </summary>
    public void UpdateSeverity(string id, ToastSeverity? severity)
    {
        string? requestId = NormalizeRequestId(id);
        if (requestId is null)
        {
            return;
        }

        PlatformServices.Dispatcher.Post(() =>
        {
            // Queued toasts can be updated too; only closing or unknown ones are skipped.
            if (_requestIds.TryGetValue(requestId, out Guid notificationId) is false ||
                _notifications.TryGetValue(notificationId, out ToastNotification? notification) is false ||
                _closing.Contains(notificationId) is true)
            {
                return;
            }

            // An equal severity returns early, so the timer is not restarted and the presenter
            // does not animate a glow.
            if (notification.Request.Severity == severity)
            {
                return;
            }

            UpdateExistingNotification(notification, notification.Request with { Severity = severity }, resolveRequest: false);
        });
    }

    /// <summary>
    /// Drops all local state at once instead of closing toasts one by one; ToastDismissed events
    /// raised afterwards find nothing in _notifications and return early.
    /// </summary>
    public void DismissAll()
    {
        PlatformServices.Dispatcher.Post(() =>
        {
            // Timers are disposed before the map is cleared, so none can tick and dismiss after
            // the reset.
            foreach (ToastTimeoutState timeout in _timeouts.Values)
            {
                timeout.Dispose();
            }

            _timeouts.Clear();
            _pendingHigh.Clear();
            _pendingLow.Clear();
            _visible.Clear();
            _closing.Clear();
            _limitedVisible.Clear();
            _notifications.Clear();
            _requestIds.Clear();
            _slotPreserved.Clear();
            _presenter?.DismissAll();
            RefreshQueueStatus();
        });
    }

    /// <summary>
    /// Writes the bottom-right placement into the options and creates the presenter if needed, so
    /// that it resets as well.
    /// </summary>
    public void ResetPlacement()
    {
        PlatformServices.Dispatcher.Post(() =>
        {
            _options.Placement = ToastPlacement.BottomRight;
            EnsurePresenter().ResetPlacement();
        });
    }

    /// <summary>
    /// Sets only the external pause source; pointer pause is tracked separately, and either one
    /// keeps timers paused.
    /// </summary>
    public void SetTimeoutsPaused(bool paused) => SetExternalPaused(paused);

    /// <summary>
    /// The order of steps matters: the macOS x64 check, validation, do-not-disturb suppression, an
    /// in-place update by request id, and only then a new notification. A suppressed request is
    /// never tracked, so a later Dismiss or UpdateSeverity with its id does nothing. The returned
    /// id is not null because CreateRequest always fills one.
    /// </summary>
    private string ShowCore(ToastRequest request)
    {
        if(_isMacIntel)
        {
            // toasts are not supported on Intel Macs, so the request is ignored
            return string.Empty;            
        }

        ValidateRequest(request);
        if (this.ShouldSuppress(request))
        {
            return NormalizeRequestId(request.Id)!;
        }

        string? requestId = NormalizeRequestId(request.Id);
        // If the toast behind this id is closing, the update fails and a new toast is created;
        // TrackRequestId then points the id at the new Guid.
        if (requestId is not null && TryUpdateExistingNotification(requestId, request, out _))
        {
            return requestId;
        }

        // The internal Guid is separate from the caller's id, so an id can move from a closing
        // toast to a new one.
        Guid id = Guid.NewGuid();
        TimeSpan? duration = ResolveDuration(request);
        ToastNotification notification = new(id, request, duration);
        _notifications[id] = notification;
        TrackRequestId(notification);
        ShowOrQueue(notification);

        return requestId!;
    }

    /// <summary>
    /// With do-not-disturb on, only High priority requests get through; every other request is
    /// dropped, not queued.
    /// </summary>
    private bool ShouldSuppress(ToastRequest request)
    {
        return _options.DoNotDisturbEnabled is true && request.Priority is not ToastPriority.High;
    }

    /// <summary>
    /// Title, priority, default duration and action text all come from the normalized kind; the
    /// caller supplies only the body, click handler, state, id and severity. A missing or blank id
    /// gets a new Guid string in the hyphenated "D" format, so every request carries an id.
    /// </summary>
    private static ToastRequest CreateRequest(
        ToastKind kind,
        string? message = null,
        object? content = null,
        Action<object?>? onClick = null,
        object? state = null,
        string? id = null,
        ToastSeverity? severity = null)
    {
        string requestId = NormalizeRequestId(id) ?? Guid.NewGuid().ToString("D");
        ToastKind normalized = ToastKinds.Normalize(kind);
        return new ToastRequest
        {
            Id = requestId,
            Kind = normalized,
            Priority = normalized.Priority,
            Title = normalized.Name,
            Message = message,
            Content = content,
            Duration = normalized.Timeout,
            Severity = severity,
            ActionText = normalized.ActionText,
            OnClick = onClick,
            State = state
        };
    }

    private static void ValidateRequest(ToastRequest request)
    {
        if (request.Message is null && request.Content is null)
        {
            throw new ArgumentException("A toast request must define either Message or Content.", nameof(request));
        }
    }

    /// <summary>
    /// Stops the timer first, so a tick cannot dismiss the same toast again. A visible toast is
    /// only marked closing and handed to the presenter, and OnToastDismissed does the cleanup once
    /// the presenter reports it. A queued toast is removed at once, since the presenter never saw
    /// it. A toast already closing returns at the Add check, so repeated dismissals send one
    /// request to the presenter.
    /// </summary>
    private void DismissNotification(Guid notificationId, string? requestId = null)
    {
        if (_timeouts.Remove(notificationId, out ToastTimeoutState? timeout))
        {
            timeout.Dispose();
        }

        if (_notifications.TryGetValue(notificationId, out ToastNotification? notification) is false)
        {
            return;
        }

        if (_visible.Contains(notificationId) is true)
        {
            if (_closing.Add(notificationId) is false)
            {
                return;
            }

            bool preserveSlot = ShouldPreserveSlot(notification);
            if (preserveSlot)
            {
                _slotPreserved.Add(notificationId);
            }

            // _presenter is set whenever a toast is visible, because ShowNotification creates it
            // before adding to _visible.
            _presenter?.Dismiss(notificationId, preserveSlot);
        }
        else if (TryRemovePending(notificationId) is true)
        {
            _notifications.Remove(notificationId);
            UntrackRequestId(notification);
            RefreshQueueStatus();
        }
    }

    /// <summary>
    /// A null duration means the toast stays until dismissed. When a pause is active, the timer is
    /// created paused: Pause returns at once because the timer never ran, so Remaining keeps the
    /// full duration and the next Resume starts it.
    /// </summary>
    private void ScheduleTimeout(ToastNotification notification)
    {
        if (notification.Duration is not { } duration)
        {
            return;
        }

        // The callback runs DismissNotification, which removes and disposes this timeout itself.
        ToastTimeoutState timeout = new(duration, () => DismissNotification(notification.Id, notification.Request.Id));
        _timeouts[notification.Id] = timeout;
        if (_isPointerPaused is true || _isExternalPaused is true)
        {
            timeout.Pause();
        }
        else
        {
            timeout.Start();
        }
    }

    /// <summary>
    /// Toasts that do not count toward the limit are shown even at capacity.
    /// </summary>
    private void ShowOrQueue(ToastNotification notification)
    {
        if (notification.CountsTowardLimit && this.IsLimitedCapacityReached() is true)
        {
            this.EnqueuePending(notification);
            this.RefreshQueueStatus();
        }
        else
        {
            this.ShowNotification(notification);
        }
    }

    /// <summary>
    /// Only limited toasts get an auto-dismiss timer; the others stay until closed.
    /// </summary>
    private void ShowNotification(ToastNotification notification)
    {
        this.EnsurePresenter().Add(notification);
        _visible.Add(notification.Id);
        if (notification.CountsTowardLimit is true)
        {
            _limitedVisible.Add(notification.Id);
            ScheduleTimeout(notification);
        }

        RefreshQueueStatus();
    }

    /// <summary>
    /// Returns false for an unknown id, a Guid no longer in _notifications, or a closing toast, and
    /// the caller then creates a new toast.
    /// </summary>
    private bool TryUpdateExistingNotification(string requestId, ToastRequest request, out Guid existingId)
    {
        existingId = Guid.Empty;
        if (_requestIds.TryGetValue(requestId, out Guid notificationId) is false)
        {
            return false;
        }

        if (_notifications.TryGetValue(notificationId, out ToastNotification? notification) is false)
        {
            return false;
        }

        if (_closing.Contains(notificationId) is true)
        {
            return false;
        }

        existingId = notificationId;
        UpdateExistingNotification(notification, request);
        return true;
    }

    private void UpdateExistingNotification(ToastNotification notification, ToastRequest request)
    {
        UpdateExistingNotification(notification, request, resolveRequest: true);
    }

    /// <summary>
    /// Visibility, queue membership, limit counting and the old request id are read before Update,
    /// because the new request may change all of them. For example, a visible limited toast updated
    /// to a kind that does not count leaves _limitedVisible and lets the next queued toast in. A
    /// queued toast is taken out and passed through ShowOrQueue again, which shows it if a slot is
    /// free or puts it at the back of the queue for its new priority. The old timer is always
    /// discarded, and a new one starts only for a visible limited toast.
    /// </summary>
    private void UpdateExistingNotification(ToastNotification notification, ToastRequest request, bool resolveRequest)
    {
        if (resolveRequest)
        {
            request = ResolveUpdatedRequest(notification, request);
        }

        bool isVisible = _visible.Contains(notification.Id);
        bool wasPending = isVisible is false && TryRemovePending(notification.Id);
        bool countedTowardLimit = notification.CountsTowardLimit;
        string? previousRequestId = NormalizeRequestId(notification.Request.Id);

        ResetTimeout(notification.Id);
        notification.Update(request, ResolveDuration(request));
        UpdateTrackedRequestId(previousRequestId, NormalizeRequestId(request.Id), notification.Id);
        if (isVisible is true)
        {
            if (countedTowardLimit is true && notification.CountsTowardLimit is false)
            {
                _limitedVisible.Remove(notification.Id);
                this.ShowQueuedToasts();
            }
            else if (countedTowardLimit is false && notification.CountsTowardLimit is true)
            {
                _limitedVisible.Add(notification.Id);
            }

            if (notification.CountsTowardLimit is true)
            {
                ScheduleTimeout(notification);
            }

            _presenter?.Update(notification, animateGlow: true);
            RefreshQueueStatus();
        }
        else if (wasPending is true)
        {
            ShowOrQueue(notification);
        }
    }

    private static ToastRequest ResolveUpdatedRequest(ToastNotification notification, ToastRequest request)
    {
        // Severity is optional on update: null means "inherit the existing severity".
        // All other knobs - kind, priority, duration, content - take the caller's value.
        return request.Severity is not null
            ? request
            : request with { Severity = notification.Request.Severity };
    }

    /// <summary>
    /// Moves queued toasts onto the screen, high priority first, until the cap is reached or both
    /// queues are empty; with MaxVisible at zero or less, every queued toast is shown.
    /// </summary>
    private void ShowQueuedToasts()
    {
        while (this.IsLimitedCapacityReached() is false &&
               TryDequeuePending(out ToastNotification? notification) is true)
        {
            ShowNotification(notification);
        }
    }

    private bool TryRemovePending(Guid id)
    {
        return TryRemovePending(_pendingHigh, id) || TryRemovePending(_pendingLow, id);
    }

    private void EnqueuePending(ToastNotification notification)
    {
        // Only High priority goes to the high queue; every other priority shares the low queue.
        LinkedList<ToastNotification> queue = notification.Request.Priority is ToastPriority.High ? _pendingHigh : _pendingLow;
        queue.AddLast(notification);
    }

    private bool TryDequeuePending(out ToastNotification? notification)
    {
        if (_pendingHigh.First is not null)
        {
            notification = _pendingHigh.First.Value;
            _pendingHigh.RemoveFirst();
            return true;
        }

        if (_pendingLow.First is not null)
        {
            notification = _pendingLow.First.Value;
            _pendingLow.RemoveFirst();
            return true;
        }

        notification = null;
        return false;
    }

    private static bool TryRemovePending(LinkedList<ToastNotification> queue, Guid id)
    {
        for (LinkedListNode<ToastNotification>? node = queue.First; node is not null; node = node.Next)
        {
            if (node.Value.Id == id)
            {
                queue.Remove(node);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A MaxVisible of zero or less means no cap. Closing toasts still count until the presenter
    /// reports them gone, so with MaxVisible 3 and 3 limited toasts visible, one of them closing,
    /// capacity is still reached.
    /// </summary>
    private bool IsLimitedCapacityReached() => _options.MaxVisible > 0 && _limitedVisible.Count >= _options.MaxVisible;

    /// <summary>
    /// Keeps a closing toast's slot only while more toasts are queued than slots already kept.
    /// Example with MaxVisible 3, 3 limited visible, 2 queued and none kept: 2 &gt; 0 and 3 - (0 +
    /// 1) = 2 &lt; 3, so the slot is kept. A second dismissal gives 2 &gt; 1 and 3 - (1 + 1) = 1
    /// &lt; 3, so it is kept again. A third finds 2 &lt;= 2 and returns false.
    /// </summary>
    private bool ShouldPreserveSlot(ToastNotification notification)
    {
        if (notification.CountsTowardLimit is false || this.PendingCount <= _slotPreserved.Count)
        {
            return false;
        }

        const int dismissedToastCount = 1;
        return _limitedVisible.Count - (_slotPreserved.Count + dismissedToastCount) < _options.MaxVisible;
    }

    private int PendingCount => _pendingHigh.Count + _pendingLow.Count;

    /// <summary>
    /// A null result means no auto-dismiss. A toast that requires interaction never times out, and
    /// an explicit zero or negative duration also means none rather than the default. Only a
    /// missing duration falls back to DefaultDuration. For example, 0 seconds gives null and 4
    /// seconds gives 4 seconds.
    /// </summary>
    private TimeSpan? ResolveDuration(ToastRequest request)
    {
        if (request.RequiresInteraction is true)
        {
            return null;
        }

        if (request.Duration is not null)
        {
            TimeSpan duration = request.Duration.Value;
            return duration > TimeSpan.Zero ? duration : null;
        }

        return _options.DefaultDuration;
    }

    /// <summary>
    /// Creates the presenter on first need and wires its events once, since the subscriptions run
    /// only on that first call. Presenter events are handled directly without posting to the
    /// dispatcher, except DismissAllRequested, which goes through DismissAll and so posts.
    /// </summary>
    private IToastPresenter EnsurePresenter()
    {
        if (_presenter is not null)
        {
            return _presenter;
        }

        _presenter = _presenterFactory();
        _presenter.PointerPauseChanged += (_, isPaused) => SetPointerPaused(isPaused);
        _presenter.ToastDismissed += (_, id) => OnToastDismissed(id);
        _presenter.ToastClicked += (_, id) => OnToastClicked(id);
        _presenter.DismissAllRequested += (_, _) => DismissAll();
        _presenter.DismissRequested += (_, id) => DismissNotification(id);
        _presenter.SettingsRequested += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);
        return _presenter;
    }

    /// <summary>
    /// Apart from DismissAll, the only place a visible toast leaves _notifications. Request id
    /// tracking is dropped only if the id still points at this Guid, so a newer toast reusing the
    /// id keeps it. A toast that was never visible stops here; otherwise its limited slot is freed
    /// and queued toasts move up.
    /// </summary>
    private void OnToastDismissed(Guid id)
    {
        if (_notifications.Remove(id, out ToastNotification? notification) is false)
        {
            return;
        }

        UntrackRequestId(notification);
        _closing.Remove(id);
        _slotPreserved.Remove(id);
        if (_visible.Remove(id) is false)
        {
            return;
        }

        if (notification.CountsTowardLimit is true)
        {
            _limitedVisible.Remove(id);
        }

        this.ShowQueuedToasts();
        this.RefreshQueueStatus();
    }

    private void OnToastClicked(Guid id)
    {
        if (_notifications.TryGetValue(id, out ToastNotification? notification) is true)
        {
            // The caller's click handler runs with its state before the toast is dismissed.
            notification.Request.OnClick?.Invoke(notification.Request.State);
            DismissNotification(id, notification.Request.Id);
        }
    }

    private void RefreshQueueStatus()
    {
        // Passes the visible count, closing toasts included, and the total of visible plus queued
        // toasts.
        _presenter?.UpdateQueueStatus(_visible.Count, _visible.Count + this.PendingCount);
    }

    private void OnMaxVisibleChanged(object? sender, int maxVisible)
    {
        // Marshals to the UI dispatcher, like the public entry points, before touching the
        // collections.
        PlatformServices.Dispatcher.Post(() => this.ReconcileVisibleLimit(maxVisible));
    }

    /// <summary>
    /// With room to spare, it promotes queued toasts. With too many limited toasts, it dismisses
    /// the newest by CreatedAt, skipping ones already closing. A value below 1 is treated as 1
    /// here. For example, 5 limited visible toasts and a new maximum of 3 give an overflow of 2, so
    /// the two most recent are dismissed.
    /// </summary>
    private void ReconcileVisibleLimit(int maxVisible)
    {
        if (maxVisible < 1)
        {
            maxVisible = 1;
        }

        int overflow = _limitedVisible.Count - maxVisible;
        if (overflow <= 0)
        {
            this.ShowQueuedToasts();
            this.RefreshQueueStatus();
            return;
        }

        // ToArray takes the ids before any dismissal runs, so changes made to the dictionaries
        // during the loop cannot disturb the enumeration.
        foreach (Guid id in _notifications.Values
            .Where(notification => notification.CountsTowardLimit is true && _visible.Contains(notification.Id) is true && _closing.Contains(notification.Id) is false)
            .OrderByDescending(notification => notification.CreatedAt)
            .Take(overflow)
            .Select(notification => notification.Id)
            .ToArray())
        {
            DismissNotification(id);
        }

        this.RefreshQueueStatus();
    }

    private void ResetTimeout(Guid id)
    {
        // Disposing sets the flag the tick handler checks, so a tick that arrives afterwards does
        // not fire the callback.
        if (_timeouts.Remove(id, out ToastTimeoutState? timeout))
        {
            timeout.Dispose();
        }
    }

    private void SetExternalPaused(bool paused)
    {
        if (_isExternalPaused == paused)
        {
            return;
        }

        _isExternalPaused = paused;
        ApplyPauseState();
    }

    private void SetPointerPaused(bool isPaused)
    {
        if (_isPointerPaused == isPaused)
        {
            return;
        }

        _isPointerPaused = isPaused;
        ApplyPauseState();
    }

    /// <summary>
    /// Applies the combined state to every timer. Pause on a stopped timer and Resume on a running
    /// one do nothing, so repeated calls leave timers as they are.
    /// </summary>
    private void ApplyPauseState()
    {
        bool paused = _isPointerPaused || _isExternalPaused;
        foreach (ToastTimeoutState timeout in _timeouts.Values)
        {
            if (paused is true)
            {
                timeout.Pause();
            }
            else
            {
                timeout.Resume();
            }
        }
    }

    private void TrackRequestId(ToastNotification notification)
    {
        // Blank ids are not tracked; an id already in the map is overwritten with the new Guid.
        if (NormalizeRequestId(notification.Request.Id) is { } requestId)
        {
            _requestIds[requestId] = notification.Id;
        }
    }

    private void UntrackRequestId(ToastNotification notification)
    {
        RemoveTrackedRequestId(NormalizeRequestId(notification.Request.Id), notification.Id);
    }

    /// <summary>
    /// Moves the mapping when an update changes the request id; the old entry goes only if it still
    /// points at this notification.
    /// </summary>
    private void UpdateTrackedRequestId(string? previousRequestId, string? nextRequestId, Guid notificationId)
    {
        RemoveTrackedRequestId(previousRequestId, notificationId);
        if (nextRequestId is not null)
        {
            _requestIds[nextRequestId] = notificationId;
        }
    }

    /// <summary>
    /// The Guid check stops an older toast that finishes closing from removing a mapping that a
    /// newer toast has taken over.
    /// </summary>
    private void RemoveTrackedRequestId(string? requestId, Guid notificationId)
    {
        if (requestId is not null &&
            _requestIds.TryGetValue(requestId, out Guid trackedId) is true &&
            trackedId == notificationId)
        {
            _requestIds.Remove(requestId);
        }
    }

    /// <summary>
    /// Null, empty and whitespace ids count as none; others are trimmed, so " a " and "a" match.
    /// </summary>
    private static string? NormalizeRequestId(string? requestId)
    {
        return string.IsNullOrWhiteSpace(requestId) ? null : requestId.Trim();
    }

    /// <summary>
    /// One-shot, pausable countdown on a dispatcher timer. Remaining holds the time left: Pause
    /// subtracts the wall-clock time since the last Start, and Resume restarts the timer with what
    /// is left. For example, 5 seconds paused after 2 leaves 3, and resuming sets a 3 second
    /// interval.
    /// </summary>
    private sealed class ToastTimeoutState : IDisposable
    {
        private readonly Action _elapsed;
        private readonly IUiTimer _timer;
        private DateTimeOffset _startedAt;
        private bool _disposed;

        public ToastTimeoutState(TimeSpan duration, Action elapsed)
        {
            this.Remaining = duration;
            _elapsed = elapsed;
            _timer = PlatformServices.Dispatcher.CreateTimer();
            // The tick stops the timer first so it fires once, and a disposed state skips the
            // callback.
            _timer.Tick += (_, _) =>
            {
                _timer.Stop();
                if (_disposed is false)
                {
                    _elapsed();
                }
            };
        }

        public TimeSpan Remaining { get; private set; }

        public bool IsRunning => _timer.IsEnabled;

        public void Start()
        {
            // When no time is left, the callback fires at once instead of starting a zero-interval
            // timer.
            if (_disposed is true || this.Remaining <= TimeSpan.Zero)
            {
                _elapsed();
                return;
            }

            // Recorded at each start, so Pause measures from the latest resume.
            _startedAt = DateTimeOffset.UtcNow;
            _timer.Interval = this.Remaining;
            _timer.Start();
        }

        public void Pause()
        {
            if (_disposed is true || this.IsRunning is false)
            {
                return;
            }

            this.Remaining -= DateTimeOffset.UtcNow - _startedAt;
            // Clamped so a late pause does not leave a negative remaining time; the next Resume
            // then fires the callback at once.
            if (this.Remaining < TimeSpan.Zero)
            {
                this.Remaining = TimeSpan.Zero;
            }

            _timer.Stop();
        }

        public void Resume()
        {
            if (_disposed is true || this.IsRunning is true)
            {
                return;
            }

            this.Start();
        }

        public void Dispose()
        {
            _disposed = true;
            _timer.Stop();
        }
    }
}
