using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.HTX
{
    /// <summary>
    /// An HTX account in the engine: spot markets only. Trading goes through the base's defaults.
    /// </summary>
    public class HTXSWExchange : SWExchangeBase
    {
        public HTXSWExchange(PrivateExchangeBase privateExchangeBase, ExchangeServicePackage exchangeServicePackage, SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel)
            : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
        {
        }

        public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds() => [ExchangeInstrumentKind.Spot];

        /// <summary>
        /// HTX takes up to 64 characters as client-order-id.
        /// </summary>
        protected override async Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
        {
            order.ClientOrderId = await GetBaseClientOrderId(false, 64, false, order.OrderCreationSource);
            sWPlaceOrderFeedback.ClientOrderId = order.ClientOrderId;
            _orderCreationSource.TryAdd(order.ClientOrderId, (order.OrderCreationSource, order.SourceGuid ?? Guid.Empty));
        }
    }
}
