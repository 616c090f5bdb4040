using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.GateIO
{
    /// <summary>
    /// A Gate account in the engine: spot markets only. Trading goes through the base's defaults.
    /// </summary>
    public class GateIOSWExchange : SWExchangeBase
    {
        public GateIOSWExchange(PrivateExchangeBase privateExchangeBase, ExchangeServicePackage exchangeServicePackage, SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel)
            : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
        {
        }

        public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds() => [ExchangeInstrumentKind.Spot];

        /// <summary>
        /// Gate takes the client's reference as "text", starting "t-", up to 30 characters in all.
        /// </summary>
        protected override async Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
        {
            order.ClientOrderId = "t-" + await GetBaseClientOrderId(false, 28, false, order.OrderCreationSource);
            sWPlaceOrderFeedback.ClientOrderId = order.ClientOrderId;
            _orderCreationSource.TryAdd(order.ClientOrderId, (order.OrderCreationSource, order.SourceGuid ?? Guid.Empty));
        }
    }
}
