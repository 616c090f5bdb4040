/*
 * Lets a developer fire single requests or concurrent bursts against OKX from UI commands: public
 * spot tickers, private balance reads, out-of-the-money long orders and a bulk cancel of active
 * orders. Each command wraps a private method that starts a fire-and-forget Task.Run, so the UI
 * thread returns at once. The method builds a list of tasks and awaits them together with
 * Task.WhenAll. Burst sizes come from observable properties, read when the background task runs.
 * Any exception is logged through GlobalServices.Logger under the method name, and a failure of
 * the logger itself is swallowed so the discarded task does not end faulted.
 */
using MITEVEX.Core.ViewModels.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;

using MITEVEX.Core.Utilities;

using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.OKX;

using MITEVEX.Models.EngineModels;

using ReactiveUI;

using MITEVEX.Utilities;

namespace BriveZa.DevTools.ViewModels.RateLimitExercisers
{
    using ReactiveUI = global::ReactiveUI;

    public partial class OKXRateLimitExerciserViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies the public ticker calls; the other three fields serve the balance, order and
        /// cancel commands.
        /// </summary>
        private readonly OKXMarketDataProvider _okxMarketDataProvider;
        private readonly SWExchangeBase _swExchange;
        private readonly SWFunnel _swFunnel;
        private readonly OKXFunctionalTester _functionalTester;

        /// <summary>
        /// The CommunityToolkit source generator turns each of these fields into a public property
        /// that raises change notifications; the burst loops read that property, so edits made in
        /// the UI apply to the next burst.
        /// </summary>
        [ObservableProperty]
        private int _numberOfPublicCalls = 50;
        [ObservableProperty]
        private int _numberOfPrivateCalls = 50;

        [ObservableProperty]
        private int _numberOfOrderPlacementCalls = 8;


        #region Commands

        public ICommand OnePublicDataRequestCommand { get; }

        public ICommand BurstPublicDataRequestCommand { get; }

        public ICommand PlaceOneOTMLongRequestCommand { get; }

        public ICommand PlaceManyOTMLongRequestCommand { get; }

        public ICommand CancelAllActiveOrdersCommand { get; }

        public ICommand GetBalancesOnceCommand { get; }
        public ICommand GetBalancesBurstCommand { get; }

        #endregion


        public OKXRateLimitExerciserViewModel(SWExchangeBase swExchange,
            SWFunnel swFunnel,
            OKXFunctionalTester functionalTester,
            OKXMarketDataProvider marketDataProvider)
        {
            _okxMarketDataProvider = marketDataProvider;
            _swExchange = swExchange;
            _swFunnel = swFunnel;
            _functionalTester = functionalTester;

            // ReactiveCommand.Create wraps synchronous methods, and each of these methods only
            // schedules work and returns, so the command finishes immediately and can be run again
            // while earlier requests are still in flight.
            OnePublicDataRequestCommand = ReactiveCommand.Create(OnePublicDataRequest);
            BurstPublicDataRequestCommand = ReactiveCommand.Create(BurstPublicDataRequest);
            PlaceOneOTMLongRequestCommand = ReactiveCommand.Create(PlaceOneOTMLongRequest);
            PlaceManyOTMLongRequestCommand = ReactiveCommand.Create(PlaceManyOTMLongRequest);
            CancelAllActiveOrdersCommand = ReactiveCommand.Create(CancelAllActiveOrders);

            GetBalancesOnceCommand = ReactiveCommand.Create(GetBalancesOnce);
            GetBalancesBurstCommand = ReactiveCommand.Create(GetBalancesBurst);
        }

