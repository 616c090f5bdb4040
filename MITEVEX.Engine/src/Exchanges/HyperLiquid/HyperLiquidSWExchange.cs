/*
 * Declares spot and perpetual-contract support for a HyperLiquid wallet and stamps each placed
 * order with a client order id, leaving the rest of trading to the base class.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.HyperLiquid
{
    /// <summary>
    /// A HyperLiquid wallet in the engine: spot and perpetuals. Trading goes through the base's defaults.
    /// </summary>
    public class HyperLiquidSWExchange : SWExchangeBase
    {
        public HyperLiquidSWExchange(PrivateExchangeBase privateExchangeBase, ExchangeServicePackage exchangeServicePackage, SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel)
            : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
        {
        }

        /// <summary>
        /// Builds a new list on each call; margin is not among these kinds, unlike Kraken spot's.
        /// </summary>
        public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds() => [ExchangeInstrumentKind.Spot, ExchangeInstrumentKind.PerpetualContract];

        /// <summary>
        /// HyperLiquid takes a 128-bit hex client order id.
        /// </summary>
        protected override async Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
        {
            order.ClientOrderId = await GetBaseClientOrderId(false, 34, true, order.OrderCreationSource);
            // The feedback carries the same id that the order is sent with.
            sWPlaceOrderFeedback.ClientOrderId = order.ClientOrderId;
            // TryAdd keeps the first entry if the id is already present, and an order without a
            // SourceGuid is recorded under Guid.Empty.
            _orderCreationSource.TryAdd(order.ClientOrderId, (order.OrderCreationSource, order.SourceGuid ?? Guid.Empty));
        }
    }
}
