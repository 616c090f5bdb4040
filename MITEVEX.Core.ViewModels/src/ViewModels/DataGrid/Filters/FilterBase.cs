namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Filters;

using DynamicData;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;


/// <summary>
/// Base class for data grid filters.
/// </summary>
public abstract class FilterBase : IFilter
{
    private int _freezeCount;
    /// <summary>
    /// Replays the latest notification, so a grid that subscribes late still runs its filter at
    /// once.
    /// </summary>
    private readonly ISubject<Unit> _filterChanged = new ReplaySubject<Unit>(1);

    /// <summary>
    /// Creates a new instance of the <see cref="FilterBase"/> class.
    /// </summary>
    protected FilterBase()
    {
        // Seeds the subject so a Filter subscription evaluates items straight away instead of
        // waiting for the first change.
        _filterChanged.OnNext(Unit.Default);
    }

    /// <summary>
    /// Gets a value indicating whether a filter has been applied.
    /// </summary>
    public abstract bool IsFilterApplied { get; }

    /// <summary>
    /// Appends the current filter to an observable data stream.
    /// </summary>
    /// <typeparam name="TViewModel">The type of items contained in the stream.</typeparam>
    /// <typeparam name="TKey">The type used as the unique identifier for items in the cache.</typeparam>
    /// <param name="stream">An observable sequence of change sets representing modifications to the data cache.</param>
    public virtual void Append<TViewModel, TKey>(IObservable<IChangeSet<TViewModel, TKey>> stream)
    {
    }

    /// <summary>
    /// Listens to changes in the specified item stream and routes them to the filter logic.
    /// </summary>
    /// <typeparam name="TViewModel">The type of items contained in the stream.</typeparam>
    /// <typeparam name="TKey">The type of key used to identify items in the stream.</typeparam>
    /// <param name="stream">An observable sequence of change sets representing modifications to the item collection. Each change set describes
    /// additions, removals, or updates to the contained items.</param>
    /// <returns>An observable sequence of change sets with filtering applied. Only items that match the filter criteria are
    /// included in the resulting sequence.</returns>
    public abstract IObservable<IChangeSet<TViewModel, TKey>> Listen<TViewModel, TKey>(IObservable<IChangeSet<TViewModel, TKey>> stream);

    /// <summary>
    /// Filters the specified observable sequence of change sets based on the current filter criteria.
    /// </summary>
    /// <typeparam name="TViewModel">The type of items contained in the cache.</typeparam>
    /// <typeparam name="TKey">The type of keys used to identify items in the cache.</typeparam>
    /// <param name="stream">An observable sequence of change sets representing modifications to the cache.</param>
    /// <returns>An observable sequence of change sets that includes only items matching the filter criteria.</returns>
    public abstract IObservable<IChangeSet<TViewModel, TKey>> Filter<TViewModel, TKey>(IObservable<IChangeSet<TViewModel, TKey>> stream);

    /// <summary>
    /// Resets the filter to its initial state.
    /// </summary>
    public abstract void Reset();

    /// <summary>
    /// Suspends filter change notifications until disposed.
    /// </summary>
    public IDisposable Edit()
    {
        // Edits may nest and may run on several threads. Each Edit adds to the count, and only the
        // dispose that brings it back to zero sends one notification. For example, two nested
        // edits making five changes produce one refresh.
        Interlocked.Increment(ref _freezeCount);
        return Disposable.Create(this, filter =>
        {
            if (Interlocked.Decrement(ref filter._freezeCount) == 0)
            {
                filter.NotifyFilterChanged();
            }
        });
    }

    /// <summary>
    /// Notifies the data grid that the filter has changed.
    /// </summary>
    protected void NotifyFilterChanged()
    {
        // While any edit is open, changes are not announced; the closing edit sends a single
        // notification for them all.
        if (_freezeCount == 0)
        {
            _filterChanged.OnNext(new Unit());
        }
    }

    /// <summary>
    /// Gets an observable triggered when the filter changes.
    /// </summary>
    public IObservable<Unit> FilterChanged => _filterChanged;

    /// <inheritdoc />
    public virtual void Dispose()
    {
    }
}
