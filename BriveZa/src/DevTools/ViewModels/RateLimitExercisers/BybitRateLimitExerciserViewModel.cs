/*
 * Backs a developer panel that sends Bybit traffic on demand. It can send single or concurrent
 * public ticker requests, run a paced ten-second flood, place out-of-the-money longs, cancel every
 * active order, and run spot-ticker bursts through two accounts' market data providers. Each
 * command hands its work to Task.Run and returns without waiting for the requests. The observable
 * counts are read when a run starts and again on each loop pass. Failures are logged under the
 * method's name, and a failing logger is swallowed so nothing escapes the detached task.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.Bybit;
using MITEVEX.Engine.Exchanges.TradeTesting;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using System.Windows.Input;

namespace BriveZa.DevTools.ViewModels.RateLimitExercisers;

public partial class BybitRateLimitExerciserViewModel : ViewModelBase
{
	private readonly BybitMarketDataProvider _bybitMarketDataProvider;
	/// <summary>
	/// First account's exchange; it supplies the active-order list, the key id for cancels and the
	/// logged account name.
	/// </summary>
	private readonly SWExchangeBase? _swExchange;
	/// <summary>
	/// Second account's exchange; only BurstTimesTwoAccount2 uses it, for its market data provider
	/// and account name.
	/// </summary>
	private readonly SWExchangeBase? _swExchangeAccount2;
	/// <summary>
	/// Sends cancellations; when it is null, CancelAllActiveOrders ends without doing anything.
	/// </summary>
	private readonly SWFunnel? _swFunnel;
	private readonly BybitFunctionalTester _functionalTester;

	/// <summary>
	/// The generated NumberOfPublicCalls sets the size of the public burst and of both two-account
	/// bursts.
	/// </summary>
	[ObservableProperty]
	private int numberOfPublicCalls = 50;

	/// <summary>
	/// Target pace for TryGetBanned, which also sets its length, since each loop sends ten seconds'
	/// worth of requests.
	/// </summary>
	[ObservableProperty]
	private int requestsPerSec = 200;

	[ObservableProperty]
	private int numberOfOrderPlacementCalls = 8;

	public ICommand OnePublicDataRequestCommand { get; }
	public ICommand BurstPublicDataRequestCommand { get; }
	public ICommand TryGetBannedCommand { get; }

	public ICommand PlaceOneOTMLongRequestCommand { get; }
	public ICommand PlaceManyOTMLongRequestCommand { get; }
	public ICommand CancelAllActiveOrdersCommand { get; }

	public ICommand BurstTimesTwoAccount1Command { get; }
	public ICommand BurstTimesTwoAccount2Command { get; }

	public BybitRateLimitExerciserViewModel(
		SWExchangeBase? swExchange,
		SWFunnel? swFunnel,
		BybitFunctionalTester functionalTester,
		BybitMarketDataProvider marketDataProvider,
		SWExchangeBase? swExchangeAccount2)
	{
		_bybitMarketDataProvider = marketDataProvider;
		_swExchange = swExchange;
		_swFunnel = swFunnel;
		_functionalTester = functionalTester;
		_swExchangeAccount2 = swExchangeAccount2;

		OnePublicDataRequestCommand = ReactiveUI.ReactiveCommand.Create(OnePublicDataRequest);
		BurstPublicDataRequestCommand = ReactiveUI.ReactiveCommand.Create(BurstPublicDataRequest);
		PlaceOneOTMLongRequestCommand = ReactiveUI.ReactiveCommand.Create(PlaceOneOTMLongRequest);
		PlaceManyOTMLongRequestCommand = ReactiveUI.ReactiveCommand.Create(PlaceManyOTMLongRequest);
		CancelAllActiveOrdersCommand = ReactiveUI.ReactiveCommand.Create(CancelAllActiveOrders);
		BurstTimesTwoAccount1Command = ReactiveUI.ReactiveCommand.Create(BurstTimesTwoAccount1);
		BurstTimesTwoAccount2Command = ReactiveUI.ReactiveCommand.Create(BurstTimesTwoAccount2);
		TryGetBannedCommand = ReactiveUI.ReactiveCommand.Create(TryGetBanned);
	}

	private void OnePublicDataRequest()
	{
		// The task is discarded, so the command returns at once and errors surface only through
		// the catch below.
		_ = Task.Run(async () =>
		{
			try
			{
				await _bybitMarketDataProvider.GetLinearTickerInfo("BTCUSDT");
			}
			catch (Exception ex)
			{
				// The inner catch keeps a logger failure from becoming an unobserved exception on
				// the discarded task.
				try { await GlobalServices.Logger.Error(ex, nameof(OnePublicDataRequest)); } catch (Exception) { }
			}
		});
	}

	private void BurstPublicDataRequest()
	{
		_ = Task.Run(async () =>
		{
			try
			{
				var tasks = new List<Task>(NumberOfPublicCalls);

				for (int i = 0; i < NumberOfPublicCalls; i++)
				{
					// Requests are started without awaiting, so all of them are in flight together
					// before WhenAll.
					tasks.Add(_bybitMarketDataProvider.GetLinearTickerInfo("BTCUSDT"));
				}

				await Task.WhenAll(tasks).WithAggregatedExceptions();
			}
			catch (Exception ex)
			{
				try { await GlobalServices.Logger.Error(ex, nameof(BurstPublicDataRequest)); } catch (Exception) { }
			}
		});
	}

	private void TryGetBanned()
	{
		// Five loops run in parallel and multiply the pace. At 200 per second, each loop sends
		// 2000 requests over about ten seconds, about 10000 requests in all.
		for (int j = 0; j < 5; j++)
		{
			_ = Task.Run(async () =>
			{
				try
				{
					const int seconds = 10;
					// The count is fixed when the loop starts. RequestsPerSec is read again on
					// each pass for the delay, so editing it mid-run changes the pace but not the
					// count.
					int numTasks = RequestsPerSec * seconds;

					var tasks = new List<Task>();

					for (int i = 0; i < numTasks; i++)
					{
						tasks.Add(_bybitMarketDataProvider.GetLinearTickerInfo("BTCUSDT"));
						// Integer division: 200 gives 5 ms, and 300 gives 3 ms. The guard matters
						// only if the value drops to zero mid-run, because a non-positive start
						// gives numTasks of zero or less and the loop never runs.
						await Task.Delay(RequestsPerSec <= 0 ? 0 : 1000 / RequestsPerSec); // delay by required amount for exact QPS
					}

					// Awaited only after every request has started, so failures are reported when
					// the whole ten-second run ends.
					await Task.WhenAll(tasks).WithAggregatedExceptions();
				}
				catch (Exception ex)
				{
					try { await GlobalServices.Logger.Error(ex, nameof(TryGetBanned)); } catch (Exception) { }
				}
			});
		}
	}

	private void PlaceOneOTMLongRequest()
	{
		_ = Task.Run(async () =>
		{
			try
			{
				await _functionalTester.OpenOutTheMoneyLong("BTCUSDT-Perp(USDT)");
			}
			catch (Exception ex)
			{
				try { await GlobalServices.Logger.Error(ex, nameof(PlaceOneOTMLongRequest)); } catch (Exception) { }
			}
		});
	}

	private void PlaceManyOTMLongRequest()
	{
		_ = Task.Run(async () =>
		{
			try
			{
				var tasks = new List<Task>(NumberOfOrderPlacementCalls);

				for (int i = 0; i < NumberOfOrderPlacementCalls; i++)
				{
					tasks.Add(_functionalTester.OpenOutTheMoneyLong("BTCUSDT-Perp(USDT)"));
				}

				await Task.WhenAll(tasks).WithAggregatedExceptions();
			}
			catch (Exception ex)
			{
				try { await GlobalServices.Logger.Error(ex, nameof(PlaceManyOTMLongRequest)); } catch (Exception) { }
			}
		});
	}

	private void CancelAllActiveOrders()
	{
		_ = Task.Run(async () =>
		{
			try
			{
				// The exchange supplies the orders and key id, and the funnel sends the cancels;
				// if either is missing, the run ends without logging.
				if (_swExchange == null || _swFunnel == null)
				{
					return;
				}

				var cancellations = new List<SWCancelOrder>();

				// Only orders flagged active get a request; when there are none, an empty list
				// still goes to the funnel.
				foreach (SWOrderDTO order in _swExchange.GetOrders().Where(x => x.IsActive))
				{
					var cancelRequest = new SWCancelOrder
					{
						ApiKeyUniqueId = _swExchange.SWExchangeInfo.KeyDTO.UniqueId,
						OrderId = order.Id,
					};

					// Tags each cancel with the DevTools source.
					cancelRequest.AddOrderCreationSource(MITEVEX.WebService.Models.OrderCreationSource.DevTools);
					cancellations.Add(cancelRequest);
				}

				// All cancels go out in a single funnel call.
				await _swFunnel.CancelOrders(cancellations);
			}
			catch (Exception ex)
			{
				try { await GlobalServices.Logger.Error(ex, nameof(CancelAllActiveOrders)); } catch (Exception) { }
			}
		});
	}

	private void BurstTimesTwoAccount1()
	{
		_ = Task.Run(async () =>
		{
			try
			{
				// The exchange is needed only for the logged account name; the requests go through
				// the injected provider.
				if (_swExchange == null)
				{
					return;
				}

				await GlobalServices.Logger.Info($"Batch testing on account name {_swExchange.SWExchangeInfo.KeyDTO.AccountName}");

				var tasks = new List<Task>();
				for (int i = 0; i < NumberOfPublicCalls; i++)
				{
					tasks.Add(_bybitMarketDataProvider.GetSpotTickers());
				}

				await Task.WhenAll(tasks).WithAggregatedExceptions();
			}
			catch (Exception ex)
			{
				try { await GlobalServices.Logger.Error(ex, nameof(BurstTimesTwoAccount1)); } catch (Exception) { }
			}
		});
	}

	private void BurstTimesTwoAccount2()
	{
		_ = Task.Run(async () =>
		{
			try
			{
				// Null when the second account is absent or its provider is not a Bybit one; both
				// cases log an error and stop.
				BybitMarketDataProvider? mdp = _swExchangeAccount2?.PrivateExchange.MarketDataProviderBase as BybitMarketDataProvider;
				if (mdp == null)
				{
					await GlobalServices.Logger.Error($"Second account for Bybit not loaded", nameof(BurstTimesTwoAccount2));
					return;
				}

				// _swExchangeAccount2 is non-null here, since mdp could only have been set through
				// it.
				await GlobalServices.Logger.Info($"Batch testing on account name {_swExchangeAccount2.SWExchangeInfo.KeyDTO.AccountName}");

				var tasks = new List<Task>();
				for (int i = 0; i < NumberOfPublicCalls; i++)
				{
					// Same burst as BurstTimesTwoAccount1 but through the second account's
					// provider, so the two can be triggered side by side.
					tasks.Add(mdp.GetSpotTickers());
				}

				await Task.WhenAll(tasks).WithAggregatedExceptions();
			}
			catch (Exception ex)
			{
				try { await GlobalServices.Logger.Error(ex, nameof(BurstTimesTwoAccount2)); } catch (Exception) { }
			}
		});
	}
}
