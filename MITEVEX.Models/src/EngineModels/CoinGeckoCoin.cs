/*
 * Plain shapes for coin data from the CoinGecko public service: a base coin, a market-data
 * extension whose figures are all nullable, and a page with a total and a coin list.
 */
namespace MITEVEX.Models.EngineModels;

public class CoinGeckoCoin
{
    public string? Id     { get; set; }
    public string? Name   { get; set; }
    public string? Symbol { get; set; }

    /// <summary>
    /// Returns Symbol with the null warning suppressed, so a coin without a symbol yields null.
    /// </summary>
    public override string ToString()
    { return Symbol!; }
}

public class CoinGeckoMarketCoin : CoinGeckoCoin
{
    public int?     MarketCapRank          { get; set; }
    public decimal? MarketCap              { get; set; }
    public decimal? TotalVolume            { get; set; }
    public decimal? PriceChangePercentage24H { get; set; }
}

public class CoinGeckoMarketCoinPage
{
    public int?                     Total { get; set; }
    public List<CoinGeckoMarketCoin> Coins { get; set; } = [];
}