        private void OnePublicDataRequest()
        {
            // The task is discarded and nothing observes its outcome, so the catch below is the
            // only place a failure becomes visible.
            _ = Task.Run(async () =>
            {
                try
                {

                    await _okxMarketDataProvider.GetTickers(OKXInstrumentType.SPOT);
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(OnePublicDataRequest));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }


        private void BurstPublicDataRequest()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // Both the capacity and the loop bound read NumberOfPublicCalls on the
                    // background thread. With 50, the list holds 50 GetTickers tasks started back
                    // to back without awaiting, so they run concurrently. With zero, WhenAll gets
                    // an empty list and completes at once. A negative value makes the List
                    // constructor throw ArgumentOutOfRangeException, which is then logged.
                    var tasks = new List<Task>(NumberOfPublicCalls);
                    for (int i = 0; i < NumberOfPublicCalls; i++)
                    {
                        tasks.Add(_okxMarketDataProvider.GetTickers(OKXInstrumentType.SPOT));
                    }
                    // Task.WhenAll waits for every call, even when some of them fail, so the whole
                    // burst finishes before any error reaches the log.
                    await Task.WhenAll(tasks).WithAggregatedExceptions();
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(BurstPublicDataRequest));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private void PlaceOneOTMLongRequest()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // The instrument string is fixed here and in PlaceManyOTMLongRequest, so
                    // changing the target means editing both places.
                    await _functionalTester.OpenOutTheMoneyLong("BTCUSDT-Perp(USDT)");
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(PlaceOneOTMLongRequest));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private void PlaceManyOTMLongRequest()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // Follows the same pattern as the public burst, making
                    // NumberOfOrderPlacementCalls (default 8) concurrent OpenOutTheMoneyLong calls
                    // on one instrument.
                    var tasks = new List<Task>(NumberOfOrderPlacementCalls);
                    for (int i = 0; i < NumberOfOrderPlacementCalls; i++)
                    {
                        tasks.Add(_functionalTester.OpenOutTheMoneyLong("BTCUSDT-Perp(USDT)"));
                    }
                    await Task.WhenAll(tasks).WithAggregatedExceptions();
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(PlaceManyOTMLongRequest));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private void CancelAllActiveOrders()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // If either dependency is missing, the task ends without a request and without
                    // a log entry.
                    if (_swExchange is null || _swFunnel is null) return;

                    var cancels = new List<SWCancelOrder>();
                    // Only orders whose IsActive is true are included. Each one becomes one
                    // SWCancelOrder keyed by the exchange's API key UniqueId and the order Id, and
                    // is tagged with OrderCreationSource.User.
                    foreach (var order in _swExchange.GetOrders().Where(x => x.IsActive))
                    {
                        var cancel = new SWCancelOrder
                        {
                            ApiKeyUniqueId = _swExchange.SWExchangeInfo.KeyDTO.UniqueId,
                            OrderId = order.Id
                        };
                        cancel.AddOrderCreationSource(MITEVEX.WebService.Models.OrderCreationSource.User);
                        cancels.Add(cancel);
                    }

                    // All cancels go out in a single CancelOrders call; when no order is active,
                    // the empty list is still passed.
                    await _swFunnel.CancelOrders(cancels);
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(CancelAllActiveOrders));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private void GetBalancesOnce()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // If _swExchange is null or its private exchange is not an OKXPrivateExchange,
                    // the task completes with no request and no log entry.
                    if (_swExchange is not null)
                    {
                        if (_swExchange.PrivateExchange is OKXPrivateExchange okxPrivateExchange)
                        {
                            await okxPrivateExchange.GetBalances();
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(GetBalancesOnce));
                    }
                    catch (Exception)
                    {
                    }
                }
            });


        }

        private void GetBalancesBurst()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (_swExchange is not null)
                    {
                        if (_swExchange.PrivateExchange is OKXPrivateExchange okxPrivateExchange)
                        {
                            // Starts NumberOfPrivateCalls (default 50) concurrent GetBalances
                            // calls on the same private exchange instance; a negative count throws
                            // from the List constructor and is logged.
                            var tasks = new List<Task>(NumberOfPrivateCalls);
                            for (int i = 0; i < NumberOfPrivateCalls; i++)
                            {
                                tasks.Add(okxPrivateExchange.GetBalances());
                            }
                            await Task.WhenAll(tasks).WithAggregatedExceptions();
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(GetBalancesBurst));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }
    }
}
