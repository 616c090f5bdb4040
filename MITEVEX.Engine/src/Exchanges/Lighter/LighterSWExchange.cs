using MITEVEX.Core.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Lighter
{
    /// <summary>
    /// A Lighter account in the engine. Its bob lists every market under the TradFi kind; trading
    /// goes through the base's defaults.
    /// </summary>
    public class LighterSWExchange : SWExchangeBase
    {
        public LighterSWExchange(PrivateExchangeBase privateExchangeBase, ExchangeServicePackage exchangeServicePackage, SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel)
            : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
        {
        }

        public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds() => [ExchangeInstrumentKind.TradFi];

        /// <summary>
        /// Withdraws this account's approval of the builder-code integrator (the dev tools' revoke tool).
        /// </summary>
        public Task RevokeIntegrator() => ((LighterPrivateExchange)PrivateExchange).RevokeIntegrator();

        /// <summary>
        /// The rate-limit exerciser's bursts: more queries at once than the topic's bucket holds
        /// (90 a minute on the explorer, 60 on the mainnet), so its queue fills.
        /// </summary>
        public Task BurstExplorerTopic() => Burst(marketDataProvider => marketDataProvider.GetLighterMarkets());

        public Task BurstMainNetStandardTopic() => Burst(marketDataProvider => marketDataProvider.GetMainNetStatus());

        private const int BurstSize = 100;

        private Task Burst(Func<LighterMarketDataProvider, Task> query)
        {
            var marketDataProvider = (LighterMarketDataProvider)PrivateExchange.MarketDataProviderBase;
            return Task.WhenAll(Enumerable.Range(0, BurstSize).Select(_ => query(marketDataProvider))).WithAggregatedExceptions();
        }

        /// <summary>
        /// Lighter takes a numeric client order index.
        /// </summary>
        protected override async Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
        {
            order.ClientOrderId = await GetBaseClientOrderId(true, orderCreationSource: order.OrderCreationSource);
            sWPlaceOrderFeedback.ClientOrderId = order.ClientOrderId;
            _orderCreationSource.TryAdd(order.ClientOrderId, (order.OrderCreationSource, order.SourceGuid ?? Guid.Empty));
        }
    }
}
