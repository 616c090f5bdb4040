using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

/// <summary>
/// Base <see cref="IToolboxAwareFilter"/> that tracks whether the toolbox is open and only
/// refreshes its items while it is. Refresh requests are sampled over the refresh
/// window (default: 5 s) and dropped while the toolbox is closed;
/// <see cref="SetToolboxOpen"/> issues a single <see cref="RequestRefresh"/> when the
/// toolbox opens, which catches up with any changes that happened while it was closed.
/// </summary>
public abstract class ToolboxRefreshFilterViewModelBase : FilterViewModelBase, IToolboxAwareFilter, IDisposable
{
    private readonly IDisposable? _refreshSubscription;

    /// <param name="id">Stable identifier for the filter.</param>
    /// <param name="refreshThrottle">Window over which refresh requests are sampled; default 5 s.</param>
    protected ToolboxRefreshFilterViewModelBase(string id, TimeSpan? refreshThrottle = null)
        : this(id, refreshThrottle, refreshScheduler: null)
    {
    }

    // When a scheduler is given, both the sampling and ObserveOn run on it;
    // otherwise refreshes are observed on RxApp.MainThreadScheduler.
    protected ToolboxRefreshFilterViewModelBase(string id, TimeSpan? refreshThrottle, IScheduler? refreshScheduler) : base(id)
    {
        var throttle = refreshThrottle ?? TimeSpan.FromSeconds(5);
        // Sample emits at most once per window, and only if a request arrived in it: three
        // requests within one 5 s window give a single ApplyLatestItems at the end of that window.
        var throttled = refreshScheduler is null
            ? _refreshRequests.Sample(throttle)
            : _refreshRequests.Sample(throttle, refreshScheduler);

        // The open check runs on the observing scheduler at apply time, so samples that arrive
        // while the toolbox is closed are dropped, not deferred.
        _refreshSubscription = throttled
            .ObserveOn(refreshScheduler ?? RxApp.MainThreadScheduler)
            .Where(_ => IsToolboxOpen)
            .Do(_ => ApplyLatestItems())
            .Subscribe();
    }

    private readonly Subject<Unit> _refreshRequests = new();

    protected bool IsToolboxOpen { get; private set; }

    public void SetToolboxOpen(bool isOpen)
    {
        // A repeated call with the same state does nothing and queues no extra refresh.
        if (IsToolboxOpen == isOpen)
        {
            return;
        }

        IsToolboxOpen = isOpen;
        if (isOpen)
        {
            // This catch-up refresh is also sampled, so it can arrive up to one window after
            // opening.
            RequestRefresh();
        }
    }

    protected abstract void ApplyLatestItems();

    protected void RequestRefresh() => _refreshRequests.OnNext(Unit.Default);

    public virtual void Dispose()
    {
        // The subscription is disposed before the subject it listens to.
        _refreshSubscription?.Dispose();
        _refreshRequests.Dispose();
    }
}
