/*
 * Exposes seven commands that a developer tool binds to, each firing one HyperLiquid request or a
 * concurrent burst of them so request-rate handling can be watched. Every handler queues its work
 * with Task.Run and returns at once, so the UI thread never waits and a command can be invoked
 * again while an earlier run is still going. Public bursts go through the market data provider,
 * order bursts through the functional tester, and private bursts through the exchange's private
 * client. Burst sizes come from three bindable counters. Any exception inside a run goes to
 * GlobalServices.Logger, and a failure of the logger itself is swallowed, so nothing escapes the
 * background task.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.HyperLiquid;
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
    public partial class HyperLiquidRateLimitExerciserViewModel : ViewModelBase
    {
        private readonly HyperLiquidMarketDataProvider _hyperLiquidMarketDataProvider;
        /// <summary>
        /// Nullable; the cancel and private-data commands check it and do nothing when it is null.
        /// </summary>
        private readonly SWExchangeBase? _swExchange;
        /// <summary>
        /// Nullable; CancelAllActiveOrders returns without work when this or the exchange is null.
        /// </summary>
        private readonly SWFunnel? _swFunnel;
        private readonly HyperLiquidFunctionalTester _functionalTester;

        /// <summary>
        /// The generator turns this into the public NumberOfPublicCalls property that
        /// BurstPublicDataRequest reads, which is why the class is partial.
        /// </summary>
        [ObservableProperty]
        private int _numberOfPublicCalls = 50;

        [ObservableProperty]
        private int _numberOfPrivateCalls = 50;

        /// <summary>
        /// Number of concurrent OpenOutTheMoneyLong calls that PlaceManyOTMLongRequest starts.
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
        /// The exchange and funnel may be null; then the cancel and private-data commands become
        /// no-ops, while the public and order-placement commands still run.
        /// </summary>
        public HyperLiquidRateLimitExerciserViewModel(  SWExchangeBase? swExchange
                                                            , SWFunnel? swFunnel
                                                            , HyperLiquidFunctionalTester functionalTester
                                                            , HyperLiquidMarketDataProvider marketDataProvider) : base()
        {
            _hyperLiquidMarketDataProvider = marketDataProvider;
            _swExchange = swExchange;
            _swFunnel = swFunnel;
            _functionalTester = functionalTester;

            // ReactiveCommand.Create wraps a synchronous action, so each command counts as
            // finished once its handler has queued the Task.Run, not when the requests finish.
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
                    // Runs on a thread-pool thread, and the returned data is discarded.
                    await _hyperLiquidMarketDataProvider.GetPerpsMetaAndAssetContexts("");
                }
                catch (Exception ex)
                {
                    // Awaits logging inside its own try, so a logger failure ends the run quietly
                    // instead of faulting the unobserved Task.Run task.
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
                    // The capacity is read once, but the loop bound rereads the property on each
                    // pass, so a UI change mid-loop alters the count. A negative value makes this
                    // constructor throw, which the catch logs. Zero gives an empty list that
                    // WhenAll completes at once.
                    List<Task> InTasks = new List<Task>(NumberOfPublicCalls);
                    // Every call is started before any is awaited, so with the default of 50 there
                    // are 50 requests outstanding together rather than one after another.
                    for (int i = 0; i < NumberOfPublicCalls; i++)
                    {
                       InTasks.Add(_hyperLiquidMarketDataProvider.GetPerpsMetaAndAssetContexts(""));
                    }
                    
                    // The catch only sees a failure after WhenAll has completed, by which point
                    // every call in the burst has ended.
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
                    // The symbol literal is passed to the tester as it stands.
                    await _functionalTester.OpenOutTheMoneyLong("BTCUSDC-Perp(USDC)");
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
                    // Same list and loop pattern as the public burst, with the same zero and
                    // negative cases.
                    List<Task> InTasks = new List<Task>(NumberOfOrderPlacementCalls);
                    for (int i = 0; i < NumberOfOrderPlacementCalls; i++)
                    {
                        // Placements are started back to back, so the default of 8 puts eight
                        // OpenOutTheMoneyLong calls in flight at once.
                        InTasks.Add(_functionalTester.OpenOutTheMoneyLong("BTCUSDC-Perp(USDC)"));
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
                    // With no exchange to list orders from or no funnel to send cancels through,
                    // the run ends without logging anything.
                    if (_swExchange == null || _swFunnel == null)
                        return;       

                    List<MITEVEX.Models.EngineModels.SWCancelOrder> Orders = new List<MITEVEX.Models.EngineModels.SWCancelOrder>();

                    // Only orders whose IsActive is set are collected. The list is taken once, so
                    // an order that becomes active after this pass is left alone.
                    foreach (var activeOrder in _swExchange.GetOrders().Where(x => x.IsActive))
                    {
                        // Every cancel carries the same key UniqueId from this exchange's info,
                        // paired with one order's Id.
                        var MyCancelOrder = new MITEVEX.Models.EngineModels.SWCancelOrder
                        {
                            ApiKeyUniqueId = _swExchange.SWExchangeInfo.KeyDTO.UniqueId,
                            OrderId = activeOrder.Id
                        };

                        // Tags each cancel with the SW_DataTest source before it is queued.
                        MyCancelOrder.AddOrderCreationSource(OrderCreationSource.SW_DataTest);
                        Orders.Add(MyCancelOrder);
                    }
                    // Sends all cancels in one CancelOrders call. When no order is active, the
                    // empty list is still passed.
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

                        // Calls only when the private exchange is a HyperLiquidPrivateExchange.
                        // Any other type, like a null exchange, ends the run with no call and no
                        // log entry.
                        if (_swExchange.PrivateExchange is HyperLiquidPrivateExchange hyperLiquidPrivateExchange)
                        {
                            await hyperLiquidPrivateExchange.GetSpotBalances();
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

                        if (_swExchange.PrivateExchange is HyperLiquidPrivateExchange hyperLiquidPrivateExchange)
                        {
                            // Bursts NumberOfPrivateCalls (default 50) concurrent GetSpotBalances
                            // calls against the private client, under the same type check as the
                            // single read.
                            List<Task> InTasks = new List<Task>(NumberOfPrivateCalls);
                            for (int i = 0; i < NumberOfPrivateCalls; i++)
                            {
                                InTasks.Add(hyperLiquidPrivateExchange.GetSpotBalances());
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
