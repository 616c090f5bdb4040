using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.GateIO;

/// <summary>
/// A spot.tickers frame's result, or the cached ticker it is merged into; numbers come as strings.
/// </summary>
public class GateIOTicker
{
    [JsonPropertyName("currency_pair")] public string? CurrencyPair { get; set; }
    [JsonPropertyName("last")] public decimal? Last { get; set; }
    [JsonPropertyName("lowest_ask")] public decimal? LowestAsk { get; set; }
    [JsonPropertyName("highest_bid")] public decimal? HighestBid { get; set; }
    [JsonPropertyName("change_percentage")] public decimal? ChangePercentage { get; set; }
    [JsonPropertyName("base_volume")] public decimal? BaseVolume { get; set; }
    [JsonPropertyName("quote_volume")] public decimal? QuoteVolume { get; set; }
    [JsonPropertyName("high_24h")] public decimal? High24h { get; set; }
    [JsonPropertyName("low_24h")] public decimal? Low24h { get; set; }
}

/// <summary>
/// GET /spot/tickers: the same figures, with the sizes at the best prices.
/// </summary>
public class GateIO_Ticker_Info : GateIOTicker
{
    [JsonPropertyName("lowest_size")] public decimal? LowestSize { get; set; }
    [JsonPropertyName("highest_size")] public decimal? HighestSize { get; set; }
}

public class GateIO_Trade
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("currency_pair")] public string? CurrencyPair { get; set; }
    [JsonPropertyName("create_time_ms")] public decimal? CreateTimeMs { get; set; }
    [JsonPropertyName("side")] public string? Side { get; set; }
    [JsonPropertyName("amount")] public decimal? Amount { get; set; }
    [JsonPropertyName("price")] public decimal? Price { get; set; }
}

public class GateIOTrade : GateIO_Trade
{
}

/// <summary>
/// spot.order_book_update: the changed levels between update ids U and u; an amount of 0 removes a level.
/// </summary>
public class GateIOOrderBookUpdate
{
    [JsonPropertyName("s")] public string? CurrencyPair { get; set; }
    [JsonPropertyName("t")] public long Time { get; set; }
    [JsonPropertyName("U")] public long FirstUpdateId { get; set; }
    [JsonPropertyName("u")] public long LastUpdateId { get; set; }
    [JsonPropertyName("b")] public List<List<decimal>> Bids { get; set; } = [];
    [JsonPropertyName("a")] public List<List<decimal>> Asks { get; set; } = [];
}

/// <summary>
/// GET /spot/order_book with_id=true: the book as of update id Id.
/// </summary>
public class GateIOOrderBookSnapshot
{
    [JsonIgnore] public string? CurrencyPair { get; set; }
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("current")] public long Current { get; set; }
    [JsonPropertyName("bids")] public List<List<decimal>> Bids { get; set; } = [];
    [JsonPropertyName("asks")] public List<List<decimal>> Asks { get; set; } = [];
}

public class GateIO_Lending_Market
{
    [JsonPropertyName("currency_pair")] public string? CurrencyPair { get; set; }
    [JsonPropertyName("base_min_borrow_amount")] public decimal? BaseMinBorrowAmount { get; set; }
    [JsonPropertyName("quote_min_borrow_amount")] public decimal? QuoteMinBorrowAmount { get; set; }
    [JsonPropertyName("leverage")] public decimal? Leverage { get; set; }
}

/// <summary>
/// Every stream frame: {"time", "channel", "event", "error", "result"}.
/// </summary>
public class GateIOSocketMessage
{
    [JsonPropertyName("time")] public long Time { get; set; }
    [JsonPropertyName("channel")] public string? Channel { get; set; }
    [JsonPropertyName("event")] public string? Event { get; set; }
    [JsonPropertyName("error")] public JsonElement? Error { get; set; }
}

public class GateIOSocketDataMessage<T> : GateIOSocketMessage
{
    [JsonPropertyName("result")] public T Result { get; set; } = default!;
}

/// <summary>
/// GET /spot/accounts: one currency of the spot account.
/// </summary>
public class GateIO_Spot_Account
{
    [JsonPropertyName("currency")] public string? Currency { get; set; }
    [JsonPropertyName("available")] public decimal? Available { get; set; }
    [JsonPropertyName("locked")] public decimal? Locked { get; set; }
}
