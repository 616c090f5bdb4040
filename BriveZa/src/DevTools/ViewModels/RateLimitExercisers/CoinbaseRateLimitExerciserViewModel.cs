/*
 * Backs a developer panel that sends Coinbase traffic on demand. It can send single or concurrent
 * instrument requests, run single or concurrent order queries through the account's Coinbase
 * private exchange, place out-of-the-money longs on BTCUSDC, and cancel every active order through
 * the funnel. Every command hands its work to Task.Run and returns without waiting, and the burst
 * loops read their observable counts on each pass. Errors are logged under the method's name, with
 * logger failures swallowed inside the detached task. Order queries and cancellations do nothing
 * when the exchange or funnel was passed as null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.Coinbase;
using MITEVEX.Engine.Exchanges.TradeTesting;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using System.Windows.Input;

namespace BriveZa.DevTools.ViewModels.RateLimitExercisers;

public partial class CoinbaseRateLimitExerciserViewModel : ViewModelBase
{
	private readonly CoinbaseMarketDataProvider _coinbaseMarketDataProvider;
	/// <summary>
	/// Used for order queries only when its private exchange is a CoinbasePrivateExchange;
	/// otherwise those commands do nothing.
	/// </summary>
	private readonly SWExchangeBase? _swExchange;
	private readonly SWFunnel? _swFunnel;
	private readonly CoinbaseFunctionalTester _functionalTester;

	[ObservableProperty]
	private int numberOfPublicCalls = 50;

	/// <summary>
	/// Count for GetOrdersBurst only; the public burst uses NumberOfPublicCalls.
	/// </summary>
	[ObservableProperty]
	private int numberOfPrivateCalls = 50;

	[ObservableProperty]
	private int numberOfOrderPlacementCalls = 8;

	public ICommand PlaceOneOTMLongRequestCommand { get; }
	public ICommand PlaceManyOTMLongRequestCommand { get; }
	public ICommand CancelAllActiveOrdersCommand { get; }

	public ICommand OnePublicDataRequestCommand { get; }
	public ICommand BurstPublicDataRequestCommand { get; }

	public ICommand GetOrdersOnceCommand { get; }
	public ICommand GetOrdersBurstCommand { get; }

	public CoinbaseRateLimitExerciserViewModel(
		SWExchangeBase? swExchange,
		SWFunnel? swFunnel,
		CoinbaseFunctionalTester functionalTester,
		CoinbaseMarketDataProvider marketDataProvider)
	{
		_coinbaseMarketDataProvider = marketDataProvider;
		_swExchange = swExchange;
		_swFunnel = swFunnel;
		_functionalTester = functionalTester;

		OnePublicDataRequestCommand = ReactiveUI.ReactiveCommand.Create(OnePublicDataRequest);
		BurstPublicDataRequestCommand = ReactiveUI.ReactiveCommand.Create(BurstPublicDataRequest);
		PlaceOneOTMLongRequestCommand = ReactiveUI.ReactiveCommand.Create(PlaceOneOTMLongRequest);
		PlaceManyOTMLongRequestCommand = ReactiveUI.ReactiveCommand.Create(PlaceManyOTMLongRequest);
		CancelAllActiveOrdersCommand = ReactiveUI.ReactiveCommand.Create(CancelAllActiveOrders);
		// The once command runs GetAccountsAndBalancesOnce, which queries orders through
		// GetCoinbaseOrders.
		GetOrdersOnceCommand = ReactiveUI.ReactiveCommand.Create(GetAccountsAndBalancesOnce);
		GetOrdersBurstCommand = ReactiveUI.ReactiveCommand.Create(GetOrdersBurst);
	}

	private void OnePublicDataRequest()
	{
		// The task is discarded, so the command returns at once and any failure reaches only the
		// logger.
		_ = Task.Run(async () =>
		{
			try
			{
				await _coinbaseMarketDataProvider.GetCoinbaseInstruments();
			}
			catch (Exception ex)
			{
				// The inner catch keeps a logger failure from escaping the detached task.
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
					// Every instruments request starts before any is awaited, so the whole burst
					// is in flight together.
					tasks.Add(_coinbaseMarketDataProvider.GetCoinbaseInstruments());
				}

				await Task.WhenAll(tasks).WithAggregatedExceptions();
			}
			catch (Exception ex)
			{
				try { await GlobalServices.Logger.Error(ex, nameof(BurstPublicDataRequest)); } catch (Exception) { }
			}
		});
	}

	private void GetAccountsAndBalancesOnce()
	{
		_ = Task.Run(async () =>
		{
			try
			{
				if (_swExchange != null)
				{
					// The type test both checks the exchange and gives typed access; a
					// non-Coinbase private exchange is skipped without logging.
					if (_swExchange.PrivateExchange is CoinbasePrivateExchange cpe)
					{
						await cpe.GetCoinbaseOrders();
					}
				}
			}
			catch (Exception ex)
			{
				try { await GlobalServices.Logger.Error(ex, nameof(GetAccountsAndBalancesOnce)); } catch (Exception) { }
			}
		});
	}

	private void GetOrdersBurst()
	{
		_ = Task.Run(async () =>
		{
			try
			{
				if (_swExchange != null)
				{
					if (_swExchange.PrivateExchange is CoinbasePrivateExchange cpe)
					{
						var tasks = new List<Task>(NumberOfPrivateCalls);

						for (int i = 0; i < NumberOfPrivateCalls; i++)
						{
							// All order queries start before any completes, so the burst hits the
							// private endpoint at once.
							tasks.Add(cpe.GetCoinbaseOrders());
						}

						await Task.WhenAll(tasks).WithAggregatedExceptions();
					}
				}
			}
			catch (Exception ex)
			{
				try { await GlobalServices.Logger.Error(ex, nameof(GetOrdersBurst)); } catch (Exception) { }
			}
		});
	}

	private void PlaceOneOTMLongRequest()
	{
		_ = Task.Run(async () =>
		{
			try
			{
				// Placement is delegated to the tester with this instrument identifier.
				await _functionalTester.OpenOutTheMoneyLong("BTCUSDC");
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
				var tasks = new List<Task>();

				for (int i = 0; i < NumberOfOrderPlacementCalls; i++)
				{
					// Placements run concurrently, so the NumberOfOrderPlacementCalls value (8 by
					// default) sends eight orders together.
					tasks.Add(_functionalTester.OpenOutTheMoneyLong("BTCUSDC"));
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
				// The exchange supplies orders and key id, and the funnel sends the cancels; if
				// either is missing, the run ends without logging.
				if (_swExchange == null || _swFunnel == null)
				{
					return;
				}

				var cancellations = new List<SWCancelOrder>();

				// Only orders flagged active get a request; with none, an empty list still reaches
				// the funnel.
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

				// All cancels are submitted in one funnel call.
				await _swFunnel.CancelOrders(cancellations);
			}
			catch (Exception ex)
			{
				try { await GlobalServices.Logger.Error(ex, nameof(CancelAllActiveOrders)); } catch (Exception) { }
			}
		});
	}
}
