/*
 * Provides market data for one bob id by combining a shared public socket with REST queries. Init
 * registers the provider with the socket under that id, connects, subscribes to Hello and Ping,
 * hooks the stability report, initializes the requestor, then loads currencies and instruments
 * over REST and raises their update events. The subscribe methods forward to the socket with the
 * same id. Socket messages arrive through the explicit pipeline methods and go on to one
 * downstream pipeline. They are dropped after disposal or while no pipeline is registered. Dispose
 * detaches from the socket so later messages stop reaching this object.
 */
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.ClientSide;

public class ClientSideMarketDataProvider : MarketDataProviderBase, IClientSidePublicPipeline
{
    /// <summary>
    /// The bob id is the key this provider is registered under in the socket and the id sent with
    /// every subscription.
    /// </summary>
    private int _bobId;
    /// <summary>
    /// Set to null in Dispose, and the subscribe methods use the null-forgiving operator, so they
    /// assume they are called before disposal.
    /// </summary>
    private IClientSidePublicBosSocket? _clientSidePublicSocket;
    /// <summary>
    /// Holds at most one downstream consumer, and every incoming socket message is forwarded to it.
    /// </summary>
    private IClientSidePublicPipeline? _clientSidePipeline;

    /// <summary>
    /// HandleCurrencies replaces the whole list, and the new value may be null when the query
    /// returned null.
    /// </summary>
    public List<SWCurrencyDTO> ExchangeCurrencies = [];
    public List<SWInstrumentDTO> ExchangeInstruments = [];


    internal ClientSideMarketDataProvider(int bobId, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IClientSidePublicBosSocket clientSidePublicBosSocket, IEngineSubWay subWay, ISWFunnel sWFunnel)
        : base(requestor, exchangeServicePackage, subWay, sWFunnel)
    {
        _clientSidePublicSocket = clientSidePublicBosSocket;
        _bobId = bobId;
    }

    public override async Task Init()
    {
        // Registration comes before Connect and the subscriptions, so the socket already maps this
        // bob id to this provider when they run.
        _clientSidePublicSocket.RegisterPipeline(_bobId, this);
        await _clientSidePublicSocket.Connect();

        await _clientSidePublicSocket.SubscribeToChannel(SWSubscribeType.Subscribe, _bobId, SWChannel.Hello);
        await _clientSidePublicSocket.SubscribeToChannel(SWSubscribeType.Subscribe, _bobId, SWChannel.Ping);
        // Dispose removes this handler again, and removing it there keeps the socket from holding
        // a reference to a disposed provider.
        _clientSidePublicSocket.BosSocketStabilityReport += OnBosSocketStabilityReport;

        // The REST loads below go through Requestor, so it is initialized before them.
        await Requestor.Init();

        await UpdateSWCurrencies();
        await UpdateSWInstruments();
    }

    protected async Task UpdateSWCurrencies()
    {
        HandleCurrencies(await GetSWCurrencies(_bobId));
    }

    protected async Task UpdateSWInstruments()
    {
        HandleInstruments(await GetSWInstruments(_bobId));
    }

    internal void RegisterClientSidePipeLine(IClientSidePublicPipeline pipeLine)
    {
        // A second registration throws. Dispose clears the field, so a disposed provider no longer
        // blocks it.
        if (_clientSidePipeline != null) throw new Exception("Cannot register more than one with the MDP!");
        _clientSidePipeline = pipeLine;
    }

    public virtual async Task SubscribeToCurrencyConverterPrice(SWSubscribeType subscribeType, string symbolSW)
    {
        await _clientSidePublicSocket!.SubscribeToChannel(subscribeType, _bobId, SWChannel.CurrencyConverterPrice, symbolSW);
    }

    public async Task SubscribeToSWBBO(SWSubscribeType subscribeType, string symbolSW)
    {
        // BBO, SWPrice and SWTradeMetadata pass the extra argument 100 to the socket, while the
        // other symbol subscriptions omit it.
        await _clientSidePublicSocket!.SubscribeToChannel(subscribeType, _bobId, SWChannel.BBO, symbolSW, 100);
    }
    public async Task SubscribeToSWPrices(SWSubscribeType subscribeType, string symbolSW)
    {
        await _clientSidePublicSocket!.SubscribeToChannel(subscribeType, _bobId, SWChannel.SWPrice, symbolSW, 100);
    }

