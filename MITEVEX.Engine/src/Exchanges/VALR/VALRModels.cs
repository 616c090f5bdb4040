using System.Text.Json;
using System.Text.Json.Serialization;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Sockets;

namespace MITEVEX.Engine.Exchanges.VALR;

/// <summary>
/// A VALR stream message: its type, its pair, its data, and for control messages a text message
/// or payload.
/// </summary>
public class VALR_Base_Socket_Message<T>
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("currencyPairSymbol")] public string? CurrencyPairSymbol { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("data")] public T? Data { get; set; }

    /// <summary>
    /// The payload as its JSON text, whatever its shape.
    /// </summary>
    [JsonPropertyName("payload")]
    [JsonConverter(typeof(JsonScalarAsStringConverter))]
    public string? Payload { get; set; }
}

public class VALR_Ping_Request : BosSocketRequestBase
{
    public VALR_Ping_Request(BosSocketRequestType requestType) : base(requestType)
    {
    }

    [JsonPropertyName("type")] public string Type { get; } = "PING";

    [JsonIgnore] public override string Json => this.Serialize();
}

public class VALR_Subscription_Request : BosSocketRequestBase
{
    public VALR_Subscription_Request(BosSocketRequestType requestType) : base(requestType)
    {
    }

    [JsonPropertyName("type")] public string Type { get; set; } = "SUBSCRIBE";
    [JsonPropertyName("subscriptions")] public List<VALR_Subscription> Subscriptions { get; } = [];

    [JsonIgnore] public override string Json => this.Serialize();
}

/// <summary>
/// One event and its pairs. VALR replaces an event's pairs with each request, so the pairs are the
/// event's listeners on the socket when the request is sent, with the added pair and without the
/// removed one.
/// </summary>
public class VALR_Subscription
{
    private readonly VALRTradeBosSocket _socket;
    private readonly string? _symbolToAdd;
    private readonly string? _symbolToRemove;

    public VALR_Subscription(VALRTradeBosSocket socket, string? symbolToAdd, string? symbolToRemove)
    {
        _socket = socket;
        _symbolToAdd = symbolToAdd;
        _symbolToRemove = symbolToRemove;
    }

    [JsonPropertyName("event")] public string Event { get; set; } = "";
    [JsonPropertyName("pairs")] public List<string> Pairs => _socket.GetAllEventSubscribers(Event, _symbolToAdd!, _symbolToRemove!);
}

public class VALR_Pair
{
    public string Symbol { get; set; } = "";
    public string BaseCurrency { get; set; } = "";
    public string QuoteCurrency { get; set; } = "";
    public bool Active { get; set; }
    public decimal? MinBaseAmount { get; set; }
    public decimal? MaxBaseAmount { get; set; }
    public decimal? MinQuoteAmount { get; set; }
    public decimal? MaxQuoteAmount { get; set; }
    public decimal? TickSize { get; set; }
    public int? BaseDecimalPlaces { get; set; }
    public string CurrencyPairType { get; set; } = "";
}

/// <summary>
/// A pair's market summary, over REST and as MARKET_SUMMARY_UPDATE data.
/// </summary>
public class VALR_MarketSummary
{
    public string? CurrencyPair { get; set; }
    public string? CurrencyPairSymbol { get; set; }
    public decimal? AskPrice { get; set; }
    public decimal? BidPrice { get; set; }
    public decimal? LastTradedPrice { get; set; }
    public decimal? PreviousClosePrice { get; set; }
    public decimal? BaseVolume { get; set; }
    public decimal? HighPrice { get; set; }
    public decimal? LowPrice { get; set; }
    public decimal? ChangeFromPrevious { get; set; }
    public decimal? MarkPrice { get; set; }
}

public class VALR_OrderBookLevel
{
    public string? Side { get; set; }
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public int OrderCount { get; set; }
}

/// <summary>
/// The aggregated book, over REST and as AGGREGATED_ORDERBOOK_UPDATE data: always the whole book.
/// </summary>
public class VALR_OrderBook
{
    public List<VALR_OrderBookLevel> Asks { get; set; } = [];
    public List<VALR_OrderBookLevel> Bids { get; set; } = [];
    public DateTime? LastChange { get; set; }
    public long? SequenceNumber { get; set; }
}

public class VALR_Trade
{
    public string? Id { get; set; }
    public decimal Price { get; set; }
    public decimal Quantity { get; set; }
    public string? CurrencyPair { get; set; }
    public DateTime TradedAt { get; set; }
    public string? TakerSide { get; set; }
}

public class VALR_Balance
{
    public string Currency { get; set; } = "";
    public decimal Available { get; set; }
    public decimal Reserved { get; set; }
    public decimal Total { get; set; }
}

/// <summary>
/// The calling key's own record.
/// </summary>
public class VALR_ApiKeyInfo
{
    public string? Label { get; set; }
    public List<string> Permissions { get; set; } = [];
    public DateTime? AddedAt { get; set; }
    public bool IsSubAccount { get; set; }
}

public class VALR_Error
{
    public int? Code { get; set; }
    public string? Message { get; set; }
}
