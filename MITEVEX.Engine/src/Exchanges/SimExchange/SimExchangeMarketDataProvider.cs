/*
 * Serves the simulated exchange's public data to the engine. Init loads the instrument list, and
 * the server's InstrumentsChanged event reloads it. The REST methods run single unauthenticated
 * GETs for a ticker, a book or candles. Each socket subscription keeps its callbacks in one of
 * four dictionaries of callback sets, keyed by exchange symbol or, for candles, by
 * ExchangeCandleSubscription. The subscription is handed to a base-class helper along with Socket
 * as the action that opens or closes the server topic. Every topic delivers to OnSocketMessage,
 * which routes each update to a set by payload type and key, and Dispose unsubscribes every key
 * still held.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Exchanges.SimExchange.Matching;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.SimExchange
{
    /// <summary>
    /// Public data of the simulated exchange: its instruments over REST, and its book, trades,
    /// prices and candles from a REST snapshot followed by the exchange's socket.
    /// </summary>
    public class SimExchangeMarketDataProvider : MarketDataProviderBase
    {
        /// <summary>
        /// Book callbacks by exchange symbol. The set holds a callback once, OnSocketMessage
        /// notifies the set under message.Key, and Dispose unsubscribes the book topic for every
        /// key left here.
        /// </summary>
        private readonly SWConcDictionary<string, ConcurrentHashSet<Func<SimExchangeBookMessage, Task>>> _bookSubscribers = new();
        private readonly SWConcDictionary<string, ConcurrentHashSet<Func<SimExchangeTradeMessage, Task>>> _tradeSubscribers = new();
        private readonly SWConcDictionary<string, ConcurrentHashSet<Func<SimExchangeTickerMessage, Task>>> _tickerSubscribers = new();
        /// <summary>
        /// Keyed by symbol and interval. OnSocketMessage rebuilds this key from the candle's own
        /// Symbol and Interval, so a lookup only matches through the equality of
        /// ExchangeCandleSubscription on those two fields.
        /// </summary>
        private readonly SWConcDictionary<ExchangeCandleSubscription, ConcurrentHashSet<Func<SimExchangeCandleMessage, Task>>> _candleSubscribers = new();

        public SimExchangeMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        /// <summary>
        /// Instruments by Symbol, replaced as a whole by UpdateInstruments.
        /// </summary>
        public SWConcDictionary<string, SimExchangeInstrumentInfo> Instruments { get; } = new();

        /// <summary>
        /// Resolved from ExchangeSite on every access rather than held in a field.
        /// </summary>
        public SimExchangeServer Server => SimExchangeServer.ForSite(ExchangeSite);

        public override async Task Init()
        {
            // The requestor must be ready before UpdateInstruments can query.
            await Requestor.Init();
            // Attached before the first load, so any change raised from this point on triggers a
            // reload instead of slipping in between the load and the attachment.
            Server.InstrumentsChanged += OnInstrumentsChanged;
            await UpdateInstruments();
        }

        /// <summary>
        /// An event handler must be async void, so its caller cannot await or catch anything it
        /// throws; errors are logged here instead of escaping.
        /// </summary>
        private async void OnInstrumentsChanged(object? sender, EventArgs e)
        {
            try
            {
                await UpdateInstruments();
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, nameof(OnInstrumentsChanged));
            }
        }

        public async Task UpdateInstruments()
        {
            // An unauthenticated GET through Query; the reply is a list, keyed next by Symbol.
            var instruments = await Query<List<SimExchangeInstrumentInfo>>(SimExchangeEndpoints.Instruments);
            // ToDictionary throws on two instruments with the same Symbol, and then Instruments
            // keeps its previous content.
            Instruments.UpdateToOnly(instruments.ToDictionary(i => i.Symbol));
            // Raised only after Instruments holds the new set.
            InvokeExchangeInstrumentsUpdated();
        }

        #region REST

        public Task<SimExchangeTickerMessage> GetTicker(string symbolExchange) => Query<SimExchangeTickerMessage>(SimExchangeEndpoints.Ticker, ("symbol", symbolExchange));

        public Task<SimExchangeBookMessage> GetOrderBook(string symbolExchange) => Query<SimExchangeBookMessage>(SimExchangeEndpoints.OrderBook, ("symbol", symbolExchange));

        /// <summary>
        /// Both bounds go to the exchange as query parameters; the exchange does the filtering, not
        /// this method.
        /// </summary>
        public Task<List<SimExchangeCandleMessage>> GetCandles(string symbolExchange, DateTime fromUTC, DateTime toUTC)
        {
            // The round-trip "O" format keeps the DateTime's Kind, so a value of Kind Utc is sent
            // with a trailing Z.
            return Query<List<SimExchangeCandleMessage>>(SimExchangeEndpoints.Candles, ("symbol", symbolExchange), ("from", fromUTC.ToString("O")), ("to", toUTC.ToString("O")));
        }

        /// <summary>
        /// Every public call goes through here as a GET without authentication. Parameters are
        /// added in the order given, and Result unwraps the requestor's response object.
        /// </summary>
        private async Task<T> Query<T>(string endPoint, params (string Key, string Value)[] parameters)
        {
            var qp = new QueryParameters { EndPoint = endPoint, Method = HttpMethod.Get, PerformAuthentication = false };
            foreach (var (key, value) in parameters)
            {
                qp.Parameters.Add(key, value);
            }
            return (await Requestor.Query<T>(qp)).Result;
        }

        #endregion

        #region Socket

        public Task SubscribeToOrderBook(SWSubscribeType subscribeType, string symbolExchange, Func<SimExchangeBookMessage, Task> callBack)
        {
            // The book topic passes GetOrderBook to the helper as its REST snapshot source; the
            // trades topic below passes none.
            return SubscribeToMarketDataTopic(_bookSubscribers, subscribeType, symbolExchange, callBack, (type, symbol) => Socket(type, SimExchangeSocketTopicInternal.book, symbol), GetOrderBook);
        }

        public Task SubscribeToTrades(SWSubscribeType subscribeType, string symbolExchange, Func<SimExchangeTradeMessage, Task> callBack)
        {
            return SubscribeToMarketDataTopic(_tradeSubscribers, subscribeType, symbolExchange, callBack, (type, symbol) => Socket(type, SimExchangeSocketTopicInternal.trades, symbol));
        }

        /// <summary>
        /// Best bid and offer, last and mark price and 24-hour figures arrive together as a ticker.
        /// </summary>
        public async Task SubscribeToTicker(SWSubscribeType subscribeType, string symbolExchange, Func<SimExchangeTickerMessage, Task> callBack)
        {
            // Read before subscribing, so that it describes the topic as it was before this
            // callback joined.
            bool topicOpen = _tickerSubscribers.ContainsKey(symbolExchange);
            await SubscribeToMarketDataTopic(_tickerSubscribers, subscribeType, symbolExchange, callBack, (type, symbol) => Socket(type, SimExchangeSocketTopicInternal.price, symbol), GetTicker);
            // A callback joining an open topic gets no snapshot there, and a quiet market sends no
            // update, so it gets the current ticker here.
            if (subscribeType == SWSubscribeType.Subscribe && topicOpen)
            {
                // Only the joining callback gets this ticker; the others already on the topic are
                // not notified.
                await callBack(await GetTicker(symbolExchange));
            }
        }

        public Task SubscribeToCandles(SWSubscribeType subscribeType, ExchangeCandleSubscription subscription, Func<SimExchangeCandleMessage, Task> callBack)
        {
            // The interval argument is not used to open the socket topic, which is per symbol.
            // Intervals are told apart when OnSocketMessage looks up the candle's Symbol and
            // Interval.
            return SubscribeToMarketCandles(_candleSubscribers, subscribeType, subscription, callBack, (type, symbol, interval) => Socket(type, SimExchangeSocketTopicInternal.candles, symbol));
        }

        /// <summary>
        /// Every topic is bound to the same OnSocketMessage delegate. Delegates made from the same
        /// method on the same instance compare equal, which lets Unsubscribe find the handler that
        /// Subscribe registered. The work is synchronous, so a completed task is returned.
        /// </summary>
        private Task Socket(SWSubscribeType subscribeType, SimExchangeSocketTopicInternal topic, string symbolExchange)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                Server.Socket.Subscribe(topic, symbolExchange, OnSocketMessage);
            }
            else
            {
                Server.Socket.Unsubscribe(topic, symbolExchange, OnSocketMessage);
            }
            return Task.CompletedTask;
        }

        private async Task OnSocketMessage(SimExchangeSocketMessage message)
        {
            // Drops every message once disposed, and every event other than update.
            if (_disposed || (SimExchangeEventType)message.Event != SimExchangeEventType.update)
            {
                return;
            }
            // A payload whose key has no subscriber set fails its when guard and matches no case,
            // so it is dropped.
            switch (message.Data)
            {
                case SimExchangeBookMessage book when _bookSubscribers.TryGetValue(message.Key, out var callbacks):
                    // ToList takes a snapshot, so a callback that subscribes or unsubscribes
                    // during notification does not alter the set being iterated.
                    await NotifyChanged(callbacks.ToList(), book);
                    break;
                case SimExchangeTradeMessage trade when _tradeSubscribers.TryGetValue(message.Key, out var callbacks):
                    await NotifyChanged(callbacks.ToList(), trade);
                    break;
                case SimExchangeTickerMessage ticker when _tickerSubscribers.TryGetValue(message.Key, out var callbacks):
                    await NotifyChanged(callbacks.ToList(), ticker);
                    break;
                case SimExchangeCandleMessage candle:
                    // Unlike the other cases, the key comes from the payload and not from
                    // message.Key.
                    var subscription = new ExchangeCandleSubscription { SymbolExchange = candle.Symbol, ExchangeSpecificInterval = candle.Interval };
                    if (_candleSubscribers.TryGetValue(subscription, out var candleCallbacks))
                    {
                        await NotifyChanged(candleCallbacks.ToList(), candle);
                    }
                    break;
            }
        }

        #endregion

        public override void Dispose()
        {
            // Detached first so no instrument reload starts while the topics are being closed.
            Server.InstrumentsChanged -= OnInstrumentsChanged;
            foreach (var symbol in _bookSubscribers.Keys) Server.Socket.Unsubscribe(SimExchangeSocketTopicInternal.book, symbol, OnSocketMessage);
            foreach (var symbol in _tradeSubscribers.Keys) Server.Socket.Unsubscribe(SimExchangeSocketTopicInternal.trades, symbol, OnSocketMessage);
            foreach (var symbol in _tickerSubscribers.Keys) Server.Socket.Unsubscribe(SimExchangeSocketTopicInternal.price, symbol, OnSocketMessage);
            foreach (var subscription in _candleSubscribers.Keys) Server.Socket.Unsubscribe(SimExchangeSocketTopicInternal.candles, subscription.SymbolExchange, OnSocketMessage);
            base.Dispose();
        }
    }
}