    public async Task SubscribeToSWTrades(SWSubscribeType subscribeType, string symbolSW)
    {
        await _clientSidePublicSocket!.SubscribeToChannel(subscribeType, _bobId, SWChannel.SWTrade, symbolSW);
    }

    public async Task SubscribeToSWTradeMetadata(SWSubscribeType subscribeType, string symbolSW)
    {
        await _clientSidePublicSocket!.SubscribeToChannel(subscribeType, _bobId, SWChannel.SWTradeMetadata, symbolSW, 100);
    }

    public virtual async Task SubscribeToSWFullOrderBookSnapshots(SWSubscribeType subscribeType, string symbolSW)
    {
        await _clientSidePublicSocket!.SubscribeToChannel(subscribeType, _bobId, SWChannel.FullOrderbookSnapshot, symbolSW);
    }

    public virtual async Task SubscribeToSWFullOrderBookDeltas(SWSubscribeType subscribeType, string symbolSW)
    {
        await _clientSidePublicSocket!.SubscribeToChannel(subscribeType, _bobId, SWChannel.FullOrderbookDelta, symbolSW);
    }

    public virtual async Task SubscribeToMarketCandles(SWSubscribeType subscribeType, string symbolSW)
    {
        await _clientSidePublicSocket!.SubscribeToChannel(subscribeType, _bobId, SWChannel.MarketCandle, symbolSW);
    }

    /// <summary>
    /// This covers channels that take no symbol, such as the Hello and Ping subscriptions made in
    /// Init.
    /// </summary>
    public async Task SubscribeToSymbollessChannel(SWSubscribeType subscribeType, SWChannel channel)
    {
        await _clientSidePublicSocket!.SubscribeToChannel(subscribeType, _bobId, channel);
    }

    /// <summary>
    /// These queries use the bobId argument rather than the field, so bobId 7 queries
    /// "public/7/currencies". Only the Result of the query response is returned.
    /// </summary>
    public async Task<List<SWCurrencyDTO>> GetSWCurrencies(int bobId)
    {
        var qp = new QueryParameters();
        qp.EndPoint = $"public/{bobId}/currencies";
        return (await Requestor.Query<List<SWCurrencyDTO>>(qp)).Result;
    }

    public async Task<List<SWInstrumentDTO>> GetSWInstruments(int bobId)
    {
        var qp = new QueryParameters();
        qp.EndPoint = $"public/{bobId}/instruments";
        return (await Requestor.Query<List<SWInstrumentDTO>>(qp)).Result;
    }

    public async Task<List<CurrencyConverterPrice>> TryGetAllCurrencyConverterPricesForVolumeMapping(int bobId)
    {
        var qp = new QueryParameters();
        // This fetches the prices for every symbol in one call, while GetCurrencyConverterPrice
        // appends a symbol to the same path.
        qp.EndPoint = $"public/{bobId}/currency-converter-price";
        return (await Requestor.Query<List<CurrencyConverterPrice>>(qp)).Result;
    }

    public async Task<CurrencyConverterPrice> GetCurrencyConverterPrice(int bobId, string symbolSW)
    {
        var qp = new QueryParameters();
        // The symbol is inserted into the path as given, so "ABC" with bobId 7 gives
        // "public/7/currency-converter-price/ABC".
        qp.EndPoint = $"public/{bobId}/currency-converter-price/{symbolSW}";
        return (await Requestor.Query<CurrencyConverterPrice>(qp)).Result;
    }

    public void HandleCurrencies(List<SWCurrencyDTO>? sWCurrencies)
    {
        // Once the provider is disposed, the list is left unchanged and no update event is raised.
        if (_disposed) return;
        ExchangeCurrencies = sWCurrencies;
        InvokeExchangeCurrenciesUpdated();
    }

