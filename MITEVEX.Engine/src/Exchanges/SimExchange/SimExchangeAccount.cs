using MITEVEX.Engine.Exchanges.SimExchange.Matching;

namespace MITEVEX.Engine.Exchanges.SimExchange;

/// <summary>
/// One trading account on the simulated exchange, kept by API key unique id. Wallet holds each
/// currency's balance; what orders and positions hold back is worked out from them when asked.
/// </summary>
internal class SimExchangeAccount
{
    public const decimal DefaultLeverage = 10m;

    public SimExchangeAccount(string id)
    {
        Id = id;
    }

    public string Id { get; }
    public Dictionary<string, decimal> Wallet { get; } = new();
    public Dictionary<string, SimExchangePosition> Positions { get; } = new();
    public Dictionary<string, decimal> Leverage { get; } = new();
    public Dictionary<OrderId, SimExchangeOrder> Orders { get; } = new();
    public List<SimExchangeFillMessage> Fills { get; } = new();
    public DateTime UpdatedUTC { get; set; } = DateTime.UtcNow;

    public decimal GetLeverage(string symbol) => Leverage.TryGetValue(symbol, out var leverage) ? leverage : DefaultLeverage;

    public decimal GetWallet(string currency) => Wallet.TryGetValue(currency, out var amount) ? amount : 0m;

    public void AddToWallet(string currency, decimal amount)
    {
        Wallet[currency] = GetWallet(currency) + amount;
    }

    public IEnumerable<SimExchangeOrder> ActiveOrders => Orders.Values.Where(o => o.IsActive);
}

/// <summary>
/// A net position in a perpetual: Quantity is signed, EntryPrice the average price it was built at.
/// </summary>
internal class SimExchangePosition
{
    public string Symbol { get; init; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal EntryPrice { get; set; }
    public decimal RealisedPnl { get; set; }
    public DateTime UpdatedUTC { get; set; }

    /// <summary>
    /// Adds a trade of signedQuantity at price. The part that closes the position realises its
    /// profit or loss, which is returned; the part beyond flips it at the trade price.
    /// </summary>
    public decimal Apply(decimal signedQuantity, decimal price)
    {
        decimal realised = 0;
        if (Quantity == 0 || Math.Sign(Quantity) == Math.Sign(signedQuantity))
        {
            EntryPrice = (Math.Abs(Quantity) * EntryPrice + Math.Abs(signedQuantity) * price) / (Math.Abs(Quantity) + Math.Abs(signedQuantity));
            Quantity += signedQuantity;
        }
        else
        {
            decimal closing = Math.Min(Math.Abs(Quantity), Math.Abs(signedQuantity));
            realised = closing * (price - EntryPrice) * Math.Sign(Quantity);
            Quantity += signedQuantity;
            if (Quantity == 0)
            {
                EntryPrice = 0;
            }
            else if (Math.Sign(Quantity) == Math.Sign(signedQuantity))
            {
                EntryPrice = price;
            }
        }
        RealisedPnl += realised;
        UpdatedUTC = DateTime.UtcNow;
        return realised;
    }
}
