/*
 * Supplies the venue's public data: listings and tickers over unauthenticated REST GETs, and
 * ticker updates from one public stream. Init must run first: it loads the listings before it
 * opens the socket, so Instruments is filled when the socket connects. Stream frames arrive in
 * OnSocketMessage, which delivers each ticker to the callbacks registered for its instrument id
 * through SubscribeToTicker.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// OKX's public data: spot, perpetual swap and futures listings and tickers over REST, and
    /// tickers from the public stream.
    /// </summary>
    public class OKXMarketDataProvider : MarketDataProviderBase
    {
        /// <summary>
        /// Sets the order of REST requests for both listings and tickers.
        /// </summary>
        public static readonly OKXInstrumentType[] InstrumentTypes = [OKXInstrumentType.SPOT, OKXInstrumentType.SWAP, OKXInstrumentType.FUTURES];

        private OKXPublicBosSocket? _socket;
        /// <summary>
        /// Keyed by instrument id; each holds the callbacks to notify with that instrument's stream
        /// tickers.
        /// </summary>
        private readonly SWConcDictionary<string, ConcurrentHashSet<Func<OKX_Ticker, Task>>> _tickerSubscribers = new();

        public OKXMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        /// <summary>
        /// Keyed by instrument id and shared with the bob, which reads listings and contract types
        /// from it.
        /// </summary>
        public SWConcDictionary<string, OKX_Instrument> Instruments { get; } = new();

        public override async Task Init()
        {
            await Requestor.Init();
            await UpdateInstruments();
            _socket = new OKXPublicBosSocket(Requestor.Key, Logger, OnSocketMessage, _exchangeServicePackage, _sWFunnel);
            // The handler is detached again in Dispose before the socket is disposed.
            _socket.BosSocketStabilityReport += OnBosSocketStabilityReport;
            await _socket.Connect();
        }

        public async Task UpdateInstruments()
        {
            var instruments = new List<OKX_Instrument>();
            foreach (var instrumentType in InstrumentTypes)
            {
                // One request per instrument type, awaited in order; a failed request throws
                // before Instruments is touched.
                instruments.AddRange(await Get<OKX_Instrument>("/api/v5/public/instruments", ("instType", instrumentType.ToString())));
            }
            // ToDictionary throws on a repeated instrument id, and in that case neither
            // Instruments nor the update events change.
            Instruments.UpdateToOnly(instruments.ToDictionary(i => i.InstrumentId));
            // The update events are raised only after Instruments has been updated, so their
            // handlers read the new listings.
            InvokeExchangeCurrenciesUpdated();
            InvokeExchangeInstrumentsUpdated();
        }

        public Task<List<OKX_Ticker>> GetTickers(OKXInstrumentType instrumentType) => Get<OKX_Ticker>("/api/v5/market/tickers", ("instType", instrumentType.ToString()));

        /// <summary>
        /// OKX returns a one-element list here; an empty list throws so callers never get null.
        /// </summary>
        public async Task<OKX_Ticker> GetTicker(string instrumentId)
            => (await Get<OKX_Ticker>("/api/v5/market/ticker", ("instId", instrumentId))).FirstOrDefault() ?? throw new Exception($"OKX returned no ticker for {instrumentId}.");

        private async Task<List<T>> Get<T>(string endPoint, params (string Key, object Value)[] parameters)
        {
            var qp = new QueryParameters { EndPoint = endPoint, Method = HttpMethod.GET, PerformAuthentication = false };
            foreach (var (key, value) in parameters)
            {
                qp.Parameters.Add(key, value);
            }
            // Returns the reply's "data" list and ignores its code and message.
            return (await Requestor.Query<OKX_QueryResponse_Base<T>>(qp)).Result.Data;
        }

        public Task SubscribeToTicker(SWSubscribeType subscribeType, string instrumentId, Func<OKX_Ticker, Task> callBack)
        {
            // _socket is null until Init runs, so the socket is required only when the topic calls
            // its subscribe function.
            return SubscribeToMarketDataTopic(_tickerSubscribers, subscribeType, instrumentId, callBack, (type, symbol) => _socket!.SubscribeToTickers(type, symbol), GetTicker);
        }

        private async Task OnSocketMessage(string channel, string message)
        {
            // Only ticker frames are handled; this socket subscribes no other channel.
            if (channel != "tickers")
            {
                return;
            }
            var response = message.Deserialize<OKX_WebSocket_Response_Base_WithData<List<OKX_Ticker>>>();
            foreach (var ticker in response?.Data ?? [])
            {
                if (_tickerSubscribers.TryGetValue(ticker.InstId, out var callbacks))
                {
                    // ToList takes a copy of the callback set, so callbacks added or removed
                    // during notification do not affect the current loop; callbacks run one ticker
                    // after another.
                    await NotifyChanged(callbacks.ToList(), ticker);
                }
            }
        }

        public override void Dispose()
        {
            if (_socket != null)
            {
                _socket.BosSocketStabilityReport -= OnBosSocketStabilityReport;
                _socket.Dispose();
            }
            base.Dispose();
        }
    }
}
