/*
 * Holds Bitget's public stream socket and the market data provider that uses it. The provider's
 * Init loads spot pairs and USDT-FUTURES contracts over REST into two dictionaries, raises the
 * currency and instrument update events, and only then creates the socket. Ticker subscribers are
 * kept by product and then by symbol. SubscribeToTicker records the callback and asks the socket
 * to subscribe under the key "product|symbol". OnMessage routes each incoming ticker frame back,
 * by the frame's instType and instId, to the callbacks stored for that pair. SubscribeToTicker
 * relies on the socket, so Init must run first. Dispose unhooks and disposes the socket.
 */
using System.Text.Json;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.Bitget
{
    /// <summary>
    /// Bitget's v2 public stream: {"op":"subscribe","args":[{instType, channel, instId}]}; the text
    /// "ping" keeps it open.
    /// </summary>
    public class BitgetPublicBosSocket : VenueBosSocket
    {
        public BitgetPublicBosSocket(ApiKey key, ILogger logger, Func<string, Task> onMessage, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
            : base(key, logger, "Bitget public", onMessage, exchangeServicePackage, sWFunnel)
        {
        }

        /// <summary>
        /// Test and live use the same address.
        /// </summary>
        public override string WsUrlTest => "wss://ws.bitget.com/v2/ws/public";
        public override string WsUrlLive => "wss://ws.bitget.com/v2/ws/public";

        /// <summary>
        /// Every 30 seconds the plain text "ping" is sent. The server's "pong" reply is dropped at
        /// the top of OnMessage.
        /// </summary>
        protected override TimeSpan? PingInterval => TimeSpan.FromSeconds(30);

        protected override BosSocketRequestBase CreatePingRequest() => new JsonRequest(BosSocketRequestType.Ping, "ping");

        public Task SubscribeToTicker(SWSubscribeType subscribeType, string instType, string symbol)
        {
            var args = new[] { new Bitget_Socket_Argument { InstType = instType, Channel = "ticker", InstId = symbol } };
            // Keying by "instType|symbol" keeps the same symbol on spot and futures as separate
            // subscriptions. The unsubscribe message reuses the same args.
            return Subscribe(subscribeType, $"{instType}|{symbol}", JsonSerializer.Serialize(new { op = "subscribe", args }), JsonSerializer.Serialize(new { op = "unsubscribe", args }));
        }
    }

    /// <summary>
    /// Bitget's public data: spot pairs and USDT-margined perpetuals with their tickers over REST,
    /// and tickers from the public stream.
    /// </summary>
    public class BitgetMarketDataProvider : MarketDataProviderBase
    {
        public const string Spot = "SPOT";
        public const string UsdtFutures = "USDT-FUTURES";

        private BitgetPublicBosSocket? _socket;
        /// <summary>
        /// Only SPOT and USDT-FUTURES exist here. SubscribeToTicker indexes this map, so any other
        /// product throws KeyNotFoundException. Each inner map goes from a symbol to its set of
        /// callbacks.
        /// </summary>
        private readonly Dictionary<string, SWConcDictionary<string, ConcurrentHashSet<Func<Bitget_Ticker, Task>>>> _tickerSubscribers = new()
        {
            { Spot, new() },
            { UsdtFutures, new() },
        };

        public BitgetMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public SWConcDictionary<string, Bitget_Spot_Symbol> SpotSymbols { get; } = new();

        public SWConcDictionary<string, Bitget_Contract> Contracts { get; } = new();

        public override async Task Init()
        {
            await Requestor.Init();
            // ToDictionary throws ArgumentException if the reply lists a symbol twice.
            SpotSymbols.UpdateToOnly((await Get<Bitget_Spot_Symbol>("/api/v2/spot/public/symbols")).ToDictionary(s => s.Symbol));
            Contracts.UpdateToOnly((await Get<Bitget_Contract>("/api/v2/mix/market/contracts", ("productType", UsdtFutures))).ToDictionary(c => c.Symbol));
            // Raised only after both dictionaries are filled, so listeners that read them, such as
            // BitgetBob's instrument loading, see the new data.
            InvokeExchangeCurrenciesUpdated();
            InvokeExchangeInstrumentsUpdated();
            // The socket is created last, and _socket stays null until this line runs.
            _socket = new BitgetPublicBosSocket(Requestor.Key, Logger, OnMessage, _exchangeServicePackage, _sWFunnel);
            _socket.BosSocketStabilityReport += OnBosSocketStabilityReport;
        }

        private async Task<List<T>> Get<T>(string endPoint, params (string Key, object Value)[] parameters)
        {
            var qp = new QueryParameters { EndPoint = endPoint, Method = HttpMethod.GET, PerformAuthentication = false };
            foreach (var (key, value) in parameters)
            {
                qp.Parameters.Add(key, value);
            }
            // Unwraps Bitget's response envelope and returns only its Data list.
            return (await Requestor.Query<Bitget_Query_Response_Base<List<T>>>(qp)).Result.Data;
        }

        /// <summary>
        /// The product's tickers, or the one symbol's.
        /// </summary>
        public Task<List<Bitget_Ticker>> GetTickers(string product, string? symbol = null)
        {
            var parameters = new List<(string, object)>();
            // The mix tickers endpoint needs a productType; the spot endpoint takes none.
            if (product == UsdtFutures) parameters.Add(("productType", UsdtFutures));
            if (symbol != null) parameters.Add(("symbol", symbol));
            // Any product other than SPOT goes to the mix endpoint.
            return Get<Bitget_Ticker>(product == Spot ? "/api/v2/spot/market/tickers" : "/api/v2/mix/market/tickers", parameters.ToArray());
        }

        public Task<List<Bitget_Ticker>> GetSpotTicker(string symbol) => GetTickers(Spot, symbol);

        /// <summary>
        /// The spot pair's most recent trade.
        /// </summary>
        public Task<List<Bitget_Trade>> GetSpotLatestTrade(string symbol) => Get<Bitget_Trade>("/api/v2/spot/market/fills", ("symbol", symbol), ("limit", 1));

        public Task SubscribeToTicker(SWSubscribeType subscribeType, string product, string symbol, Func<Bitget_Ticker, Task> callBack)
        {
            // The lambda lets the base send a socket subscription for the symbol. The _socket!
            // dereference throws NullReferenceException if Init has not run.
            return SubscribeToMarketDataTopic(_tickerSubscribers[product], subscribeType, symbol, callBack, (type, s) => _socket!.SubscribeToTicker(type, product, s));
        }

        private async Task OnMessage(string message)
        {
            if (message == "pong")
            {
                return;
            }
            var frame = message.Deserialize<Bitget_Socket_Message>();
            // Every condition must hold. Other channels, frames without data, an unknown instType,
            // and symbols without subscribers are all dropped silently.
            if (frame?.Arg?.Channel == "ticker" && frame.Data != null && _tickerSubscribers.TryGetValue(frame.Arg.InstType, out var subscribers) && subscribers.TryGetValue(frame.Arg.InstId, out var callbacks))
            {
                // One frame can carry several tickers; they are delivered in order, each to every
                // callback.
                foreach (var ticker in frame.Data)
                {
                    // ToList takes a snapshot, so callbacks added or removed during delivery do
                    // not disturb this pass.
                    await NotifyChanged(callbacks.ToList(), ticker);
                }
            }
        }

        public override void Dispose()
        {
            // _socket is still null if Init never ran or failed before creating it.
            if (_socket != null)
            {
                // The handler is removed before disposal so that reports raised during teardown no
                // longer reach this provider.
                _socket.BosSocketStabilityReport -= OnBosSocketStabilityReport;
                _socket.Dispose();
            }
            base.Dispose();
        }
    }
}
