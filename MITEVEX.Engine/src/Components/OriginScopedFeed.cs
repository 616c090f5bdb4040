/*
 * Routes items of type T to callbacks grouped by origin scope, local or upstream, chosen by
 * checking each item's node ids against this engine's node id. Publish drops items without a node
 * id and enqueues the rest into a buffer from the buffer manager. The buffer hands each item to
 * PublishBehindBuffer, which calls every subscriber of that item's scope. Subscribe edits the
 * subscriber sets under a semaphore and turns the upstream channel on or off only when upstream
 * subscribers go from none to some or back. Each new subscriber then gets a snapshot drawn from
 * the optional snapshot source and, for upstream, a cache of the latest item per key.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.Components;

public class OriginScopedFeed<T> : IDisposable where T : IHasNodeId
{
	private readonly ILogger _logger;
	private readonly IBufferManager _bufferManager;
	private bool _disposed;
	private readonly SWBuffer<T> _buffer;
	/// <summary>
	/// Created only when a cache key function is given; it keeps the latest upstream item per key,
	/// and items whose key is null are not cached.
	/// </summary>
	private readonly SWConcDictionary<string, T>? _upstreamCache;
	private readonly Func<SWSubscribeType, Task> _subscribeToUpstreamChannel;
	private readonly Func<Task<List<T>>>? _getSnapshot;
	private readonly Func<T, string?>? _getUpstreamCacheKey;
	private readonly SemaphoreSlim _semaphore = new (1, 1);

	private readonly SWConcDictionary<SWOriginScope, ConcurrentHashSet<Func<T, Task>>> _subscribers =
		new ();

	public OriginScopedFeed (Func<SWSubscribeType, Task> subscribeToUpstreamChannel,
		 IBufferManager bufferManager,
		 string bufferName,
		 ILogger logger,
		 Func<Task<List<T>>>? getSnapshot = null,
		 Func<T, string?>? getUpstreamCacheKey = null)
	{
		_subscribeToUpstreamChannel = subscribeToUpstreamChannel;
		_bufferManager = bufferManager;
		_logger = logger;
		_getSnapshot = getSnapshot;
		_getUpstreamCacheKey = getUpstreamCacheKey;
		if (_getUpstreamCacheKey != null)
			_upstreamCache = new SWConcDictionary<string, T>();

		// The buffer calls PublishBehindBuffer for each enqueued item, so callbacks run behind the
		// buffer rather than inside Publish.
		_buffer = _bufferManager.CreateAllItemsBuffer<T>(PublishBehindBuffer, bufferName);
	}

	public async Task<bool> Subscribe (SWSubscribeType subscribeType, Func<T, Task> callback, SWOriginScope originScope)
	{
		bool wasNewSubscription;

		await _semaphore.WaitAsync();
		try
		{
			if (_disposed)
				return false;

			// Comparing before and after detects only the transitions between no upstream
			// subscribers and some, so repeated subscribes don't touch the channel again.
			var hadUpstreamSubscribersBefore = HasUpstreamSubscribers();

			wasNewSubscription = subscribeType == SWSubscribeType.Subscribe
				? AddSubscriber(callback, originScope)
				: RemoveSubscriber(callback, originScope);

			var hasUpstreamSubscribersAfter = HasUpstreamSubscribers();
			if (hasUpstreamSubscribersAfter != hadUpstreamSubscribersBefore)
			{
				// Cleared before resubscribing so the snapshot holds no items from an earlier
				// upstream period; on unsubscribe it is cleared only after the channel call
				// succeeds.
				if (hasUpstreamSubscribersAfter)
					_upstreamCache?.Clear();

				try
				{
					await _subscribeToUpstreamChannel(hasUpstreamSubscribersAfter
						? SWSubscribeType.Subscribe
						: SWSubscribeType.Unsubscribe);
				}
				catch (Exception)
				{
					// Reverts the subscriber change so the sets match the channel state, which
					// didn't change, then rethrows.
					if (subscribeType == SWSubscribeType.Subscribe)
						RemoveSubscriber(callback, originScope);
					else
						AddSubscriber(callback, originScope);
					throw;
				}

				if (!hasUpstreamSubscribersAfter)
					_upstreamCache?.Clear();
			}
		}
		finally
		{
			_semaphore.Release();
		}

		// Runs after the semaphore is released, and only when the callback was actually added;
		// subscribing the same callback twice returns false and sends no second snapshot.
		if (subscribeType == SWSubscribeType.Subscribe && wasNewSubscription)
			await SendSnapshot(callback, originScope);

		return wasNewSubscription;
	}

	public Task Publish (T item)
	{
		if (_disposed)
			return Task.CompletedTask;
		if (!NodeIdHelper.IsStamped(item))
			return LogUnstampedItemDropped();

		return _buffer.Enqueue(item);
	}

	private async Task PublishBehindBuffer (T item)
	{
		if (_disposed)
			return;

		var originScope = GetOriginScope(item);
		if (!_subscribers.TryGetValue(originScope, out var scopeSubscribers))
			return;

		// The cache exists only when _getUpstreamCacheKey was supplied, so the function is present
		// inside this branch, and the cache fills only while upstream subscribers exist.
		if (originScope == SWOriginScope.Upstream && _upstreamCache != null &&
			 !scopeSubscribers.IsEmpty)
		{
			var cacheKey = _getUpstreamCacheKey!(item);
			if (cacheKey != null)
				_upstreamCache[cacheKey] = item;
		}

		foreach (var callback in scopeSubscribers)
		{
			try
			{
				await callback(item);
			}
			catch (Exception ex)
			{
				await _logger.Error(ex);
			}
		}
	}

	private async Task SendSnapshot (Func<T, Task> callback, SWOriginScope originScope)
	{
		if (_disposed)
			return;

		var snapshot = new List<T>();
		if (_getSnapshot != null)
			try
			{
				var localItems = await _getSnapshot();
				if (localItems != null)
					snapshot.AddRange(localItems);
			}
			catch (Exception ex)
			{
				await _logger.Error(ex);
			}

		if (originScope == SWOriginScope.Upstream && _upstreamCache != null)
			snapshot.AddRange(_upstreamCache.ValuesList);

		// Snapshot items are filtered to the requested scope; for example, a local item from
		// _getSnapshot is skipped for an upstream subscriber.
		foreach (var item in snapshot)
		{
			if (!NodeIdHelper.IsStamped(item))
				await LogUnstampedItemDropped();
			else if (GetOriginScope(item) == originScope)
				try
				{
					await callback(item);
				}
				catch (Exception ex)
				{
					await _logger.Error(ex);
				}
		}
	}

	/// <summary>
	/// Any item that IsLocal does not accept counts as upstream.
	/// </summary>
	private static SWOriginScope GetOriginScope (T item) =>
		NodeIdHelper.IsLocal(item.NodeIds, EngineStatics.NodeId)
			? SWOriginScope.Local
			: SWOriginScope.Upstream;

	private Task LogUnstampedItemDropped () =>
		_logger.LogErrorMessageOnce($"A {typeof(T).Name} arrived at feed {_buffer.Name} without a node id, " +
			$"so it could not be routed and was dropped. Please ask a developer to look at this.");

	private bool AddSubscriber (Func<T, Task> callback, SWOriginScope originScope)
	{
		return _subscribers.GetOrAdd(originScope, _ => new ConcurrentHashSet<Func<T, Task>> ()).Add(callback);
	}

	private bool RemoveSubscriber (Func<T, Task> callback, SWOriginScope originScope)
	{
		if (!_subscribers.TryGetValue(originScope, out var scopeSubscribers))
			return false;
		return scopeSubscribers.TryRemove(callback);
	}

	private bool HasUpstreamSubscribers ()
	{
		if (!_subscribers.TryGetValue(SWOriginScope.Upstream, out var scopeSubscribers))
			return false;
		return !scopeSubscribers.IsEmpty;
	}

	/// <summary>
	/// Merges callbacks from all scopes into a set, so a callback subscribed under both scopes
	/// appears once.
	/// </summary>
	public Delegate[] GetSubscriberCallbacks ()
	{
		var callbacks = new HashSet<Delegate>();
		foreach (var scopeSubscribers in _subscribers.ValuesList)
		foreach (var callback in scopeSubscribers)
			callbacks.Add(callback);
		return callbacks.ToArray();
	}

	/// <summary>
	/// After this, Publish and PublishBehindBuffer do nothing and Subscribe returns false, since
	/// each checks _disposed.
	/// </summary>
	public void Dispose ()
	{
		if (_disposed)
			return;
		_disposed = true;

		_subscribers.Clear();
		_upstreamCache?.Clear();
		_bufferManager.DisposeOfBuffer(_buffer);
	}
}
