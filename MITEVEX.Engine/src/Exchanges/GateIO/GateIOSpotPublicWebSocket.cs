/*
 * Keeps a socket to the exchange's spot public stream, pings it on a timer, and sends one
 * subscribe and one unsubscribe frame for each channel and pair. Each incoming text is parsed
 * twice. The first pass reads only its event and channel. For update frames on the three known
 * channels, the second pass reads it as a data message of that channel's payload type and hands it
 * to the handler given at construction. The base is given a callback that does nothing, so that
 * handler is the only route out.
 */
using System.Text.Json;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Exchanges.GateIO;

/// <summary>
/// Gate's v4 spot stream: {"time", "channel", "event": "subscribe", "payload": [...]} per channel
/// and pair; update frames are handed on with their result read as the channel's type.
/// </summary>
public class GateIOSpotPublicWebSocket : VenueBosSocket
{
    private readonly Func<GateIOSocketMessage, Task> _handler;

    public GateIOSpotPublicWebSocket(Func<GateIOSocketMessage, Task> handler, ApiKey key, ILogger logger, string name, string description, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
        : base(key, logger, name, message => Task.CompletedTask, exchangeServicePackage, sWFunnel)
    {
        _handler = handler;
    }

    public override string WsUrlTest => "wss://ws-testnet.gate.com/v4/ws/spot";
    public override string WsUrlLive => "wss://api.gateio.ws/ws/v4/";

    /// <summary>
    /// Every 20 seconds a frame is sent carrying the current time in whole seconds and the ping
    /// channel.
    /// </summary>
    protected override TimeSpan? PingInterval => TimeSpan.FromSeconds(20);

    protected override BosSocketRequestBase CreatePingRequest()
        => new JsonRequest(BosSocketRequestType.Ping, JsonSerializer.Serialize(new { time = TimeUtils.SecondsFromDateTimeUTC(SWDateTime.UTCNow), channel = "spot.ping" }));

    protected override async Task ProcessMessage(string message)
    {
        var frame = message.Deserialize<GateIOSocketMessage>();
        // Subscribe acknowledgements, pongs and frames that do not parse all stop here; only
        // "update" frames go on.
        if (frame?.Event != "update")
        {
            return;
        }
        // An update on any other channel maps to null and is dropped.
        GateIOSocketMessage? typed = frame.Channel switch
        {
            "spot.tickers" => message.Deserialize<GateIOSocketDataMessage<GateIOTicker>>(),
            "spot.trades" => message.Deserialize<GateIOSocketDataMessage<GateIOTrade>>(),
            "spot.order_book_update" => message.Deserialize<GateIOSocketDataMessage<GateIOOrderBookUpdate>>(),
            _ => null,
        };
        if (typed != null)
        {
            await _handler(typed);
        }
    }

    /// <summary>
    /// Subscriptions are keyed by the channel and the first payload item, so
    /// "spot.order_book_update" with "BTC_USDT" and "100ms" is keyed
    /// "spot.order_book_update|BTC_USDT". The payload must hold at least one item, which every
    /// caller here gives. Both frames are built now and carry the current time.
    /// </summary>
    private Task Channel(SWSubscribeType subscribeType, string channel, params string[] payload)
    {
        string Request(string @event) => JsonSerializer.Serialize(new { time = TimeUtils.SecondsFromDateTimeUTC(SWDateTime.UTCNow), channel, @event, payload });
        return Subscribe(subscribeType, $"{channel}|{payload[0]}", Request("subscribe"), Request("unsubscribe"));
    }

    public Task SubscribeToTickers(SWSubscribeType subscribeType, string currencyPair) => Channel(subscribeType, "spot.tickers", currencyPair);
    public Task SubscribeToTrades(SWSubscribeType subscribeType, string currencyPair) => Channel(subscribeType, "spot.trades", currencyPair);
    public Task SubscribeToOrderBook100ms(SWSubscribeType subscribeType, string currencyPair) => Channel(subscribeType, "spot.order_book_update", currencyPair, "100ms");
}
