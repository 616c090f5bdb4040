/*
 * Picks the functional tester class that matches an account's venue and returns it as an
 * IFunctionalTesterBase, so callers run every venue's live checks through one interface. The venue
 * is read from the exchange's IBob.ExchangeName. Each tester gets the same exchange, logger,
 * execution-algo helper and currency converter passed in here, with the exchange moved to the
 * first argument.
 */
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.TradeTesting
{
    /// <summary>
    /// The venue's own tester for an account.
    /// </summary>
    public class FunctionalTesterFactory : IFunctionalTesterFactory
    {
        /// <summary>
        /// This method is not async, so for a venue with no tester the NotImplementedException
        /// leaves the call directly rather than as a faulted task. That matters to a caller that
        /// stores the task before awaiting it.
        /// </summary>
        public Task<IFunctionalTesterBase> GetFunctionalTester(ILogger logger, ISWExchange swExchange, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter)
        {
            IFunctionalTesterBase tester = swExchange.IBob.ExchangeName switch
            {
                ExchangeName.Binance => new Binance.BinanceFunctionalTester(swExchange, logger, executionAlgoHelper, currencyConverter),
                ExchangeName.Bitget => new Bitget.BitgetFunctionalTester(swExchange, logger, executionAlgoHelper, currencyConverter),
                ExchangeName.Bybit => new Bybit.BybitFunctionalTester(swExchange, logger, executionAlgoHelper, currencyConverter),
                ExchangeName.Coinbase => new Coinbase.CoinbaseFunctionalTester(swExchange, logger, executionAlgoHelper, currencyConverter),
                ExchangeName.Deribit => new Deribit.DeribitFunctionalTester(swExchange, logger, executionAlgoHelper, currencyConverter),
                ExchangeName.HTX => new HTX.HTXFunctionalTester(swExchange, logger, executionAlgoHelper, currencyConverter),
                ExchangeName.HyperLiquid => new HyperLiquid.HyperLiquidFunctionalTester(swExchange, logger, executionAlgoHelper, currencyConverter),
                ExchangeName.KrakenSpot => new KrakenSpot.KrakenSpotFunctionalTester(swExchange, logger, executionAlgoHelper, currencyConverter),
                ExchangeName.Lighter => new Lighter.LighterFunctionalTester(swExchange, logger, executionAlgoHelper, currencyConverter),
                ExchangeName.OKX => new OKX.OKXFunctionalTester(swExchange, logger, executionAlgoHelper, currencyConverter),
                ExchangeName.UPbit => new UPbit.UPbitFunctionalTester(swExchange, logger, executionAlgoHelper, currencyConverter),
                _ => throw new NotImplementedException($"There is no functional tester for {swExchange.IBob.ExchangeName} yet. Please log a feature request."),
            };
            // The tester is built synchronously, so the returned task is already completed.
            return Task.FromResult(tester);
        }
    }
}
