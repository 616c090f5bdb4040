/*
 * Market data provider that adds nothing to its base class; Init completes at once without doing
 * any work, so no data source is set up here.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Exchanges.CustomBalance
{
    public class CustomBalanceMarketDataProvider : MarketDataProviderBase
    {
        public CustomBalanceMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage,
            IEngineSubWay subWay, ISWFunnel sWFunnel) : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public override Task Init()
        {
            return Task.CompletedTask;
        }
    }
}
