/*
 * Provides four UI commands that run position tests through per-exchange testers: switching to
 * one-way or hedge position mode, and opening small positions with market orders or with
 * into-the-money IOC limit orders. Each command filters _subWay's loaded exchanges down to those
 * that are fully loaded and ready, and copies them into a list. For each exchange it awaits a
 * tester from _tradeTesterFactory and then the matching tester method, strictly in sequence.
 * Errors from a single exchange are logged and skipped. Errors outside the loop are logged inside
 * a guard that swallows logger failures, so no exception leaves a command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Input;

using DynamicData;
using DynamicData.Binding;

using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;

using VirtualGrid.Common;

namespace BriveZa.DevTools.ViewModels.FunctionalTesting
{
    public partial class FunctionalSWExchangeWithCostsTestingViewModel : ViewModelBase
    {
        /// <summary>
        /// Only _subWay, _logger and _tradeTesterFactory are called here; the algo helper and
        /// currency converter are only forwarded to the factory.
        /// </summary>
        private ISubWay _subWay;
        private ILogger _logger;
        private IFunctionalTesterFactory _tradeTesterFactory;
        private IExecutionAlgoHelper _executionAlgoHelper;
        private readonly ITheCurrencyConverter _currencyConverter;

        /// <summary>
        /// All five arguments are stored as given and none is checked. A null only shows up when a
        /// command runs, and it then lands in the outer catch.
        /// </summary>
        public FunctionalSWExchangeWithCostsTestingViewModel(ISubWay subWay, ILogger logger, IFunctionalTesterFactory tradeTesterFactory, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter)
        {
            _subWay = subWay;
            _logger = logger;
            _tradeTesterFactory = tradeTesterFactory;
            _executionAlgoHelper = executionAlgoHelper;
            _currencyConverter = currencyConverter;
        }

        [RelayCommand]
        private async Task SwitchPositionModeToOneWay()
        {
            try
            {
                // Only exchanges whose SWExchangeInfo.IsFullyLoadedAndReady is true are tested.
                // For example, with three loaded exchanges of which one is still loading, the loop
                // runs twice.
                List<ISWExchange> swExchanges = _subWay.GetLoadedSWExchanges().Where(x => x.SWExchangeInfo.IsFullyLoadedAndReady).ToList();

                if (swExchanges.Count == 0) return;

                foreach (ISWExchange swExchange in swExchanges)
                {
                    try
                    {
                        // Each tester is awaited before the next starts, rather than all at once,
                        // so a slow exchange delays every exchange after it.
                        IFunctionalTesterBase functionalTester = await _tradeTesterFactory.GetFunctionalTester(_logger, swExchange, _executionAlgoHelper, _currencyConverter);
                        await functionalTester.SwitchPositionModeToOneWay();
                    }
                    catch (Exception ex)
                    {
                        // A failed exchange is logged under the command's name, and the loop moves
                        // on to the next exchange.
                        await _logger.Error(ex, nameof(SwitchPositionModeToOneWay));
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await _logger.Error(ex, nameof(SwitchPositionModeToOneWay));
                }
                catch (Exception)
                {
                }
            }
        }

        [RelayCommand]
        private async Task SwitchPositionModeToHedgeMode()
        {
            try
            {
                List<ISWExchange> swExchanges = _subWay.GetLoadedSWExchanges().Where(x => x.SWExchangeInfo.IsFullyLoadedAndReady).ToList();

                if (swExchanges.Count == 0) return;

                foreach (ISWExchange swExchange in swExchanges)
                {
                    try
                    {
                        IFunctionalTesterBase functionalTester = await _tradeTesterFactory.GetFunctionalTester(_logger, swExchange, _executionAlgoHelper, _currencyConverter);
                        await functionalTester.SwitchPositionModeToHedgeMode();
                    }
                    catch (Exception ex)
                    {
                        await _logger.Error(ex, nameof(SwitchPositionModeToHedgeMode));
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await _logger.Error(ex, nameof(SwitchPositionModeToHedgeMode));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The toolkit generates this as OpenSmallPositionsUsingMarketOrdersCommand, and like the
        /// other commands it takes no parameter.
        /// </summary>
        [RelayCommand]
        private async Task OpenSmallPositionsUsingMarketOrders()
        {
            try
            {
                List<ISWExchange> swExchanges = _subWay.GetLoadedSWExchanges().Where(x => x.SWExchangeInfo.IsFullyLoadedAndReady).ToList();

                if (swExchanges.Count == 0) return;

                foreach (ISWExchange swExchange in swExchanges)
                {
                    try
                    {
                        IFunctionalTesterBase functionalTester = await _tradeTesterFactory.GetFunctionalTester(_logger, swExchange, _executionAlgoHelper, _currencyConverter);
                        // Nothing in this loop undoes the work done on earlier exchanges when a
                        // later one fails.
                        await functionalTester.OpenSmallPositionsUsingMarketOrders();
                    }
                    catch (Exception ex)
                    {
                        await _logger.Error(ex, nameof(OpenSmallPositionsUsingMarketOrders));
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await _logger.Error(ex, nameof(OpenSmallPositionsUsingMarketOrders));
                }
                catch (Exception)
                {
                }
            }
        }

        [RelayCommand]
        private async Task OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders()
        {
            try
            {
                List<ISWExchange> swExchanges = _subWay.GetLoadedSWExchanges().Where(x => x.SWExchangeInfo.IsFullyLoadedAndReady).ToList();

                if (swExchanges.Count == 0) return;

                foreach (ISWExchange swExchange in swExchanges)
                {
                    try
                    {
                        IFunctionalTesterBase functionalTester = await _tradeTesterFactory.GetFunctionalTester(_logger, swExchange, _executionAlgoHelper, _currencyConverter);
                        // This command differs from the market-order command only in this call;
                        // the filtering, per-exchange tester creation and logging are the same.
                        await functionalTester.OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders();
                    }
                    catch (Exception ex)
                    {
                        // If this log call throws, the exception skips the remaining exchanges and
                        // is logged once more by the outer catch.
                        await _logger.Error(ex, nameof(OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders));
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await _logger.Error(ex, nameof(OpenSmallPositionsUsingIntoTheMoneyIOCLimitOrders));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
