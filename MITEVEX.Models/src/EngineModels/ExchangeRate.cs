/*
 * A currency pair with a nullable rate; ToString joins the two codes, e.g. BTC and USD print as
 * [BTCUSD: rate].
 */
namespace MITEVEX.Models.EngineModels;

public class ExchangeRate(string from, string to, decimal? rate)
{
    public string   From   { get; set; } = from;
    public string   To     { get; set; } = to;
    public decimal? Rate   { get; set; } = rate;

    public override string ToString()
    {
        return $"[{From}{To}: {Rate}]";
    }
}
