/*
 * Provides three UI commands that follow one pattern and differ only in which tester method they
 * call: TestPublicData, ListTradeableExchangeInstrumentKindsFromSWInstruments and
 * ListTradeablePerpsWithTheSmallestMinValue. Each command takes a snapshot of the exchanges from
 * _subWay whose info says they are fully loaded and ready. It then gets a tester for each exchange
 * from _tradeTesterFactory and awaits the matching tester method, one exchange after another.
 * Errors are logged under the command's name at two levels: per exchange, so the loop continues,
 * and around the whole command, so nothing escapes to the caller.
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
    public partial class FunctionalBobTestingViewModel : ViewModelBase
    {
        /// <summary>
        /// _subWay is only read for its loaded exchanges, and the other four fields are passed
        /// straight to the factory. _logger is also used for this class's own error reports.
        /// </summary>
        private ISubWay _subWay;
        private ILogger _logger;
        private ITheCurrencyConverter _currencyConverter;
        private IFunctionalTesterFactory _tradeTesterFactory;
        private IExecutionAlgoHelper _executionAlgoHelper;

        public FunctionalBobTestingViewModel(ISubWay subWay, ILogger logger, IFunctionalTesterFactory tradeTesterFactory, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter)
        {
            _subWay = subWay;
            _logger = logger;
            _currencyConverter = currencyConverter;
            _tradeTesterFactory = tradeTesterFactory;
            _executionAlgoHelper = executionAlgoHelper;
        }

        /// <summary>
        /// The toolkit generates a public TestPublicDataCommand from this method, and the partial
        /// class declaration makes room for that generated code.
        /// </summary>
        [RelayCommand]
        private async Task TestPublicData()
        {
            try
            {
                // ToList fixes the set of ready exchanges when the command starts, so the loop
                // works on that snapshot even if GetLoadedSWExchanges would return different
                // exchanges later.
                List<ISWExchange> swExchanges = _subWay.GetLoadedSWExchanges().Where(x => x.SWExchangeInfo.IsFullyLoadedAndReady).ToList();

                if (swExchanges.Count == 0) return;

                foreach (ISWExchange swExchange in swExchanges)
                {
                    try
                    {
                        // A tester is requested from the factory for each exchange on every run,
                        // and nothing in this class keeps it afterwards.
                        IFunctionalTesterBase functionalTester = await _tradeTesterFactory.GetFunctionalTester(_logger, swExchange, _executionAlgoHelper, _currencyConverter);
                        await functionalTester.TestPublicData();
                    }
                    catch (Exception ex)
                    {
                        // If logging here throws too, that exception leaves the loop and reaches
                        // the outer catch, so the remaining exchanges are skipped.
                        await _logger.Error(ex, nameof(TestPublicData));
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await _logger.Error(ex, nameof(TestPublicData));
                }
                catch (Exception)
                {
                }
            }
        }

        [RelayCommand]
        private async Task ListTradeableExchangeInstrumentKindsFromSWInstruments()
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
                        await functionalTester.ListTradeableExchangeInstrumentKindsFromSWInstruments();
                    }
                    catch (Exception ex)
                    {
                        await _logger.Error(ex, nameof(ListTradeableExchangeInstrumentKindsFromSWInstruments));
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // The empty catch below swallows any failure of this second logging attempt,
                    // so the command still completes.
                    await _logger.Error(ex, nameof(ListTradeableExchangeInstrumentKindsFromSWInstruments));
                }
                catch (Exception)
                {
                }
            }
        }

        [RelayCommand]
        private async Task ListTradeablePerpsWithTheSmallestMinValue()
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
                        await functionalTester.ListTradeablePerpsWithTheSmallestMinValue();
                    }
                    catch (Exception ex)
                    {
                        await _logger.Error(ex, nameof(ListTradeablePerpsWithTheSmallestMinValue));
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await _logger.Error(ex, nameof(ListTradeablePerpsWithTheSmallestMinValue));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
