/*
 * Relative paths of the Coinbase v3 brokerage REST endpoints grouped as private, listed
 * alphabetically apart from the final GetServerTime.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbasePrivateEndpoints
{
    public const string CancelOrders            = "/api/v3/brokerage/orders/batch_cancel";
    /// <summary>
    /// DeletePortfolios and GetPortfolios share one path, so only the HTTP method sent with it
    /// separates the two operations.
    /// </summary>
    public const string DeletePortfolios        = "/api/v3/brokerage/portfolios";
    public const string EditOrder               = "/api/v3/brokerage/orders/edit";
    public const string GetProductInformation   = "/api/v3/brokerage/products";
    public const string GetAccounts             = "/api/v3/brokerage/accounts";
    public const string GetAllOrders            = "/api/v3/brokerage/orders/historical/batch";
    /// <summary>
    /// GetInstruments holds the same path as GetProductInformation.
    /// </summary>
    public const string GetInstruments          = "/api/v3/brokerage/products";
    public const string GetKeyPermissions       = "/api/v3/brokerage/key_permissions";
    public const string GetOrderFills           = "/api/v3/brokerage/orders/historical/fills";
    public const string GetPortfolios           = "/api/v3/brokerage/portfolios";
    /// <summary>
    /// GetSpecificOrder contains no order ID, so it serves as a base to which the ID must be added
    /// as a further segment.
    /// </summary>
    public const string GetSpecificOrder        = "/api/v3/brokerage/orders/historical";
    public const string MovePortfolioFunds      = "/api/v3/brokerage/portfolios/move_funds";
    public const string PlaceOrder              = "/api/v3/brokerage/orders";
    public const string GetServerTime           = "/api/v3/brokerage/time";
}
