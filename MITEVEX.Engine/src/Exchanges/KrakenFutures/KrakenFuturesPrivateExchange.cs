/*
 * Private-exchange layer for the futures exchange: the constructor passes the Bob, HTTP requestor,
 * service package, SubWay and funnel to PrivateExchangeBase, and the three overrides throw
 * NotImplementedException. None of them is async, so the exception is thrown at the call itself
 * rather than stored in a returned Task, and callers see it before they can await.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace MITEVEX.Engine.Exchanges.KrakenFutures
{
    public class KrakenFuturesPrivateExchange : PrivateExchangeBase
    {
        public KrakenFuturesPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, ServicePackages.IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel) : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            throw new System.NotImplementedException();
        }

        public override Task Init()
        {
            throw new System.NotImplementedException();
        }

        public override Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            throw new System.NotImplementedException();
        }
    }
}
