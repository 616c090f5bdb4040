/*
 * Holds the relative paths of Bybit v5 private REST endpoints as compile-time constants. They are
 * grouped into account and position queries, order management, asset transfers and position
 * settings. Because they are const, each value is copied into calling assemblies when those are
 * compiled, so changing one means rebuilding callers in other assemblies.
 */
namespace MITEVEX.Engine.Exchanges.Bybit;

public static class BybitPrivateEndpoints
{
    public const string GetWalletBalance = "/v5/account/wallet-balance";
    public const string GetUnifiedTransferableAmount = "/v5/account/withdrawal";
    public const string GetApiKeyInfo = "/v5/user/query-api";
    public const string GetAccountInfo = "/v5/account/info";
    public const string GetPositionInfo = "/v5/position/list";
    public const string GetPositionSymbolInfo = "/v5/position/symbol-info";
    
    /// <summary>
    /// Order endpoints: GetOrders reads live orders under the realtime path, and GetOrderHistory
    /// reads past ones.
    /// </summary>
    public const string GetOrders = "/v5/order/realtime";
    public const string GetOrderHistory = "/v5/order/history";
    public const string CreateOrder = "/v5/order/create";
    public const string CancelOrder = "/v5/order/cancel";
    public const string CancelAllOrders = "/v5/order/cancel-all";
    public const string AmendOrder = "/v5/order/amend";
    
    /// <summary>
    /// Transfer and sub-member paths; QuerySubMembers sits under the user prefix, while the others
    /// sit under asset transfer.
    /// </summary>
    public const string InternalTransfer = "/v5/asset/transfer/inter-transfer";
    public const string UniversalTransfer = "/v5/asset/transfer/universal-transfer";
    public const string GetTransferableCoins = "/v5/asset/transfer/query-transfer-coin-list";
    public const string GetSubMemberList = "/v5/asset/transfer/query-sub-member-list";
    public const string QuerySubMembers = "/v5/user/query-sub-members";
    public const string GetAccountCoinsBalance = "/v5/asset/transfer/query-account-coins-balance";

    public const string SwitchCrossIsolatedMargin = "/v5/position/switch-isolated";
    public const string SetLeverage = "/v5/position/set-leverage";
    public const string SetPositionMode = "/v5/position/switch-mode";

    public const string AddPositionMargin = "/v5/position/add-margin";
    public const string GetTradeHistory = "/v5/execution/list";
    
}