    public void HandleInstruments(List<SWInstrumentDTO>? swInstruments)
    {
        // As with currencies, the list is stored as given and the event fires after it is stored.
        if (_disposed) return;
        ExchangeInstruments = swInstruments;
        InvokeExchangeInstrumentsUpdated();
    }

    #region IClientSidePipeline implementation

    async Task IClientSidePublicPipeline.HandleBBO(BBODTO bbo)
    {
        // Every forwarding method follows this pattern, so a message arriving after Dispose or
        // before a downstream pipeline is registered is dropped.
        if (_disposed || _clientSidePipeline == null) return;
        await _clientSidePipeline.HandleBBO(bbo);
    }

    async Task IClientSidePublicPipeline.HandleSWPrice(SWPriceDTO swp)
    {
        if (_disposed || _clientSidePipeline == null) return;
        await _clientSidePipeline.HandleSWPrice(swp);
    }

    async Task IClientSidePublicPipeline.HandleSWTrade(SWTradeDTO swt)
    {
        if (_disposed || _clientSidePipeline == null) return;
        await _clientSidePipeline.HandleSWTrade(swt);
    }

    async Task IClientSidePublicPipeline.HandleSWTradeMetadatum(SWTradeMetadatumDTO tm)
    {
        if (_disposed || _clientSidePipeline == null) return;
        await _clientSidePipeline.HandleSWTradeMetadatum(tm);
    }

    async Task IClientSidePublicPipeline.HandleFullOrderbookSnapshots(OrderBookSnapshot obs)
    {
        if (_disposed || _clientSidePipeline == null) return;
        await _clientSidePipeline.HandleFullOrderbookSnapshots(obs);
    }

    async Task IClientSidePublicPipeline.HandleFullOrderbookDeltas(SWOrderBookUpdate obu)
    {
        if (_disposed || _clientSidePipeline == null) return;
        await _clientSidePipeline.HandleFullOrderbookDeltas(obu);
    }

    async Task IClientSidePublicPipeline.HandleCurrencyConverterPrice(CurrencyConverterPrice ccp)
    {
        if (_disposed || _clientSidePipeline == null) return;
        await _clientSidePipeline.HandleCurrencyConverterPrice(ccp);
    }

    async Task IClientSidePublicPipeline.HandleMarketCandle(MarketCandleDTO mc)
    {
        if (_disposed || _clientSidePipeline == null) return;
        await _clientSidePipeline.HandleMarketCandle(mc);
    }

    async Task IClientSidePublicPipeline.HandleBobInfo(BobInfoDTO bobInfo)
    {
        if (_disposed || _clientSidePipeline == null) return;
        await _clientSidePipeline.HandleBobInfo(bobInfo);
    }

    /// <summary>
    /// The whole feedback list is passed on in one call rather than item by item.
    /// </summary>
    async Task IClientSidePublicPipeline.HandleRestRequestFeedback(List<RestRequestFeedbackDTO> feedback)
    {
        if (_disposed || _clientSidePipeline == null) return;
        await _clientSidePipeline.HandleRestRequestFeedback(feedback);
    }

    async Task IClientSidePublicPipeline.HandleRateLimit(MITEVEX.Models.DTO.Private.RateLimitSnapshotDTO rateLimit)
    {
        if (_disposed || _clientSidePipeline == null) return;
        await _clientSidePipeline.HandleRateLimit(rateLimit);
    }

    public override void Dispose()
    {
        // The null check makes a second Dispose skip the detach steps.
        if (_clientSidePublicSocket != null)
        {
            // Unhooking the event and unregistering the pipeline stop the socket from calling into
            // this provider.
            _clientSidePublicSocket.BosSocketStabilityReport -= OnBosSocketStabilityReport;
            _clientSidePublicSocket.UnregisterPipeline(_bobId, this);
            _clientSidePublicSocket = null;
        }
        // Clearing the downstream pipeline means any message still in flight reaches no consumer.
        _clientSidePipeline = null;

        base.Dispose();
    }

    #endregion
}
