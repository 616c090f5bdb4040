/*
 * Reconciles the exchange object's cached balances, positions and orders against snapshots fetched
 * over REST, and retries getting orders the cache has not yet received. Balance and position
 * reconciliation take the set of keys present in a snapshot and zero the cached entries of the
 * same instrument kind that the snapshot lacks. Order reconciliation queries active cached orders
 * missing from a REST response, plus orders parked in _orderInfoBucket, through caller-supplied
 * delegates, then hands all results to a caller-supplied update delegate.
 * EnsureThisOrderIsAddedToSWOrders waits briefly for an order to appear and otherwise queries it,
 * parking it in the bucket on failure so the next reconciliation pass picks it up.
 */
namespace MITEVEX.Engine.Exchanges;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Engine.Credentials;

public abstract partial class SWExchangeBase : ISWExchange
{
    /// <summary>
    /// Sums the available amounts of cached balances matching kind and currency, skipping entries
    /// whose available amount is null. If nothing matches, Sum returns 0, not null. A null kind
    /// matches only balances whose kind is also null, and currency uses case-sensitive string
    /// equality.
    /// </summary>
    public virtual decimal? GetAvailableBalanceForTransfers(ExchangeInstrumentKind? kind
		, string currency)
	{
		
		return GetBalancesInternal()
			.Where(b => b.ExchangeInstrumentKind == kind 
				&& b.BaseCurrency == currency 
				&& b.BaseCurrency_Available.HasValue)
			.Select(b => b.BaseCurrency_Available.Value)
			.Sum();
	}

    public virtual Task<decimal?> GetAvailableSubAccountBalanceForTransfer(string subAccountName
		, ExchangeInstrumentKind? kind, string currency)
	{
		// An unknown sub-account name yields zero rather than null, so callers cannot tell it
		// apart from an empty balance.
		if (!_subAccounts.TryGetValue(subAccountName, out var subAccount))
			return Task.FromResult((decimal?)decimal.Zero);

		return Task.FromResult((decimal?)subAccount.Balances.Values
			.Where(b => b.ExchangeInstrumentKind == kind 
				&& b.BaseCurrency == currency 
				&& b.BaseCurrency_Available.HasValue)
			.Select(b => b.BaseCurrency_Available.Value)
			.Sum());
	}
	
    /// <summary>
    /// Cached balances of this kind whose currency is absent from coinsInRestResponse are zeroed in
    /// place with SetToZero and stay in _balances. Any exception is logged and swallowed, so
    /// callers always continue.
    /// </summary>
    protected virtual async Task ReconcileBalancesAndRemoveIfNecessary(
		HashSet<string> coinsInRestResponse, ExchangeInstrumentKind exchangeInstrumentKind)
	{
		try
		{
			HashSet<string>? coinsInOurPool = _balances.Values
				?.Where(b => b.ExchangeInstrumentKind == exchangeInstrumentKind)
				?.Select(b => b.BaseCurrency)
				?.ToHashSet();
			// Example: pool {BTC, ETH, USDT} and response {BTC, USDT} give {ETH}, so only the ETH
			// balance is zeroed.
			HashSet<string>? coinsToSetAsZero = coinsInOurPool
				?.Except(coinsInRestResponse)
				?.ToHashSet();
			if (coinsToSetAsZero == null || coinsToSetAsZero.Count == 0)
				return;
			foreach (string c in coinsToSetAsZero)
			{
				// The key is rebuilt from kind and currency, so it must follow the same scheme
				// used when the balance was stored; a coin whose key is not found is skipped.
				string key = GetBalanceKey(exchangeInstrumentKind, c);
				if (_balances.TryGetValue(key, out var balance))
				{
					balance.SetToZero();
				}
			}
		}
		catch (Exception ex)
		{
			await Logger.Error(ex);
		}
	}

	/// <summary>
	/// Compares dictionary keys, not symbols: a cached position of this kind whose key is missing
	/// from the snapshot is zeroed. The callbacks are passed through only so matching feed
	/// subscriptions can be cancelled. Exceptions are logged and swallowed.
	/// </summary>
	protected virtual async Task ReconcilePositionsAndSetToZeroIfNecessary(HashSet<string> positionKeysInSnapshot
		, ExchangeInstrumentKind exchangeInstrumentKind
		, Func<SWPriceDTO, Task>? swPriceCallback = null, Func<SWTradeMetadatumDTO, Task>? swTradeMetadataCallback = null)
	{
		try
		{
			HashSet<string>? positionKeysInOurPool = _positions
				.Where(p => p.Value.ExchangeInstrumentKind == exchangeInstrumentKind)
				?.Select(p => p.Key)
				.ToHashSet();
			if (positionKeysInOurPool == null || positionKeysInOurPool.Count == 0)
				return;
			HashSet<string>? keysForPositionsToSetToZero = positionKeysInOurPool
				?.Except(positionKeysInSnapshot)
				?.ToHashSet();
			if (keysForPositionsToSetToZero == null || keysForPositionsToSetToZero.Count == 0)
				return;
			await SetPositionsToZeroAndUnsubscribeIfNecessary(keysForPositionsToSetToZero, swPriceCallback, swTradeMetadataCallback);
		}
		catch (Exception ex)
		{
			await Logger.Error(ex);
		}
	}

