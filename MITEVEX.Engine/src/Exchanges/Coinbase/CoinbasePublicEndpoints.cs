namespace MITEVEX.Engine.Exchanges.Coinbase;

/// <summary>
/// Public Coinbase v3 market paths. Two of them carry a {product_id} placeholder that must be
/// replaced before sending. GetServerTime has the same path as the private list's entry.
/// </summary>
public static class CoinbasePublicEndpoints
{
    public const string GetProductInformation               = "/api/v3/brokerage/market/products";
    public const string GetProductOrderbook                 = "/api/v3/brokerage/market/product_book";
    public const string GetPublicMarketTrades               = "/api/v3/brokerage/market/products/{product_id}/ticker";
    public const string GetProductCandles                   = "/api/v3/brokerage/market/products/{product_id}/candles";
    public const string GetServerTime                       = "/api/v3/brokerage/time";
}
