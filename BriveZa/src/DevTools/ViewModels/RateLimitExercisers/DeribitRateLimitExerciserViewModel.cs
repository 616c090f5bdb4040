/*
 * Drives load against Deribit from developer-tool buttons. Each command starts a background task
 * that sends either one request or a burst of concurrent identical requests, for public ticker
 * data, private account summaries or order placement. One further command cancels every active
 * order through the funnel. Burst sizes come from the three bindable counts, read when the command
 * runs. Every task catches and logs its own failure, so a rejected request ends up in the log
 * rather than in the UI.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.Deribit;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MITEVEX.Models;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.DTO.Private;

namespace BriveZa.DevTools.ViewModels.RateLimitExercisers;

public partial class DeribitRateLimitExerciserViewModel : ViewModelBase
{
    readonly DeribitMarketDataProvider _deribitMarketDataProvider;
    readonly SWExchangeBase _swExchange;
    readonly SWFunnel _swFunnel;
    readonly DeribitFunctionalTester _functionalTester;

    /// <summary>
    /// The burst loops read the generated property on the background thread at each loop check, so
    /// the value at run time decides the count. Zero sends nothing, and a negative value makes the
    /// List capacity throw, which the catch logs.
    /// </summary>
    [ObservableProperty]
    int _numberOfPublicCalls = 50;
    [ObservableProperty]
    int _numberOfPrivateCalls = 50;
    [ObservableProperty]
    int _numberOfOrderPlacementCalls = 8;

    public ICommand OnePublicDataRequestCommand { get; }
    public ICommand BurstPublicDataRequestCommand { get; }
    public ICommand PlaceOneOTMLongRequestCommand { get; }
    public ICommand PlaceManyOTMLongRequestCommand { get; }
    public ICommand CancelAllActiveOrdersCommand { get; }
    public ICommand OnePrivateDataRequestCommand { get; }
    public ICommand BurstPrivateDataRequestCommand { get; }

    /// <summary>
    /// Each command is a synchronous ReactiveCommand wrapping a void method, so clicking returns at
    /// once while the work runs on the thread pool.
    /// </summary>
    public DeribitRateLimitExerciserViewModel(SWExchangeBase swExchange, SWFunnel swFunnel, DeribitFunctionalTester functionalTester, DeribitMarketDataProvider marketDataProvider)
    {
        _deribitMarketDataProvider = marketDataProvider;
        _swExchange = swExchange;
        _swFunnel = swFunnel;
        _functionalTester = functionalTester;
        OnePublicDataRequestCommand = ReactiveCommand.Create(OnePublicDataRequest);
        BurstPublicDataRequestCommand = ReactiveCommand.Create(BurstPublicDataRequest);
        PlaceOneOTMLongRequestCommand = ReactiveCommand.Create(PlaceOneOTMLongRequest);
        PlaceManyOTMLongRequestCommand = ReactiveCommand.Create(PlaceManyOTMLongRequest);
        CancelAllActiveOrdersCommand = ReactiveCommand.Create(CancelAllActiveOrders);
        OnePrivateDataRequestCommand = ReactiveCommand.Create(OnePrivateDataRequest);
        BurstPrivateDataRequestCommand = ReactiveCommand.Create(BurstPrivateDataRequest);
    }

    void OnePublicDataRequest()
    {
        // Nothing awaits this Task.Run, so the UI thread stays free and the inner catch is the
        // only place its errors are seen.
        _ = Task.Run(async () =>
        {
            try
            {
                // A single ticker request on the hard-coded instrument; its result is not used.
                await _deribitMarketDataProvider.GetTicker("BTC-PERPETUAL");
            }
            catch (Exception ex)
            {
                // The logger call is wrapped as well, so a failing log write does not escape the
                // background task.
                try { await GlobalServices.Logger.Error(ex, nameof(OnePublicDataRequest)); } catch { }
            }
        });
    }

    void BurstPublicDataRequest()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // All requests are started in the loop before any is awaited, so with the default
                // of 50 they go out back to back.
                var tasks = new List<Task>(NumberOfPublicCalls);
                for (var i = 0; i < NumberOfPublicCalls; i++)
                {
                    tasks.Add(_deribitMarketDataProvider.GetTicker("BTC-PERPETUAL"));
                }
                // Completes only when every started request has finished; the ticker results
                // themselves are not used.
                await Task.WhenAll(tasks).WithAggregatedExceptions();
            }
            catch (Exception ex)
            {
                try { await GlobalServices.Logger.Error(ex, nameof(BurstPublicDataRequest)); } catch { }
            }
        });
    }
    
    void PlaceOneOTMLongRequest()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // One order on the hard-coded instrument through the functional tester, which
                // decides the order details.
                await _functionalTester.OpenOutTheMoneyLong("BTCUSDC-Perp(USDC)");
            }
            catch (Exception ex)
            {
                try { await GlobalServices.Logger.Error(ex, nameof(PlaceOneOTMLongRequest)); } catch { }
            }
        });
    }

    void PlaceManyOTMLongRequest()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // With the default of 8, eight tester calls are started before any of them
                // completes.
                var tasks = new List<Task>(NumberOfOrderPlacementCalls);
                for (var i = 0; i < NumberOfOrderPlacementCalls; i++)
                {
                    tasks.Add(_functionalTester.OpenOutTheMoneyLong("BTCUSDC-Perp(USDC)"));
                }
                await Task.WhenAll(tasks).WithAggregatedExceptions();
            }
            catch (Exception ex)
            {
                try { await GlobalServices.Logger.Error(ex, nameof(PlaceManyOTMLongRequest)); } catch { }
            }
        });
    }

    void CancelAllActiveOrders()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // Both come from the constructor; if either is null the command does nothing.
                if (_swExchange is null || _swFunnel is null) return;

                var cancels = new List<SWCancelOrder>();
                // Only orders flagged active get a cancel, and each cancel carries the unique id
                // of this exchange's API key.
                foreach (var order in _swExchange.GetOrders().Where(x => x.IsActive))
                {
                    var cancel = new SWCancelOrder
                    {
                        ApiKeyUniqueId = _swExchange.SWExchangeInfo.KeyDTO.UniqueId,
                        OrderId = order.Id,
                    };
                    // Tags the cancel as created by the dev tools.
                    cancel.AddOrderCreationSource(OrderCreationSource.PLACED_BY_DEV_TOOLS);
                    cancels.Add(cancel);
                }

                // All cancels go out in one funnel call; when no order is active the list is empty
                // and is still passed.
                await _swFunnel.CancelOrders(cancels);
            }
            catch (Exception ex)
            {
                try { await GlobalServices.Logger.Error(ex, nameof(CancelAllActiveOrders)); } catch { }
            }
        });
    }

    void OnePrivateDataRequest()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // Runs only when the private side is the Deribit implementation; otherwise the
                // command does nothing and logs nothing.
                if (_swExchange is not null && _swExchange.PrivateExchange is DeribitPrivateExchange privateExchange)
                {
                    await privateExchange.GetDeribitAccountSummary();
                }
            }
            catch (Exception ex)
            {
                try { await GlobalServices.Logger.Error(ex, nameof(OnePrivateDataRequest)); } catch { }
            }
        });
    }

    void BurstPrivateDataRequest()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                if (_swExchange is not null && _swExchange.PrivateExchange is DeribitPrivateExchange privateExchange)
                {
                    // The type check runs once before the burst, so every call goes to the same
                    // private exchange instance.
                    var tasks = new List<Task>(NumberOfPrivateCalls);
                    for (var i = 0; i < NumberOfPrivateCalls; i++)
                    {
                        tasks.Add(privateExchange.GetDeribitAccountSummary());
                    }
                    await Task.WhenAll(tasks).WithAggregatedExceptions();
                }
            }
            catch (Exception ex)
            {
                try { await GlobalServices.Logger.Error(ex, nameof(BurstPrivateDataRequest)); } catch { }
            }
        });
    }
}
