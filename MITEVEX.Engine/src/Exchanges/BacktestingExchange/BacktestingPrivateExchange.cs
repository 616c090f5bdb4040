/*
 * Stands in for a live exchange's private side during backtests. Initialisation only starts the
 * requestor, every API key is reported valid, and no historical trades are supplied.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.BacktestingExchange
{
    public class BacktestingPrivateExchange : PrivateExchangeBase
    {
        public BacktestingPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel) : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public override async Task Init()
        {
            await Requestor.Init();
        }

        /// <summary>
        /// Any validation parameters pass, so a backtest runs without checking credentials against
        /// an exchange.
        /// </summary>
        public override Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            return Task.FromResult(new SWApiKeyValidationResultInfo() { Valid = true });
        }

        public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            return null;
        }
    }
}
