/*
 * Drives Lighter-specific request bursts and a bulk order cancel from a developer tool, with no
 * adjustable counts. Two commands hand the burst itself to the exchange when it is a
 * LighterSWExchange, and one delegates to the functional tester. Each handler runs its work
 * through Task.Run and returns immediately, logs any exception under its own name, and drops
 * exceptions thrown while logging.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.Lighter;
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
    public class LighterRateLimitExerciserViewModel : ViewModelBase
    {
        /// <summary>
        /// Declared non-nullable, yet CancelAllActiveOrders still checks it for null before use.
        /// </summary>
        private readonly SWExchangeBase _swExchange; 
        private readonly SWFunnel _swFunnel;
        private readonly LighterFunctionalTester _functionalTester;

        public ICommand BurstExplorerTopicCommand { get; }
        public ICommand BurstMainNetStandardTopicCommand { get; }
        public ICommand BurstMainNetSendTxTopicCommand { get; }

        public ICommand CancelAllActiveOrdersCommand { get; }

        /// <summary>
        /// Unlike the other exercisers, this class takes no market data provider and exposes no
        /// counter properties, so burst sizes are decided inside the called methods.
        /// </summary>
        public LighterRateLimitExerciserViewModel(SWExchangeBase swExchange
                                                    , SWFunnel swFunnel
                                                    , LighterFunctionalTester functionalTester) : base()
        {
            _swFunnel = swFunnel;
            _swExchange = swExchange;
            _functionalTester = functionalTester;

            // Each command wraps a synchronous handler, so it finishes as soon as the work is
            // queued, and repeated presses start overlapping runs.
            BurstExplorerTopicCommand = ReactiveCommand.Create(BurstExplorerTopic);
            BurstMainNetStandardTopicCommand = ReactiveCommand.Create(BurstMainNetStandardTopic);
            BurstMainNetSendTxTopicCommand = ReactiveCommand.Create(BurstMainNetSendTxTopic);
            CancelAllActiveOrdersCommand = ReactiveCommand.Create(CancelAllActiveOrders);
        }

        private void BurstExplorerTopic()
        {
            Task.Run(async () =>
            {
                try
                {
                    // Does nothing when the exchange is not a LighterSWExchange, and writes no log
                    // entry in that case.
                    if(_swExchange is LighterSWExchange MyLighterSWExchange)
                        await MyLighterSWExchange.BurstExplorerTopic();
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, "BurstExplorerTopic");
                    }
                    catch(Exception) { }
                }
            });
                        
        }

        private void BurstMainNetStandardTopic()
        {
            Task.Run(async () =>
            {
                try
                {
                    // Same type check as the explorer burst, calling BurstMainNetStandardTopic
                    // instead.
                    if(_swExchange is LighterSWExchange MyLighterSWExchange)
                        await MyLighterSWExchange.BurstMainNetStandardTopic();
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, "BurstMainNetStandardTopic");
                    }
                    catch (Exception) { }
                }
            });
        }

        private void BurstMainNetSendTxTopic()
        {
            Task.Run(async () =>
            {
                try
                {
                    // Unlike the other two bursts, this needs no exchange type check and calls the
                    // tester directly with no count argument.
                    await _functionalTester.OpenOutTheMoneyOrders();
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, "BurstMainNetSendTxTopic");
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
                    // Quits silently when either dependency is null.
                    if (_swExchange == null || _swFunnel == null)
                        return;

                    List<MITEVEX.Models.EngineModels.SWCancelOrder> Orders = new List<MITEVEX.Models.EngineModels.SWCancelOrder>();

                    // Builds one cancel for each order flagged IsActive at the moment GetOrders is
                    // read.
                    foreach (var activeOrder in _swExchange.GetOrders().Where(x => x.IsActive))
                    {
                        // Every cancel uses the key UniqueId from this exchange's info together
                        // with the order's Id.
                        var MyCancelOrder = new MITEVEX.Models.EngineModels.SWCancelOrder
                        {
                            ApiKeyUniqueId = _swExchange.SWExchangeInfo.KeyDTO.UniqueId,
                            OrderId = activeOrder.Id
                        };

                        // Tags the cancel with the SW_DataTest source.
                        MyCancelOrder.AddOrderCreationSource(OrderCreationSource.SW_DataTest);
                        Orders.Add(MyCancelOrder);
                    }
                    // Sends the whole batch in one call, even when the batch is empty.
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


    }
}
