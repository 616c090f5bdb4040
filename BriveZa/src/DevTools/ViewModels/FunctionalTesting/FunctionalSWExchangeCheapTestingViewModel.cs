/*
 * Provides three UI commands that act on account settings and orders through per-exchange testers:
 * switching position mode to one-way, switching to hedge mode, and placing out-of-the-money
 * orders. Every command runs on a snapshot of the exchanges that _subWay reports as fully loaded
 * and ready. It gets a tester for each one from _tradeTesterFactory, passing the logger, algo
 * helper and currency converter, and awaits the tester call for one exchange before moving to the
 * next. Failures are caught and logged per exchange, and again around the whole command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Input;

using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;

using VirtualGrid.Common;

namespace BriveZa.DevTools.ViewModels.FunctionalTesting
{
    public partial class FunctionalSWExchangeCheapTestingViewModel : ViewModelBase
    {
        /// <summary>
        /// Only _subWay, _logger and _tradeTesterFactory are called here; the algo helper and
        /// currency converter are only handed to the factory.
        /// </summary>
        private ISubWay _subWay;
        private ILogger _logger;
        private ITheCurrencyConverter _currencyConverter;
        private IFunctionalTesterFactory _tradeTesterFactory;
        private IExecutionAlgoHelper _executionAlgoHelper;

        public FunctionalSWExchangeCheapTestingViewModel(ISubWay subWay, ILogger logger, IFunctionalTesterFactory tradeTesterFactory, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter)
        {
            _subWay = subWay;
            _logger = logger;
            _currencyConverter = currencyConverter;
            _tradeTesterFactory = tradeTesterFactory;
            _executionAlgoHelper = executionAlgoHelper;
        }

        /// <summary>
        /// Exposed through the toolkit-generated SwitchPositionModeToOneWayCommand property.
        /// </summary>
        [RelayCommand]
        private async Task SwitchPositionModeToOneWay()
        {
            try
            {
                List<ISWExchange> swExchanges = _subWay.GetLoadedSWExchanges().Where(x => x.SWExchangeInfo.IsFullyLoadedAndReady).ToList();

                // An empty snapshot ends the command without a log entry, so a run made before any
                // exchange is ready leaves no trace.
                if (swExchanges.Count == 0) return;

                foreach (ISWExchange swExchange in swExchanges)
                {
                    try
                    {
                        IFunctionalTesterBase functionalTester = await _tradeTesterFactory.GetFunctionalTester(_logger, swExchange, _executionAlgoHelper, _currencyConverter);
                        await functionalTester.SwitchPositionModeToOneWay();
                    }
                    catch (Exception ex)
                    {
                        // Exchanges already switched stay switched when a later one fails, because
                        // nothing here reverts them; the loop just carries on.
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
                        // This command mirrors the one-way command except for this call, so a run
                        // with some failed calls can leave exchanges in different modes.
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

        [RelayCommand]
        private async Task PlaceOutTheMoneyOrders()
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
                        // The tester method is OpenOutTheMoneyOrders, but errors below are logged
                        // under the command name PlaceOutTheMoneyOrders, so log searches must use
                        // the command name.
                        await functionalTester.OpenOutTheMoneyOrders();
                    }
                    catch (Exception ex)
                    {
                        await _logger.Error(ex, nameof(PlaceOutTheMoneyOrders));
                    }
                }
            }
            catch (Exception ex)
            {
                // If this second logging attempt also fails, the empty catch drops the error and
                // the command still completes normally.
                try
                {
                    await _logger.Error(ex, nameof(PlaceOutTheMoneyOrders));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
