/*
 * Market data provider for the futures exchange that hands the requestor, service package, SubWay
 * and funnel to MarketDataProviderBase. Its only own member, Init, is not async, so it throws
 * NotImplementedException directly when called.
 */
using MITEVEX.Models.Interfaces;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.KrakenFutures
{
    public class KrakenFuturesMarketDataProvider : MarketDataProviderBase
    {
        public KrakenFuturesMarketDataProvider(IEngineHttpRequestorBase requestor, ServicePackages.IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel) : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public override Task Init()
        {
            throw new System.NotImplementedException();
        }
    }
}