	/// <summary>
	/// Keys with no entry in _positions are skipped. Each found position is zeroed before the
	/// subscription check runs. Unsubscribing therefore depends on the remaining entries, including
	/// the one just zeroed.
	/// </summary>
	protected async Task SetPositionsToZeroAndUnsubscribeIfNecessary(HashSet<string> keysForPositionsToSetToZero
		, Func<SWPriceDTO, Task>? swPriceCallback = null, Func<SWTradeMetadatumDTO, Task>? swTradeMetadataCallback = null)
	{
		foreach (string p in keysForPositionsToSetToZero)
		{
			if (_positions.TryGetValue(p, out var position))
			{
				position.SetToZero();
				
				// Unsubscribing happens only when no open entry in _positions still carries this
				// symbol, and only for the callbacks that were supplied.
				if (_positions.IsEmpty || !_positions.Any(kvp => kvp.Value.SymbolSW == position.SymbolSW && kvp.Value.QuantityExchange != decimal.Zero))
				{
					if (swPriceCallback != null)
						await this.Bob.SubscribeToSWPrices(SWSubscribeType.Unsubscribe, position.SymbolSW, swPriceCallback);
					if (swTradeMetadataCallback != null)
						await this.Bob.SubscribeToSWTradeMetadata(SWSubscribeType.Unsubscribe, position.SymbolSW, swTradeMetadataCallback);
				}
			}
		}
	}
	
