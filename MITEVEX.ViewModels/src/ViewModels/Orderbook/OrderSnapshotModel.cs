/*
 * Keeps the active orders for one account and symbol, mirrors them into UI collections, and
 * publishes fixed buy/sell snapshots. Activate starts a new generation and seeds the store. Apply
 * and Deactivate take effect only for the generation that Activate returned, and each change they
 * accept raises the version. When built with a scheduler, a timer publishes a snapshot only if the
 * version moved since the last one. All shared state sits behind one gate, and Dispose completes
 * the snapshot stream once no publication is still running.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.Orderbook;

internal static class OrderCollectionProjection
{
	/// <summary>
	/// Reconciles target in place by UniqueId. Items missing from snapshot and repeated ids are
	/// removed, matching items are updated through Update, and new orders are appended as the
	/// object GetDTO returns rather than the snapshot's own instance.
	/// </summary>
	public static void Apply(
		ObservableCollection<SWOrderDTO> target,
		IReadOnlyCollection<SWOrderDTO> snapshot)
	{
		var incomingIds = snapshot.Select(order => order.UniqueId).ToHashSet();
		var seenExistingIds = new HashSet<int>();

		// Walking backwards keeps the indexes still to visit valid after RemoveAt. It also keeps
		// the last occurrence of each id: with ids [5,7,5], index 0 is removed and [7,5] remains.
		for (var index = target.Count - 1; index >= 0; index--)
		{
			var orderId = target[index].UniqueId;
			if (!incomingIds.Contains(orderId) || !seenExistingIds.Add(orderId))
				target.RemoveAt(index);
		}

		// The first pass leaves at most one item per id, so ToDictionary cannot throw on a
		// duplicate key.
		var existing = target.ToDictionary(order => order.UniqueId);
		foreach (var order in snapshot)
		{
			if (existing.TryGetValue(order.UniqueId, out var current))
			{
				current.Update(order);
				continue;
			}

			var owned = order.GetDTO();
			target.Add(owned);
			// Registering the new item means a later repeat of the same id in this snapshot
			// updates it instead of adding a second row.
			existing.Add(owned.UniqueId, owned);
        }
	}
}

/// <summary>
/// Immutable version published by <see cref="OrderSnapshotModel"/>.
/// It preserves the active account and market identity so a subscriber cannot
/// mistake one side of a former market for the state of another market.
/// </summary>
internal sealed record OrderCollectionSnapshot(
	long Generation,
	long Version,
	string? ApiKeyId,
	string? Symbol,
	IReadOnlyList<SWOrderDTO> BuyOrders,
	IReadOnlyList<SWOrderDTO> SellOrders)
{
	/// <summary>
	/// Version 0 matches the initial _version, so PrepareSnapshot returns this instance until the
	/// first change.
	/// </summary>
	public static OrderCollectionSnapshot Empty { get; } =
		new(0, 0, null, null, Array.Empty<SWOrderDTO>(), Array.Empty<SWOrderDTO>());

	/// <summary>
	/// Uses ordinal string equality; a snapshot with null ids matches no non-null arguments.
	/// </summary>
	public bool IsFor(string apiKeyId, string symbol) =>
		ApiKeyId == apiKeyId && Symbol == symbol;
}

/// <summary>
/// Token-free order store for one orderbook data session.
/// All mutation is guarded by a small lock.
/// </summary>
internal sealed class OrderSnapshotModel : IDisposable
{
	/// <summary>
	/// Without a scheduler no timer runs, so Snapshots carries only Empty until disposal; callers
	/// must pull state through PrepareSnapshot.
	/// </summary>
	public OrderSnapshotModel()
	{
	}

	public OrderSnapshotModel(
		global::System.Reactive.Concurrency.IScheduler publicationScheduler,
		TimeSpan publicationInterval)
	{
		ArgumentNullException.ThrowIfNull(publicationScheduler);
		if (publicationInterval <= TimeSpan.Zero)
			throw new ArgumentOutOfRangeException(nameof(publicationInterval));

		// Each tick calls PublishIfChanged, which returns at once when nothing changed; Dispose
		// stops the ticks before marking the model disposed.
		_publicationSubscription = global::System.Reactive.Linq.Observable
			.Interval(publicationInterval, publicationScheduler)
			.Subscribe(_ => PublishIfChanged());
	}

	private readonly object _gate = new();
	private readonly Dictionary<int, SWOrderDTO> _orders = new();
	private readonly BehaviorSubject<OrderCollectionSnapshot> _snapshots =
		new(OrderCollectionSnapshot.Empty);
	private readonly IDisposable? _publicationSubscription;
	private string? _activeApiKeyId;
	private string? _activeSymbol;
	/// <summary>
	/// Session token: callers pass back the value Activate returned, and every Activate or
	/// Deactivate makes older values stale.
	/// </summary>
	private long _generation;
	/// <summary>
	/// Counts accepted changes; it is compared with _publishedVersion and _preparedSnapshot.Version
	/// to skip work.
	/// </summary>
	private long _version;
	private long _publishedVersion;
	private OrderCollectionSnapshot _preparedSnapshot = OrderCollectionSnapshot.Empty;
	/// <summary>
	/// Counts OnNext calls running outside the gate, so Dispose can defer completing the subject
	/// until the last one ends.
	/// </summary>
	private int _publicationsInFlight;
	private bool _disposed;

	public event Action? Changed;

	/// <summary>
	/// Current ordered snapshots. Disposing the model completes this stream.
	/// </summary>
	public IObservable<OrderCollectionSnapshot> Snapshots => _snapshots;

	/// <summary>
	/// Replaces the selection and contents even for the same key and symbol; the new generation
	/// makes notifications aimed at the old one return false. Only active orders matching the
	/// symbol and account, or with no account id, are stored.
	/// </summary>
	public long Activate(
		string apiKeyId,
		string symbol,
		IEnumerable<SWOrderDTO> initialOrders)
	{
		ArgumentException.ThrowIfNullOrEmpty(apiKeyId);
		ArgumentException.ThrowIfNullOrEmpty(symbol);
		ArgumentNullException.ThrowIfNull(initialOrders);

		long generation;
		lock (_gate)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			_generation++;
			_activeApiKeyId = apiKeyId;
			_activeSymbol = symbol;
			_orders.Clear();
			foreach (var order in initialOrders)
			{
				if (MatchesActiveSelection(order) && order.IsActive)
					_orders[order.UniqueId] = Clone(order);
			}
			_version++;
			generation = _generation;
		}

		// Raised outside the gate so handlers do not run while holding it.
		Changed?.Invoke();
		return generation;
	}

	public bool Deactivate(long generation)
	{
		lock (_gate)
		{
			// A stale generation, an existing deactivation or disposal returns false without
			// raising Changed.
			if (_disposed || generation != _generation || _activeApiKeyId is null)
				return false;

			_generation++;
			_activeApiKeyId = null;
			_activeSymbol = null;
			_orders.Clear();
			_version++;
		}

		Changed?.Invoke();
		return true;
    }

    public bool Apply(long generation, SWOrderNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);

        bool changed = false;
        lock (_gate)
        {
            // && binds tighter than ||, so the key check is one alternative: a notification with
            // an empty key id is accepted for any account.
            if (_disposed || generation != _generation || _activeApiKeyId is null ||
                !string.IsNullOrEmpty(notification.ApiKeyUniqueId) &&
                notification.ApiKeyUniqueId != _activeApiKeyId)
            {
                return false;
            }

            foreach (var order in notification.AddedOrUpdated)
            {
                if (!MatchesActiveSelection(order)) continue;

                // An inactive update removes the order; it counts as a change only if the order
                // was stored.
                if (!order.IsActive)
                {
                    changed |= _orders.Remove(order.UniqueId);
                    continue;
                }

                if (!_orders.TryGetValue(order.UniqueId, out var current))
                {
                    _orders[order.UniqueId] = Clone(order);
                    changed = true;
                }
                else if (!object.Equals(current, order))
                {
                    // Update by value. Assigning the notification object would
                    // make the UI adopt and subsequently mutate shared engine state.
                    current.Update(order);
                    changed = true;
                }
            }

            // Deletions run after updates, so an order in both lists ends up removed.
            foreach (var order in notification.Deleted)
            {
                if (!MatchesActiveSelection(order)) continue;
                changed |= _orders.Remove(order.UniqueId);
            }

            // The version rises once per notification, however many orders changed.
            if (changed) _version++;
        }

        if (changed) Changed?.Invoke();
        return changed;
    }

    private bool MatchesActiveSelection(SWOrderDTO order) =>
        string.Equals(order.SymbolSW, _activeSymbol, StringComparison.Ordinal) &&
        (string.IsNullOrEmpty(order.ApiKeyUniqueId) ||
         order.ApiKeyUniqueId == _activeApiKeyId);

    /// <summary>
    /// The snapshot is built under the gate, but OnNext runs outside it so subscribers never
    /// execute while holding the gate.
    /// </summary>
    private void PublishIfChanged()
    {
        OrderCollectionSnapshot snapshot;
        lock (_gate)
        {
            if (_disposed || _publishedVersion == _version)
                return;
            snapshot = PrepareSnapshot();
            // Marked published before OnNext, so a throwing subscriber does not cause the same
            // version to be sent again.
            _publishedVersion = _version;
            _publicationsInFlight++;
        }

        try
        {
            _snapshots.OnNext(snapshot);
        }
        finally
        {
            bool completeSnapshots;
            lock (_gate)
            {
                _publicationsInFlight--;
                // If Dispose ran during OnNext, the last publication to finish completes the
                // stream instead.
                completeSnapshots = _disposed && _publicationsInFlight == 0;
            }
            if (completeSnapshots)
                CompleteSnapshots();
        }
    }

    /// <summary>
    /// Cached per version. Orders are split by side, sorted by ascending UniqueId, and passed
    /// through Clone; orders whose BuySell is neither Buy nor Sell appear in neither list. Returns
    /// Empty once disposed.
    /// </summary>
    public OrderCollectionSnapshot PrepareSnapshot()
    {
        lock (_gate)
        {
            if (_disposed)
                return OrderCollectionSnapshot.Empty;
            if (_preparedSnapshot.Version == _version)
                return _preparedSnapshot;

            _preparedSnapshot = new OrderCollectionSnapshot(
                _generation,
                _version,
                _activeApiKeyId,
                _activeSymbol,
                _orders.Values.Where(order => order.BuySell == BuySell.Buy)
                    .OrderBy(order => order.UniqueId)
                    .Select(Clone)
                    .ToArray(),
                _orders.Values.Where(order => order.BuySell == BuySell.Sell)
                    .OrderBy(order => order.UniqueId)
                    .Select(Clone)
                    .ToArray());
            return _preparedSnapshot;
        }
    }

    private static SWOrderDTO Clone(SWOrderDTO order) =>
        order.GetDTO();



    /// <summary>
    /// A second call returns early; the timer is disposed before the gate is taken.
    /// </summary>
    public void Dispose()
    {
        _publicationSubscription?.Dispose();

        bool completeSnapshots;
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _orders.Clear();
            completeSnapshots = _publicationsInFlight == 0;
        }

        if (completeSnapshots)
            CompleteSnapshots();
    }

    /// <summary>
    /// The subject is disposed even if an observer throws from OnCompleted.
    /// </summary>
    private void CompleteSnapshots()
    {
        try { _snapshots.OnCompleted(); }
        finally { _snapshots.Dispose(); }
    }
}
