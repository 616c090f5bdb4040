using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.KrakenSpot
{
    /// <summary>
    /// A Kraken spot account in the engine: spot and margin pairs. Trading goes through the base's defaults.
    /// </summary>
    public class KrakenSpotSWExchange : SWExchangeBase
    {
        public KrakenSpotSWExchange(PrivateExchangeBase privateExchangeBase, ExchangeServicePackage exchangeServicePackage, SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel)
            : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
        {
        }

        public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds() => [ExchangeInstrumentKind.Spot, ExchangeInstrumentKind.Margin];

        /// <summary>
        /// Kraken takes a 32-bit number as the client's order reference.
        /// </summary>
        protected override async Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
        {
            order.ClientOrderId = await GetBaseClientOrderId(true, 9, false, order.OrderCreationSource);
            sWPlaceOrderFeedback.ClientOrderId = order.ClientOrderId;
            _orderCreationSource.TryAdd(order.ClientOrderId, (order.OrderCreationSource, order.SourceGuid ?? Guid.Empty));
        }
    }
}
