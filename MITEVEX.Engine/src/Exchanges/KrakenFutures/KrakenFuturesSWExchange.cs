/*
 * Trading layer for the futures exchange on top of SWExchangeBase, which receives the private
 * exchange, service package, SubWay, classification helper and funnel unchanged.
 * SupportedExchangeInstrumentKinds, CancelOrder and AssignClientIdToOrder throw
 * NotImplementedException. None of them is async, so the two Task-returning overrides throw at the
 * call rather than returning a faulted Task.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.EngineModels;
using System.Collections.Generic;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.KrakenFutures
{
    public class KrakenFuturesSWExchange : SWExchangeBase
    {
        public KrakenFuturesSWExchange(PrivateExchangeBase privateExchangeBase, ExchangeServicePackage exchangeServicePackage, SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel) : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
        {

        }

        public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds()
        {
            throw new System.NotImplementedException();
        }

        public override Task<SWTradeFeedback> CancelOrder(SWCancelOrder order)
        {
            throw new System.NotImplementedException();
        }

        protected override Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
        {
            throw new System.NotImplementedException();
        }
    }
}