	/// <summary>
	/// Runs in three phases: query stale active orders, query bucket entries not yet cached, then
	/// call updateOrdersMethod once and clean up the bucket. Here the query delegate receives only
	/// the order id. A failed query is logged at Info level and does not stop the loop.
	/// </summary>
	protected virtual async Task ReconcileOrdersAndUpdateIfNecessary<T>(HashSet<string> orderIdsInRestResponse
		, List<ExchangeInstrumentKind> exchangeInstrumentKinds
		, Func<string, Task<T>> getOrderDetailMethod
		, Func<List<T>, bool, Task> updateOrdersMethod)
	{
		Exception? ex = null;
		var orderDetails = new List<T>();
		// Only active orders of these kinds, idle for over a minute and absent from the REST
		// response, are candidates.
		var internalOrderIdsRequestedFromExchange = await GetInternalOrderIdsToRequestFromExchange(orderIdsInRestResponse, exchangeInstrumentKinds);
		foreach (string internalOrderId in internalOrderIdsRequestedFromExchange)
		{
			// Orders whose counter has reached _numberOfGeneralOrderRefreshAttemps are never
			// queried again here. With a limit of 3, an order is queried on the passes where its
			// counter reads 0, 1 and 2.
			if (_orders.TryGetValue(internalOrderId, out var order) 
				&& order.NumberOfRefreshAttempts < _numberOfGeneralOrderRefreshAttemps)
			{
				try
				{
					// The counter and timestamp are set before the query, so a failing query still
					// uses up an attempt and also restarts the one-minute wait before the next
					// try.
					order.NumberOfRefreshAttempts = order.NumberOfRefreshAttempts + 1;
					order.LastReconTimeUTC = SWDateTime.UTCNow;
					await Logger.Info($"Order recon process is going to query {this.PrivateExchange.ExchangeName.ToString()} for an order on symbolSW: {order.SymbolSW}");
					T orderDetail = await getOrderDetailMethod.Invoke(internalOrderId);
					orderDetails.Add(orderDetail);
				}
				catch (Exception iex)
				{
					ex = iex;
				}
				if (ex != null)
					await Logger.Info($"Order recon process encountered an exception for an order on {this.PrivateExchange.ExchangeName.ToString()} in symbolSW: {order.SymbolSW}. ex.Message: {ex.Message}");
				// Clearing ex after each order keeps one failure from being logged again for the
				// next order.
				ex = null;
			}
		}
		// Add Order that have finished this part of the process to remove from the bucket to the orderDetails List
		List<SWEnsureOrderAddedInfo> ordersToProcessInOrderInfoBucket = _orderInfoBucket.Values
				.Where(i => exchangeInstrumentKinds.Contains(i.ExchangeInstrumentKind))
				.ToList();
		// ToList copies the matching entries first, so the loop can remove entries from
		// _orderInfoBucket while iterating. Entries already in _orders are dropped; the rest are
		// queried by ExchangeOrderId and their own counter is increased.
		foreach (var order in ordersToProcessInOrderInfoBucket)
		{
			if (_orders.ContainsKey(order.ExchangeOrderId))
			{
				await Logger.Info($"Order on {this.PrivateExchange.ExchangeName.ToString()} for symbolExchange: {order.SymbolExchange} is now in the internal dictionary.");
				_orderInfoBucket.TryRemove(order.ExchangeOrderId, out var _);
			}
			else
			{
				try
				{
					order.NumberOfRefreshAttempts = order.NumberOfRefreshAttempts + 1;
					await Logger.Info($"Order recon process is going to query {this.PrivateExchange.ExchangeName.ToString()} for an order on symbolExchange: {order.SymbolExchange}");
					T orderDetail = await getOrderDetailMethod.Invoke(order.ExchangeOrderId);
					orderDetails.Add(orderDetail);
				}
				catch (Exception iex)
				{
					ex = iex;
				}
				if (ex != null)
					await Logger.Info($"Order recon process encountered an exception for an order on {this.PrivateExchange.ExchangeName.ToString()} in symbolExchange: {order.SymbolExchange}. ex.Message: {ex.Message}");
				ex = null;
			}
		}
		// Internal and bucket results go to a single update call, which is expected to place
		// queried bucket orders into _orders before the second bucket pass checks for them.
		await updateOrdersMethod.Invoke(orderDetails, false);

		//After updating orders we remove orders from the bucket still there.
		ordersToProcessInOrderInfoBucket = _orderInfoBucket.Values
				.Where(i => exchangeInstrumentKinds.Contains(i.ExchangeInstrumentKind))
				.ToList();
		// Second pass: entries now in _orders are removed. Entries whose counter reached
		// _numberOfBucketOrderRefreshAttemps are removed and reported through
		// NotifyOrderReconTriesExceeded. All others stay for the next call. With a limit of 5, an
		// entry is dropped after the pass that makes its fifth query.
		foreach (var order in ordersToProcessInOrderInfoBucket)
		{
			if (_orders.ContainsKey(order.ExchangeOrderId))
			{
				await Logger.Info($"Order on {this.PrivateExchange.ExchangeName.ToString()} for symbolExchange: {order.SymbolExchange} is now in the internal dictionary.");
				_orderInfoBucket.TryRemove(order.ExchangeOrderId, out var _);
			}
			else if (order.NumberOfRefreshAttempts >= _numberOfBucketOrderRefreshAttemps)
			{
				await Logger.Info($"Order on {this.PrivateExchange.ExchangeName.ToString()} for symbolExchange: {order.SymbolExchange} is still not in the internal dictionary. The recon process has exceeded its number of retry attempts for this order.");
				_orderInfoBucket.TryRemove(order.ExchangeOrderId, out var _);
				await NotifyOrderReconTriesExceeded(order.ExchangeOrderId);
			}
		}
	}

