/*
 * Runs the smart TWAP small-position trade test from a single UI command against every exchange
 * that reports itself fully loaded and ready. The command takes a snapshot of the ready exchanges
 * from _subWay and asks _tradeTesterFactory for a tester for each one, passing it the logger, algo
 * helper and currency converter. It awaits each test before starting the next, so exchanges are
 * tested one at a time.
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
    public partial class FunctionalAlgosTestingViewModel : ViewModelBase
    {
        private ISubWay _subWay;
        private ILogger _logger;
        private IFunctionalTesterFactory _tradeTesterFactory;
        private IExecutionAlgoHelper _executionAlgoHelper;
        private readonly ITheCurrencyConverter _currencyConverter;

        public FunctionalAlgosTestingViewModel(ISubWay subWay, ILogger logger, IFunctionalTesterFactory tradeTesterFactory, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter)
        {
            _subWay = subWay;
            _logger = logger;
            _tradeTesterFactory = tradeTesterFactory;
            _executionAlgoHelper = executionAlgoHelper;
            _currencyConverter = currencyConverter;
        }

        /// <summary>
        /// CommunityToolkit's source generator exposes this private method as a public async
        /// command property with a Command suffix, which is why the class must be partial.
        /// </summary>
        [RelayCommand]
        private async Task TradeIntoSmallPositionUsingSmartTWAP()
        {
            try
            {
                List<ISWExchange> swExchanges = _subWay.GetLoadedSWExchanges().Where(x => x.SWExchangeInfo.IsFullyLoadedAndReady).ToList();

                // When no exchange is ready, the command ends quietly and logs nothing.
                if (swExchanges.Count == 0) return;

                foreach (ISWExchange swExchange in swExchanges)
                {
                    try
                    {
                        IFunctionalTesterBase functionalTester = await _tradeTesterFactory.GetFunctionalTester(_logger, swExchange, _executionAlgoHelper, _currencyConverter);
                        await functionalTester.TradeIntoSmallPositionUsingSmartTWAP();
                    }
                    catch (Exception ex)
                    {
                        // A failure on one exchange is logged, and the loop goes on with the next.
                        await _logger.Error(ex, nameof(TradeIntoSmallPositionUsingSmartTWAP));
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Logging is guarded here so that a failing logger cannot throw out of the
                    // command.
                    await _logger.Error(ex, nameof(TradeIntoSmallPositionUsingSmartTWAP));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
