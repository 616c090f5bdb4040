/*
 * Keeps one wallet's Zerion holdings cached and pushes them to subscribers. The first subscription
 * runs RunUpdate. After every run, a one-shot timer is re-armed with the delay from
 * GetNextBalanceRefreshInterval: 15 s while responses come back 202 Accepted, for at most 2
 * minutes; 1 minute after going offline or a transient error; otherwise 30 minutes. Each run pages
 * through positions and, for EVM-style addresses only, NFT positions. When a fetch completes it
 * replaces the cached list and sends a snapshot. A semaphore tried with zero wait keeps updates
 * from overlapping.
 */
using System.Net;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;

namespace MITEVEX.Engine.Exchanges.Zerion;

/// <summary>
/// RunUpdate replaces the cached lists rather than editing them, so a snapshot that was already
/// sent keeps its contents.
/// </summary>
internal record ZerionHoldingsSnapshot(List<ZerionPosition> Positions, List<ZerionNftPosition> Nfts)
{
}

public class ZerionPrivateExchange : PrivateExchangeBase
{
	private static readonly TimeSpan BalanceRefreshInterval = TimeSpan.FromMinutes(30);
	private static readonly TimeSpan PendingHoldingsRetryInterval = TimeSpan.FromSeconds(15);
	/// <summary>
	/// Once responses have stayed pending this long, polling falls back to the normal intervals.
	/// </summary>
	private static readonly TimeSpan PendingHoldingsPollingTimeout = TimeSpan.FromMinutes(2);
	private static readonly TimeSpan TransientFailureRetryInterval = TimeSpan.FromMinutes(1);
	private static readonly Uri ApiUri = new Uri("https://api.zerion.io");

	private readonly SemaphoreSlim _balanceSemaphore = new SemaphoreSlim(1);
	/// <summary>
	/// Used as a set of callbacks; the bool value is never read. An equal delegate added twice is
	/// stored once.
	/// </summary>
	private readonly SWConcDictionary<Func<ZerionHoldingsSnapshot, Task>, bool> _holdingSubscribers = new SWConcDictionary<Func<ZerionHoldingsSnapshot, Task>, bool>();
	/// <summary>
	/// Time the current stretch of pending responses began; null whenever the last run was not
	/// pending.
	/// </summary>
	private DateTime? _holdingsPendingSinceUtc;
	private Timer _balanceTimer;
	private List<ZerionPosition> _positions = new List<ZerionPosition>();
	private List<ZerionNftPosition> _nfts = new List<ZerionNftPosition>();

