/*
 * Public UPbit websocket for market data. Each subscribe method builds one item for one type and
 * one market code and passes it to the base PerformActualSubscription, so ids take the form
 * type_code, plus _level for orderbooks. Orderbook levels come from the UPbit market data
 * provider, which is queried before every orderbook subscribe or unsubscribe.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.UPbit
{
    public class UPbitPublicBosSocket : UPbitBosSocketBase
    {
        /// <summary>
        /// Used only to look up the orderbook levels a market supports.
        /// </summary>
        private UPbitMarketDataProvider _uPbitMarketDataProvider; 
        
        public override string WsUrlLive { get { return "wss://api.upbit.com/websocket/v1"; } }
        
        public UPbitPublicBosSocket(ApiKey key, ILogger logger,
            Func<UPbitBaseSocketMessage, Task> messageProcessor, UPbitMarketDataProvider uPbitMarketDataProvider, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel) : base(key, logger, messageProcessor, "UPbit Public WebSocket", "UPbit Public WebSocket", false, exchangeServicePackage, sWFunnel)
        {
            _uPbitMarketDataProvider = uPbitMarketDataProvider;
        }

        protected override Task<BosSocketRequestBase> GetAuthenticationRequest()
        {
            throw new NotImplementedException();
        }

        internal async Task SubscribeToTickerFeed(SWSubscribeType subscribeType, string symbolExchange)
        {
            var sub = new UPbitWebSocketSubscriptionItem()
            {
                Codes = new List<string> { symbolExchange },
                Type = "ticker"
            };

            await PerformActualSubscription(subscribeType, sub);
        }

        internal async Task SubscribeToTradeFeed(SWSubscribeType subscribeType, string symbolExchange)
        {
            var sub = new UPbitWebSocketSubscriptionItem()
            {
                Codes = new List<string> { symbolExchange },
                Type = "trade"
            };

            await PerformActualSubscription(subscribeType, sub);
        }

        /// <summary>
        /// The interval is appended to the type, so interval "X" on code "AAA" gives type
        /// "candle.X" and id "candle.X_AAA".
        /// </summary>
        internal async Task SubscribeToCandleFeed(SWSubscribeType subscribeType, string symbolExchange, string interval)
        {
            var sub = new UPbitWebSocketSubscriptionItem()
            {
                Codes = new List<string> { symbolExchange },
                Type = "candle" + "." + interval
            };

            await PerformActualSubscription(subscribeType, sub);
        }

        internal async Task SubscribeToOrderbookSmallestLevel(SWSubscribeType subscribeType, string symbolExchange)
        {
            var levels = await _uPbitMarketDataProvider.GetSupportedLevels(symbolExchange, false);
            // The smallest supported level is chosen, so unsubscribing by the same route reaches
            // the same id, as long as the supported levels have not changed.
            var smallestLevel = levels.SupportedLevels.Min();

            var sub = new UPbitWebSocketOrderBookSubscriptionTypeItem()
            {
                Codes = new List<string> { symbolExchange },
                Type = "orderbook",
                Level = smallestLevel
            };

            await PerformActualSubscription(subscribeType, sub);
        }

        //Just example and default is smallest
        internal async Task SubscribeToOrderbookAllLevels(SWSubscribeType subscribeType, string symbolExchange)
        {
            var levels = await _uPbitMarketDataProvider.GetSupportedLevels(symbolExchange, false);

            foreach (var level in levels.SupportedLevels)
            {
                var sub = new UPbitWebSocketOrderBookSubscriptionTypeItem()
                {
                    Codes = new List<string> { symbolExchange },
                    Type = "orderbook",
                    Level = level
                };

                await PerformActualSubscription(subscribeType, sub);
            }
        }
    }
}
