/*
 * Provides the same seven developer commands as the other exercisers, aimed at Kraken spot: single
 * requests or concurrent bursts of public ticker reads, private balance reads and order
 * placements, plus a bulk cancel. Each handler starts its work on the thread pool with Task.Run
 * and returns straight away, so bursts can overlap if a command is pressed again. Three generated
 * counter properties set the burst sizes and are read at the moment a burst is built. Errors from
 * any run are logged under the handler's name, and errors from logging are dropped.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.KrakenSpot;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;

namespace BriveZa.DevTools.ViewModels.RateLimitExercisers
{
    public partial class KrakenRateLimitExerciserViewModel : ViewModelBase
    {
        private readonly KrakenSpotMarketDataProvider _krakenMarketDataProvider;
        /// <summary>
        /// May be null; the private-data and cancel handlers test for that and skip their work.
        /// </summary>
        private readonly SWExchangeBase? _swExchange;
        /// <summary>
        /// May be null; CancelAllActiveOrders needs both this and the exchange before it sends
        /// anything.
        /// </summary>
        private readonly SWFunnel? _swFunnel;
        private readonly KrakenSpotFunctionalTester _functionalTester;

        /// <summary>
        /// Backs the generated NumberOfPublicCalls property, default 50 ticker reads per burst.
        /// </summary>
        [ObservableProperty]
        private int _numberOfPublicCalls = 50;

        /// <summary>
        /// Backs NumberOfPrivateCalls, the number of concurrent GetBalances calls per private
        /// burst.
        /// </summary>
        [ObservableProperty]
        private int _numberOfPrivateCalls = 50;

        /// <summary>
        /// Backs NumberOfOrderPlacementCalls, default 8 concurrent placements.
        /// </summary>
        [ObservableProperty]
        private int _numberOfOrderPlacementCalls = 8;

        public ICommand OnePublicDataRequestCommand { get; }
        public ICommand BurstPublicDataRequestCommand { get; }
        public ICommand PlaceOneOTMLongRequestCommand { get; }
        public ICommand PlaceManyOTMLongRequestCommand { get; }
        public ICommand CancelAllActiveOrdersCommand { get; }
        public ICommand OnePrivateDataRequestCommand { get; }
        public ICommand BurstPrivateDataRequestCommand { get; }

        /// <summary>
        /// A null exchange or funnel is accepted here. The affected commands then do nothing when
        /// run, rather than failing at construction.
        /// </summary>
        public KrakenRateLimitExerciserViewModel(  SWExchangeBase? swExchange
                                                            , SWFunnel? swFunnel 
                                                            , KrakenSpotFunctionalTester functionalTester
                                                            , KrakenSpotMarketDataProvider marketDataProvider) : base()
        {
            _krakenMarketDataProvider = marketDataProvider;
            _swExchange = swExchange;
            _swFunnel = swFunnel;
            _functionalTester = functionalTester;

            // Each command wraps a void handler, so it completes as soon as the Task.Run is queued
            // and does not track the requests themselves.
            OnePublicDataRequestCommand = ReactiveCommand.Create(OnePublicDataRequest);
            BurstPublicDataRequestCommand = ReactiveCommand.Create(BurstPublicDataRequest);
                       
            PlaceOneOTMLongRequestCommand = ReactiveCommand.Create(PlaceOneOTMLongRequest);
            PlaceManyOTMLongRequestCommand = ReactiveCommand.Create(PlaceManyOTMLongRequest);

            CancelAllActiveOrdersCommand = ReactiveCommand.Create(CancelAllActiveOrders);

            OnePrivateDataRequestCommand = ReactiveCommand.Create(OnePrivateDataRequest);
            BurstPrivateDataRequestCommand = ReactiveCommand.Create(BurstPrivateDataRequest);

        }

        private void OnePublicDataRequest()
        {

            Task.Run(async () =>
            {
                try
                {
                    // The pair literal goes to the provider unchanged, and the ticker result is
                    // discarded.
                    await _krakenMarketDataProvider.GetTickerInformation("XBT/USDT");
                }
                catch (Exception ex)
                {
                    // Logging sits in its own try so an exception from the logger cannot fault the
                    // fire-and-forget task.
                    try
                    {
                        await GlobalServices.Logger.Error(ex, "OnePublicDataRequest");
                    }
                    catch(Exception) { }
                }
            });
                        
        }

        private void BurstPublicDataRequest()
        {
            Task.Run(async () =>
            {
                try
                {
                    // A negative count throws here and is logged by the catch below. A count of 0
                    // skips the loop, and WhenAll on the empty list completes immediately.
                    List<Task> InTasks = new List<Task>(NumberOfPublicCalls);
                    // The bound is reread from the property each pass, so editing the counter
                    // while a burst is being built changes how many calls go out.
                    for (int i = 0; i < NumberOfPublicCalls; i++)
                    {
                       // Requests are started inside the loop without awaiting, so all of them are
                       // outstanding at once when WhenAll begins.
                       InTasks.Add(_krakenMarketDataProvider.GetTickerInformation("XBT/USDT"));
                    }
                    
                    // Waits for every ticker call before any failure reaches the catch.
                    await Task.WhenAll(InTasks).WithAggregatedExceptions();

                } 
                catch (Exception ex) 
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, "BurstPublicDataRequest");
                    }
                    catch (Exception) { }
                }
            });
        }


        private void PlaceOneOTMLongRequest()
        {
            Task.Run(async () =>
            {
                try
                {
                    // The tester receives a different symbol literal from the provider's pair
                    // string above, each passed as it stands.
                    await _functionalTester.OpenOutTheMoneyLong("BTCUSDT");
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, "PlaceOneOTMLongRequest");
                    }
                    catch (Exception) { }
                }
            });
        }


        private void PlaceManyOTMLongRequest()
        {
            Task.Run(async () =>
            {
                try
                {
                    // For the default of 8, eight OpenOutTheMoneyLong calls are created here
                    // before any is awaited.
                    List<Task> InTasks = new List<Task>(NumberOfOrderPlacementCalls);
                    for (int i = 0; i < NumberOfOrderPlacementCalls; i++)
                    {
                        InTasks.Add(_functionalTester.OpenOutTheMoneyLong("BTCUSDT"));
                    }

                    await Task.WhenAll(InTasks).WithAggregatedExceptions();

                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, "PlaceManyOTMLongRequest");
                    }
                    catch (Exception) { }
                }
            });
        }


        private void CancelAllActiveOrders()
        {
            Task.Run(async () =>
            {
                try
                {
                    // Quits without a log entry when either dependency is missing.
                    if (_swExchange == null || _swFunnel == null)
                        return;

                    List<MITEVEX.Models.EngineModels.SWCancelOrder> Orders = new List<MITEVEX.Models.EngineModels.SWCancelOrder>();

                    // Collects one cancel per order whose IsActive is true, from a single
                    // GetOrders pass.
                    foreach (var activeOrder in _swExchange.GetOrders().Where(x => x.IsActive))
                    {
                        // The key UniqueId is read from the exchange info for every order, so all
                        // cancels in the batch share it.
                        var MyCancelOrder = new MITEVEX.Models.EngineModels.SWCancelOrder
                        {
                            ApiKeyUniqueId = _swExchange.SWExchangeInfo.KeyDTO.UniqueId,
                            OrderId = activeOrder.Id
                        };


                        // Marks the cancel with the SW_DataTest creation source.
                        MyCancelOrder.AddOrderCreationSource(OrderCreationSource.SW_DataTest);
                        Orders.Add(MyCancelOrder);
                    }
                    // One CancelOrders call carries the whole batch, and an empty batch is still
                    // sent when nothing is active.
                    await _swFunnel.CancelOrders(Orders);

                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, "CancelAllActiveOrders");
                    }
                    catch (Exception) { }
                }
            });
        }


        private void OnePrivateDataRequest()
        {
            Task.Run(async () =>
            {
                try
                {
                    if (_swExchange != null)
                    {

                        // A private exchange of any other type, or a null one, leaves the handler
                        // doing nothing and logging nothing.
                        if (_swExchange.PrivateExchange is KrakenSpotPrivateExchange KrakenSpotPrivateExchange)
                        {
                            await KrakenSpotPrivateExchange.GetBalances();
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, "OnePrivateDataRequest");
                    }
                    catch (Exception) { }
                }
            });
        }

        private void BurstPrivateDataRequest()
        {
            Task.Run(async () =>
            {
                try
                {
                    if (_swExchange != null)
                    {

                        if (_swExchange.PrivateExchange is KrakenSpotPrivateExchange KrakenSpotPrivateExchange)
                        {
                            // Starts NumberOfPrivateCalls GetBalances calls back to back on the
                            // Kraken private client, then awaits them together.
                            List<Task> InTasks = new List<Task>(NumberOfPrivateCalls);
                            for (int i = 0; i < NumberOfPrivateCalls; i++)
                            {
                                InTasks.Add(KrakenSpotPrivateExchange.GetBalances());
                            }

                            await Task.WhenAll(InTasks).WithAggregatedExceptions();
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, "BurstPrivateDataRequest");
                    }
                    catch (Exception) { }
                }
            });
        }

    }
}