	public ZerionPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, MITEVEX.Engine.ServicePackages.IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel swFunnel)
		: base(bob, requestor, exchangeServicePackage, subWay, swFunnel) { }

	public override async Task Init()
	{
		// Created without a due time, so the timer stays idle until RunUpdate first arms it.
		_balanceTimer = new Timer(OnBalanceTimer);
		await Requestor.Init();
	}

	internal async Task SubscribeToHoldings(SWSubscribeType subscribeType, Func<ZerionHoldingsSnapshot, Task> callback)
	{
		if (subscribeType == SWSubscribeType.Subscribe)
		{
			// Only a newly added callback starts a fetch; if an update is already running,
			// RunUpdate returns at once.
			if (_holdingSubscribers.TryAdd(callback, true))
				await RunUpdate();
		}
		else
		{
			_holdingSubscribers.TryRemove(callback, out _);
		}
	}

	/// <summary>
	/// Timer callbacks are async void, so every exception is caught here, and logging failures are
	/// swallowed too. With no subscribers the timer is not re-armed, and polling stops until the
	/// next subscription.
	/// </summary>
	private async void OnBalanceTimer(object state)
	{
		try
		{
			if (_holdingSubscribers.Count > 0)
				await RunUpdate();
		}
		catch (Exception exception)
		{
			try
			{
				await Logger.Error(exception, "OnBalanceTimer");
			}
			catch { }
		}
	}

	private async Task RunUpdate()
	{
		// A call that finds an update running returns before the finally block, so only the
		// running update re-arms the timer.
		if (!await _balanceSemaphore.WaitAsync(0))
			return;

		var holdingsPending = false;
		var transientRequestFailure = false;
		try
		{
			if (!_exchangeServicePackage.OnlineMonitor.OnlineAtLastCheck)
			{
				// Being offline counts as transient, so the next attempt comes in 1 minute.
				transientRequestFailure = true;
				return;
			}

			var supportsNftPositions = SupportsNftPositions(Requestor.Key.Id);
			if (!supportsNftPositions)
				_nfts = new List<ZerionNftPosition>();

			try
			{
				var (positions, positionsPending) = await GetPositions();
				holdingsPending |= positionsPending;
				// A pending result keeps the previous cache and skips notifying; pages already
				// collected are discarded.
				if (!positionsPending)
				{
					_positions = positions;
					// Subscribers can receive two snapshots per run, one after positions and one
					// after NFTs.
					await NotifyHoldingsChanged();
				}
			}
			catch (Exception exception)
			{
				// A failure leaves the old cache in place; only a transient failure shortens the
				// next interval.
				transientRequestFailure |= IsTransientHoldingsFailure(exception);
				await Logger.Error(exception, "RunUpdate");
			}

			if (supportsNftPositions)
			{
				try
				{
					var (nfts, nftsPending) = await GetNfts();
					holdingsPending |= nftsPending;
					if (!nftsPending)
					{
						_nfts = nfts;
						await NotifyHoldingsChanged();
					}
				}
				catch (Exception exception)
				{
					transientRequestFailure |= IsTransientHoldingsFailure(exception);
					await Logger.Error(exception, "RunUpdate");
				}
			}
		}
		catch (Exception exception)
		{
			await Logger.Error(exception, "RunUpdate");
		}
		finally
		{
			_balanceSemaphore.Release();
			// Runs even after an exception, so the timer is always re-armed once Init has created
			// it.
			var interval = GetNextBalanceRefreshInterval(holdingsPending, transientRequestFailure, DateTime.UtcNow, ref _holdingsPendingSinceUtc);
			_balanceTimer?.Change(interval, Timeout.InfiniteTimeSpan);
		}
	}

	/// <summary>
	/// Example: pending at 10:00:00 sets the start time and returns 15 s; still pending at
	/// 10:02:05, 2:05 is at least 2:00, so it falls through, clears the start time and returns 1
	/// minute if transient, else 30 minutes. Any non-pending run also clears the start time.
	/// </summary>
	internal static TimeSpan GetNextBalanceRefreshInterval(bool holdingsPending, bool transientRequestFailure, DateTime utcNow, ref DateTime? holdingsPendingSinceUtc)
	{
		if (holdingsPending)
		{
			holdingsPendingSinceUtc ??= utcNow;
			if (utcNow - holdingsPendingSinceUtc.Value < PendingHoldingsPollingTimeout)
				return PendingHoldingsRetryInterval;
		}

		holdingsPendingSinceUtc = null;
		return transientRequestFailure
			? TransientFailureRetryInterval
			: BalanceRefreshInterval;
	}

	internal static bool IsTransientHoldingsFailure(Exception exception)
	{
		// Wrapped failures are searched recursively; one transient inner exception is enough.
		if (exception is AggregateException aggregateException)
			return aggregateException.Flatten().InnerExceptions.Any(IsTransientHoldingsFailure);

		if (exception is ExchangeException exchangeException)
		{
			// A status of 0 means none was recorded, so the wrapped exception decides.
			if (exchangeException.ExchangeError.HttpStatusCode != 0)
				return IsTransientStatusCode(exchangeException.ExchangeError.HttpStatusCode);
			return exchangeException.ExchangeError.Exception != null && IsTransientHoldingsFailure(exchangeException.ExchangeError.Exception);
		}

		if (exception is HttpResponseException httpResponseException)
			return IsTransientStatusCode(httpResponseException.StatusCode);

		if (exception is System.Net.Http.HttpRequestException httpException)
			return httpException.StatusCode.HasValue ? IsTransientStatusCode(httpException.StatusCode.Value) : true;

		return exception is TimeoutException || exception is TaskCanceledException;
	}

	/// <summary>
	/// Only 408, 500, 502, 503 and 504 count as transient.
	/// </summary>
	private static bool IsTransientStatusCode(HttpStatusCode statusCode) => statusCode switch
	{
		HttpStatusCode.RequestTimeout => true,
		HttpStatusCode.InternalServerError => true,
		HttpStatusCode.BadGateway => true,
		HttpStatusCode.ServiceUnavailable => true,
		HttpStatusCode.GatewayTimeout => true,
		_ => false
	};

	private async Task NotifyHoldingsChanged()
	{
		if (_holdingSubscribers.Count > 0)
			await this.NotifyChanged(_holdingSubscribers.Keys.ToList(), new ZerionHoldingsSnapshot(_positions, _nfts));
	}

	private Task<(List<ZerionPosition> Data, bool Pending)> GetPositions() => GetAllPages<ZerionPosition>(CreateHoldingsPositionsParameters(Requestor.Key.Id));

	private Task<(List<ZerionNftPosition> Data, bool Pending)> GetNfts()
	{
		var address = Uri.EscapeDataString(Requestor.Key.Id);
		var parameters = CreateGetParameters($"/v1/wallets/{address}/nft-positions/");
		parameters.Parameters.Add("currency", "usd");
		return GetAllPages<ZerionNftPosition>(parameters);
	}

	/// <summary>
	/// Follows Next links until one is blank. On a 202 page it returns what was gathered so far
	/// with Pending true.
	/// </summary>
	private async Task<(List<T> Data, bool Pending)> GetAllPages<T>(QueryParameters parameters)
	{
		var result = new List<T>();
		while (true)
		{
			var query = await Requestor.Query<ZerionCollectionResponse<T>>(parameters);
			if (TryHandlePendingResponse(query, result))
				return (result, true);

			result.AddRange(query.Result.Data);
			var nextEndpoint = GetNextEndpoint(query.Result.Links.Next);
			if (nextEndpoint == null)
				return (result, false);

			parameters = CreateGetParameters(nextEndpoint);
		}
	}

	/// <summary>
	/// True only for status 202; any data in that response is still appended to result.
	/// </summary>
	internal static bool TryHandlePendingResponse<T>(QueryResponseBase<ZerionCollectionResponse<T>> query, List<T> result)
	{
		if (query.StatusCode != HttpStatusCode.Accepted)
			return false;
		var data = query.Result?.Data;
		if (data != null)
			result.AddRange(data);
		return true;
	}

	/// <summary>
	/// EVM addresses request "no_filter"; other addresses, and validation, request "only_simple".
	/// </summary>
	internal static QueryParameters CreateHoldingsPositionsParameters(string address) => CreatePositionsParameters(address, IsEvmAddress(address) ? "no_filter" : "only_simple");

	private static QueryParameters CreateValidationPositionsParameters(string address) => CreatePositionsParameters(address, "only_simple");

	private static QueryParameters CreatePositionsParameters(string address, string positionsFilter)
	{
		var escapedAddress = Uri.EscapeDataString(address);
		var parameters = CreateGetParameters($"/v1/wallets/{escapedAddress}/positions/");
		parameters.Parameters.Add("filter[positions]", positionsFilter);
		parameters.Parameters.Add("currency", "usd");
		return parameters;
	}

	/// <summary>
	/// Requires "0x", in either case, followed by 40 hex digits of mixed case, 42 characters in
	/// all; 41 characters fails.
	/// </summary>
	internal static bool IsEvmAddress(string address) => address.Length == 42 && address.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
		&& address.Substring(2).All(Uri.IsHexDigit);

	internal static bool SupportsNftPositions(string address) => IsEvmAddress(address);

	internal static string GetNextEndpoint(string nextLink)
	{
		if (string.IsNullOrWhiteSpace(nextLink))
			return null;
		if (!Uri.TryCreate(ApiUri, nextLink, out var nextUri) || nextUri.Scheme != Uri.UriSchemeHttps || !string.Equals(nextUri.Host, ApiUri.Host, StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("Zerion returned an invalid pagination link.");
		return nextUri.PathAndQuery;
	}

	private static QueryParameters CreateGetParameters(string endpoint) => new QueryParameters { EndPoint = endpoint, Method = MITEVEX.Models.EngineModels.HttpMethod.Get, PerformAuthentication = true };

	public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
	{
		try
		{
			// The key is valid when this single page loads; Name joins the distinct, sorted chain
			// ids, so chains "b", "a", "b" give "a|b". Only ExchangeException is caught here.
			var positions = (await Requestor.Query<ZerionCollectionResponse<ZerionPosition>>(CreateValidationPositionsParameters(Requestor.Key.Id))).Result;
			return new SWApiKeyValidationResultInfo
			{
				Valid = true,
				Name = string.Join("|", positions.Data.Select(position => position.Relationships.Chain.Data.Id).Where(network => !string.IsNullOrWhiteSpace(network)).Distinct().Order())
			};
		}
		catch (ExchangeException exchangeException)
		{
			await Logger.Error(exchangeException, "ValidateApiKey");
			return new SWApiKeyValidationResultInfo { Valid = false, Error = exchangeException.ExchangeError.ExchangeErrorMessage };
		}
	}

	/// <summary>
	/// A wallet's holdings have no trades here.
	/// </summary>
	public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
	{
		return Task.FromResult(new Dictionary<string, List<object>>());
	}

	public override void Dispose()
	{
		// Nulling the timer makes a later RunUpdate skip re-arming it instead of calling Change on
		// a disposed timer.
		_balanceTimer?.Dispose();
		_balanceTimer = null;
		base.Dispose();
	}
}