	/// <summary>
	/// Same as the overload above, except that the query delegate receives the exchange symbol
	/// followed by the order id.
	/// </summary>
	protected virtual async Task ReconcileOrdersAndUpdateIfNecessary<T>(HashSet<string> orderIdsInRestResponse
		, List<ExchangeInstrumentKind> exchangeInstrumentKinds
		, Func<string, string, Task<T>> getOrderDetailMethod
		, Func<List<T>, bool, Task> updateOrdersMethod)
	{
		Exception? ex = null;
		var orderDetails = new List<T>();
		var internalOrderIdsRequestedFromExchange = await GetInternalOrderIdsToRequestFromExchange(orderIdsInRestResponse, exchangeInstrumentKinds);
		foreach (string internalOrderId in internalOrderIdsRequestedFromExchange)
		{
			if (_orders.TryGetValue(internalOrderId, out var order) 
				&& order.NumberOfRefreshAttempts < _numberOfGeneralOrderRefreshAttemps)
			{
				try
				{
					order.NumberOfRefreshAttempts = order.NumberOfRefreshAttempts + 1;
					order.LastReconTimeUTC = SWDateTime.UTCNow;
					await Logger.Info($"Order recon process is going to query {this.PrivateExchange.ExchangeName.ToString()} for an order on symbolSW: {order.SymbolSW}");
					// The symbol comes from the cached order, while bucket entries below supply
					// their own SymbolExchange.
					T orderDetail = await getOrderDetailMethod.Invoke(order.SymbolExchange, internalOrderId);
					orderDetails.Add(orderDetail);
				}
				catch (Exception iex)
				{
					ex = iex;
				}
				if (ex != null)
					await Logger.Info($"Order recon process encountered an exception for an order on {this.PrivateExchange.ExchangeName.ToString()} in symbolSW: {order.SymbolSW}. ex.Message: {ex.Message}");
				ex = null;
			}
		}
		// Add Order that have finished this part of the process to remove from the bucket to the orderDetails List
		List<SWEnsureOrderAddedInfo> ordersToProcessInOrderInfoBucket = _orderInfoBucket.Values
				.Where(i => exchangeInstrumentKinds.Contains(i.ExchangeInstrumentKind))
				.ToList();
		foreach (var order in ordersToProcessInOrderInfoBucket)
		{
			if (_orders.ContainsKey(order.ExchangeOrderId))
			{
				await Logger.Info($"Order on {this.PrivateExchange.ExchangeName.ToString()} for symbolExchange: {order.SymbolExchange} is now in the internal dictionary.");
				_orderInfoBucket.TryRemove(order.ExchangeOrderId, out var _);
			}
			else
			{
				try
				{
					order.NumberOfRefreshAttempts = order.NumberOfRefreshAttempts + 1;
					await Logger.Info($"Order recon process is going to query {this.PrivateExchange.ExchangeName.ToString()} for an order on symbolExchange: {order.SymbolExchange}");
					T orderDetail = await getOrderDetailMethod.Invoke(order.SymbolExchange, order.ExchangeOrderId);
					orderDetails.Add(orderDetail);
				}
				catch (Exception iex)
				{
					ex = iex;
				}
				if (ex != null)
					await Logger.Info($"Order recon process encountered an exception for an order on {this.PrivateExchange.ExchangeName.ToString()} in symbolExchange: {order.SymbolExchange}. ex.Message: {ex.Message}");
				ex = null;
			}
		}
		await updateOrdersMethod.Invoke(orderDetails, false);

		//After updating orders we remove orders from the bucket still there.
		ordersToProcessInOrderInfoBucket = _orderInfoBucket.Values
				.Where(i => exchangeInstrumentKinds.Contains(i.ExchangeInstrumentKind))
				.ToList();
		foreach (var order in ordersToProcessInOrderInfoBucket)
		{
			if (_orders.ContainsKey(order.ExchangeOrderId))
			{
				await Logger.Info($"Order on {this.PrivateExchange.ExchangeName.ToString()} for symbolExchange: {order.SymbolExchange} is now in the internal dictionary.");
				_orderInfoBucket.TryRemove(order.ExchangeOrderId, out var _);
			}
			else if (order.NumberOfRefreshAttempts >= _numberOfBucketOrderRefreshAttemps)
			{
				await Logger.Info($"Order on {this.PrivateExchange.ExchangeName.ToString()} for symbolExchange: {order.SymbolExchange} is still not in the internal dictionary. The recon process has exceeded its number of retry attempts for this order.");
				_orderInfoBucket.TryRemove(order.ExchangeOrderId, out var _);
				await NotifyOrderReconTriesExceeded(order.ExchangeOrderId);
			}
		}
	}
	
	/// <summary>
	/// Runs synchronously and only wraps its result in a Task. It returns the Id of each active
	/// order of the given kinds last reconciled more than a minute ago, minus the ids in the REST
	/// response. For example, an order reconciled 40 seconds ago is skipped. Order Ids and response
	/// ids must use the same form for Except to remove them.
	/// </summary>
	protected Task<HashSet<string>> GetInternalOrderIdsToRequestFromExchange(HashSet<string> orderIdsInRestResponse, List<ExchangeInstrumentKind> exchangeInstrumentKinds)
	{
		if (_orders == null)
			return Task.FromResult(new HashSet<string>());

		return Task.FromResult(_orders.Values
			.Where(o => o.IsActive() 
				&& exchangeInstrumentKinds.Contains(o.ExchangeInstrumentKind) 
				&& o.LastReconTimeUTC.AddMinutes(1) < SWDateTime.UTCNow)
			.Select(o => o.Id)
			.ToHashSet()
			.Except(orderIdsInRestResponse)
			.ToHashSet());
	}

