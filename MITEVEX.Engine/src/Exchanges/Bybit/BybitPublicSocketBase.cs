/*
 * Holds the subscription helpers shared by the spot, linear and inverse public sockets, which add
 * only their URLs. Each helper builds a dotted topic string from a topic name, optional parameters
 * and the exchange symbol. It then hands that string and the caller's subscribeType to the
 * inherited Subscribe.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    public abstract class BybitPublicSocketBase : BybitSocketBase
    {
        public BybitPublicSocketBase(
            Func<BybitSocketResponse, Task> messageHandler,
            ApiKey key,
            ILogger logger,
            string name,
            string description,
            ServicePackages.IEngineExchangeServicePackage exchangeServicePackage,
            ISWFunnel sWFunnel
            ) : base(messageHandler, key, logger, name, description, exchangeServicePackage, sWFunnel)
        {
            // The derived constructors add nothing of their own, so every public socket gets this
            // 20000 value.
            MaximumMessageProcessDelay = 20000;
        }
        /// <summary>
        /// For symbol BTCUSDT, the topic is the tickers name followed by ".BTCUSDT"; the symbol is
        /// used exactly as given.
        /// </summary>
        public async Task SubscribeToTickers(MITEVEX.Models.EngineModels.SWSubscribeType subscribeType, string symbolExchange)
        {
            await Subscribe(subscribeType, Bybit_Public_Socket_Topics.tickers + "." + symbolExchange);
        }

        public async Task SubscribeToTrades(MITEVEX.Models.EngineModels.SWSubscribeType subscribeType, string symbolExchange)
        {
            await Subscribe(subscribeType, Bybit_Public_Socket_Topics.publicTrade + "." + symbolExchange);
        }

        /// <summary>
        /// The 1000 segment is hard-coded to match L1000 in the method name, so any other depth
        /// would need its own method.
        /// </summary>
        public async Task SubscribeToOrderBook_L1000(MITEVEX.Models.EngineModels.SWSubscribeType subscribeType, string symbolExchange)
        {
            await Subscribe(subscribeType, Bybit_Public_Socket_Topics.orderbook + ".1000." + symbolExchange);
        }

        /// <summary>
        /// The interval comes before the symbol: interval "1" with BTCUSDT gives the kline name
        /// followed by ".1.BTCUSDT".
        /// </summary>
        public async Task SubscribeToKline(MITEVEX.Models.EngineModels.SWSubscribeType subscribeType, string symbolExchange, string interval)
        {
            await Subscribe(subscribeType, $"{Bybit_Public_Socket_Topics.kline}.{interval}.{symbolExchange}");
        }
    }
}
