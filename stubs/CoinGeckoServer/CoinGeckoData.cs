// Stand-in for CoinGecko's market data (served by CoinGeckoServerApp.cs): the coins it lists and
// their prices in each vs currency, as they are set on it (by a test's own call, or --price).
namespace CoinGeckoServer;

public sealed class CoinGeckoData
{
    public sealed record Coin(string Id, string Symbol, string Name);

    private readonly object _lock = new();
    private readonly List<Coin> _coins = [];
    private readonly Dictionary<(string CoinId, string VsCurrency), decimal> _prices = new();

    /// <summary>
    /// Lists the coin, if it is new, and sets its price in the vs currency (lower case, as
    /// CoinGecko names them: "usd", "eur", "btc").
    /// </summary>
    public void SetPrice(string id, string symbol, string name, string vsCurrency, decimal price)
    {
        lock (_lock)
        {
            if (!_coins.Any(c => c.Id == id)) _coins.Add(new Coin(id, symbol.ToLowerInvariant(), name));
            _prices[(id, vsCurrency.ToLowerInvariant())] = price;
        }
    }

    public List<Coin> Coins()
    {
        lock (_lock) return _coins.ToList();
    }

    public List<string> VsCurrencies()
    {
        lock (_lock) return _prices.Keys.Select(k => k.VsCurrency).Distinct().ToList();
    }

    public decimal? Price(string coinId, string vsCurrency)
    {
        lock (_lock) return _prices.TryGetValue((coinId, vsCurrency), out var price) ? price : null;
    }
}
