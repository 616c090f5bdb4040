using System.Text.Json;
using System.Text.Json.Serialization;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.CoinGecko
{
    internal static class UriExtensions
    {
        /// <summary>
        /// The address with one more query parameter, its value escaped.
        /// </summary>
        public static Uri AddParameter(this Uri uri, string name, string value)
        {
            var separator = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
            return new Uri(uri.AbsoluteUri + separator + Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value ?? ""));
        }
    }
}

namespace MITEVEX.Engine.Exchanges.CoinGecko.RestMessages.Query
{
    /// <summary>
    /// An entry of /coins/list.
    /// </summary>
    public class CoinGecko_Coin
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("symbol")] public string Symbol { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
    }

    /// <summary>
    /// An entry of /coins/markets.
    /// </summary>
    public class CoinGecko_MarketCoin : CoinGecko_Coin
    {
        [JsonPropertyName("market_cap_rank")] public int? MarketCapRank { get; set; }
        [JsonPropertyName("market_cap")] public decimal? MarketCap { get; set; }
        [JsonPropertyName("total_volume")] public decimal? TotalVolume { get; set; }
        [JsonPropertyName("price_change_percentage_24h")] public decimal? PriceChangePercentage24H { get; set; }
        [JsonPropertyName("current_price")] public decimal? CurrentPrice { get; set; }
    }

    /// <summary>
    /// A coin found by /search.
    /// </summary>
    public class CoinGecko_SearchCoin : CoinGecko_Coin
    {
        [JsonPropertyName("market_cap_rank")] public int? MarketCapRank { get; set; }
    }

    /// <summary>
    /// One price of /simple/price: a coin (its id and symbol) in a vs currency.
    /// </summary>
    public class CoinGecko_SimplePrice
    {
        public string CoinId { get; set; }
        public string BaseCurrencySymbol { get; set; }
        public string QuoteCurrencySymbol { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// A candle interval the engine offers and the interval CoinGecko's OHLC range takes for it.
    /// </summary>
    public record CoinGecko_CandleMapping(Interval SWInterval, string CoinGeckoInterval);
}

namespace MITEVEX.Engine.Exchanges.CoinGecko.RestMessages.Response
{
    public class CoinGecko_SearchResponse
    {
        [JsonPropertyName("coins")] public List<Query.CoinGecko_SearchCoin> Coins { get; set; } = [];
    }

    public class CoinGecko_ExchangeRate
    {
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("unit")] public string Unit { get; set; }
        [JsonPropertyName("value")] public decimal Value { get; set; }
        [JsonPropertyName("type")] public string Type { get; set; }
    }

    /// <summary>
    /// /exchange_rates: every rate against bitcoin, keyed by its vs currency.
    /// </summary>
    public class CoinGecko_ExchangeRatesResponse
    {
        [JsonPropertyName("rates")] public Dictionary<string, CoinGecko_ExchangeRate> Rates { get; set; } = new();
    }
}