	protected async Task EnsureThisOrderIsBroughtBackDuringRecon(SWEnsureOrderAddedInfo eoai)
	{
		// A blank id cannot serve as a bucket key, so the entry is logged at Debug level and
		// dropped.
		if (string.IsNullOrWhiteSpace(eoai.ExchangeOrderId))
		{
			await Logger.Debug($@"{this.PrivateExchange.ExchangeName.ToString()} wanted to add an order to buckets for recon, but its orderId was missing. Please send in logs for a developer to write code so this doesn't happen. Orders with failed tradeState should not be put into recon process.");
			return;
		}
		// TryAdd keeps the existing entry and its retry counter if this id is already in the
		// bucket.
		_orderInfoBucket.TryAdd(eoai.ExchangeOrderId, eoai);
	}

	/// <summary>
	/// Polls _orders up to 10 times, waiting a tenth of the exchange's wait time between checks,
	/// then queries the order directly. It returns true if the order appeared or was passed to
	/// orderUpdateMethod. On any exception it logs, parks the order in the bucket and returns
	/// false.
	/// </summary>
	protected virtual async Task<bool> EnsureThisOrderIsAddedToSWOrders<T>(SWEnsureOrderAddedInfo eoai
		, Func<string, Task<T>> orderQueryMethod
		, Func<List<T>, bool, Task> orderUpdateMethod)
	{
		try
		{
			var responseSpeed = (decimal)await _exchangeServicePackage.OnlineMonitor.GetExchangeSpecificWaitTimeMilliseconds(this.Bob.ExchangeName);
			// Example: a wait time of 2000 ms gives 200 ms delays, about 2 seconds across the 10
			// checks. Convert.ToInt32 rounds a fractional result.
			var averageDelayMilliseconds = Convert.ToInt32(responseSpeed / 10m);
			for (int i = 0; i < 10; i++)
			{
				if (_orders.ContainsKey(eoai.ExchangeOrderId))
					return true;
				await Task.Delay(averageDelayMilliseconds);
			}
			T newOrder = await orderQueryMethod.Invoke(eoai.ExchangeOrderId);
			// The order may have arrived while the query was in flight; in that case the update is
			// skipped so it is not applied twice.
			if (_orders.ContainsKey(eoai.ExchangeOrderId))
				return true;
			await orderUpdateMethod.Invoke(new List<T>() { newOrder }, false);
			await Logger.Info($"Ixnoren ensured order with ExchangeOrderId {eoai.ExchangeOrderId} for SymbolExchange {eoai.SymbolExchange} " +
				$"on {this.PrivateExchange.ExchangeName.ToString()} {eoai.ExchangeInstrumentKind.ToString()} was added through the MITEVEX 'EnsureThisOrderIsAdded' mechanism.");
			return true;
		}
		catch (Exception ex)
		{
			await Logger.Error(ex);
			await EnsureThisOrderIsBroughtBackDuringRecon(eoai);
			return false;
		}
	}
	/// <summary>
	/// Same as the overload above, except that the query delegate receives SymbolExchange followed
	/// by ExchangeOrderId.
	/// </summary>
	protected virtual async Task<bool> EnsureThisOrderIsAddedToSWOrders<T>(SWEnsureOrderAddedInfo eoai
		, Func<string, string, Task<T>> orderQueryMethod
		, Func<List<T>, bool, Task> orderUpdateMethod)
	{
		try
		{
			var responseSpeed = (decimal)await _exchangeServicePackage.OnlineMonitor.GetExchangeSpecificWaitTimeMilliseconds(this.Bob.ExchangeName);
			var averageDelayMilliseconds = Convert.ToInt32(responseSpeed / 10m);
			for (int i = 0; i < 10; i++)
			{
				if (_orders.ContainsKey(eoai.ExchangeOrderId))
					return true;
				await Task.Delay(averageDelayMilliseconds);
			}
			T newOrder = await orderQueryMethod.Invoke(eoai.SymbolExchange, eoai.ExchangeOrderId);
			if (_orders.ContainsKey(eoai.ExchangeOrderId))
				return true;
			await orderUpdateMethod.Invoke(new List<T>() { newOrder }, false);
			await Logger.Info($"Ixnoren ensured order with ExchangeOrderId {eoai.ExchangeOrderId} for SymbolExchange {eoai.SymbolExchange} " +
				$"on {this.PrivateExchange.ExchangeName.ToString()} {eoai.ExchangeInstrumentKind.ToString()} was added through the MITEVEX 'EnsureThisOrderIsAdded' mechanism.");
			return true;
		}
		catch (Exception ex)
		{
			await Logger.Error(ex);
			await EnsureThisOrderIsBroughtBackDuringRecon(eoai);
			return false;
		}
	}
}
