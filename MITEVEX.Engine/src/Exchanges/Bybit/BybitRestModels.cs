/*
 * Shapes for the JSON that Bybit's v5 REST API and private socket send, read with System.Text.Json
 * through explicit property names. Replies arrive in the envelope, which list endpoints fill with
 * the list shape, and the exchange class unwraps both. Some fields are never read from JSON and
 * are filled in by the exchange class afterwards: wallet and coin request times, and the category
 * on orders and executions. The request classes carry no JSON names for sending; the exchange
 * class reads their properties one by one and turns them into query parameters.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MITEVEX.Engine.Exchanges.Bybit.Response;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    /// <summary>
    /// The v5 envelope of every REST reply: a non-zero retCode is an error whatever the HTTP status.
    /// </summary>
    public class Bybit_RestResponseJson<T>
    {
        /// <summary>
        /// Nullable, so a reply with no retCode field reads as null, not as success code 0.
        /// </summary>
        [JsonPropertyName("retCode")]
        public int? RetCode { get; set; }
        [JsonPropertyName("retMsg")]
        public string? RetMsg { get; set; }
        [JsonPropertyName("result")]
        public T? Result { get; set; }
        /// <summary>
        /// The server time of the reply, as sent.
        /// </summary>
        [JsonPropertyName("time")]
        public long Time { get; set; }
    }

    /// <summary>
    /// A v5 list result: the rows sit under "list", paged by a cursor.
    /// </summary>
    public class Bybit_List<T>
    {
        [JsonPropertyName("category")]
        public string? Category { get; set; }
        /// <summary>
        /// Defaults to an empty list, so a result without "list" gives no rows rather than null.
        /// </summary>
        [JsonPropertyName("list")]
        public List<T> List { get; set; } = [];
        [JsonPropertyName("nextPageCursor")]
        public string? NextPageCursor { get; set; }
    }

    public class Bybit_Order
    {
        /// <summary>
        /// Overwritten with the requested category by the order reads, whatever the JSON held.
        /// </summary>
        [JsonPropertyName("category")]
        public string Category { get; set; } = "";
        [JsonPropertyName("orderId")]
        public string OrderId { get; set; } = "";
        [JsonPropertyName("orderLinkId")]
        public string? OrderLinkId { get; set; }
        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = "";
        /// <summary>
        /// Price and Quantity are nullable so that an absent field stays unknown; AmendOrder sends
        /// only the ones that are set.
        /// </summary>
        [JsonPropertyName("price")]
        public decimal? Price { get; set; }
        [JsonPropertyName("qty")]
        public decimal? Quantity { get; set; }
        [JsonPropertyName("side")]
        public string Side { get; set; } = "";
        /// <summary>
        /// Kept as text through the converter, defaulting to "0" (one-way) when the field is
        /// absent.
        /// </summary>
        [JsonPropertyName("positionIdx")]
        [JsonConverter(typeof(JsonScalarAsStringConverter))]
        public string PositionIndex { get; set; } = "0";
        [JsonPropertyName("orderStatus")]
        public string OrderStatus { get; set; } = "";
        [JsonPropertyName("avgPrice")]
        public decimal? AveragePrice { get; set; }
        [JsonPropertyName("cumExecQty")]
        public decimal? CumulativeExecutedQuantity { get; set; }
        [JsonPropertyName("cumExecValue")]
        public decimal? CumulativeExecutedValue { get; set; }
        [JsonPropertyName("cumExecFee")]
        public decimal? CumulativeExecutedFee { get; set; }
        [JsonPropertyName("feeCurrency")]
        public string? FeeCurrency { get; set; }
        [JsonPropertyName("timeInForce")]
        public string TimeInForce { get; set; } = "";
        [JsonPropertyName("orderType")]
        public string OrderType { get; set; } = "";
        [JsonPropertyName("stopOrderType")]
        public string? StopOrderType { get; set; }
        /// <summary>
        /// Text as well, defaulting to "false" when the field is absent.
        /// </summary>
        [JsonPropertyName("reduceOnly")]
        [JsonConverter(typeof(JsonScalarAsStringConverter))]
        public string ReduceOnly { get; set; } = "false";
        [JsonPropertyName("createdTime")]
        public long? CreatedTime { get; set; }
        [JsonPropertyName("updatedTime")]
        public long? UpdatedTime { get; set; }
    }

    public class Bybit_Position
    {
        [JsonPropertyName("category")]
        public string Category { get; set; } = "";
        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = "";
        [JsonPropertyName("positionIdx")]
        [JsonConverter(typeof(JsonScalarAsStringConverter))]
        public string PositionIndex { get; set; } = "0";
        [JsonPropertyName("side")]
        public string? Side { get; set; }
        [JsonPropertyName("size")]
        public decimal? Size { get; set; }
        [JsonPropertyName("avgPrice")]
        public decimal? AvgPrice { get; set; }
        [JsonPropertyName("entryPrice")]
        public decimal? EntryPrice { get; set; }
        [JsonPropertyName("positionValue")]
        public decimal? PositionValue { get; set; }
        /// <summary>
        /// A plain int with no default marker, so a missing field reads as 0.
        /// </summary>
        [JsonPropertyName("tradeMode")]
        public int TradeMode { get; set; }
        [JsonPropertyName("positionStatus")]
        public string? PositionStatus { get; set; }
        [JsonPropertyName("leverage")]
        public decimal? Leverage { get; set; }
        [JsonPropertyName("markPrice")]
        public decimal? MarkPrice { get; set; }
        [JsonPropertyName("liqPrice")]
        public decimal? LiqPrice { get; set; }
        [JsonPropertyName("positionIM")]
        public decimal? PositionIM { get; set; }
        [JsonPropertyName("positionMM")]
        public decimal? PositionMM { get; set; }
        [JsonPropertyName("positionBalance")]
        public decimal? PositionBalance { get; set; }
        [JsonPropertyName("riskLimitValue")]
        public decimal? RiskLimitValue { get; set; }
        [JsonPropertyName("unrealisedPnl")]
        public decimal? UnrealisedPnl { get; set; }
        [JsonPropertyName("cumRealisedPnl")]
        public decimal? CumRealisedPnl { get; set; }
        [JsonPropertyName("updatedTime")]
        public long? UpdatedTime { get; set; }
    }

    /// <summary>
    /// One side's mode and leverage for a symbol: positionIdx 0 is one-way, 1 and 2 the hedge sides.
    /// </summary>
    public class Bybit_Position_Symbol_Info
    {
        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = "";
        /// <summary>
        /// Read as a plain number here, with no converter, unlike the text index on orders and
        /// positions.
        /// </summary>
        [JsonPropertyName("positionIdx")]
        public int PositionIndex { get; set; }
        [JsonPropertyName("leverage")]
        public decimal? Leverage { get; set; }
    }

    public class Bybit_Execution
    {
        /// <summary>
        /// Filled with the requested category by GetHistoricalExecutions.
        /// </summary>
        [JsonPropertyName("category")]
        public string Category { get; set; } = "";
        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = "";
        [JsonPropertyName("execId")]
        public string ExecId { get; set; } = "";
        [JsonPropertyName("orderId")]
        public string OrderId { get; set; } = "";
        [JsonPropertyName("orderLinkId")]
        public string? OrderLinkId { get; set; }
        [JsonPropertyName("side")]
        public string Side { get; set; } = "";
        [JsonPropertyName("execPrice")]
        public decimal? ExecPrice { get; set; }
        [JsonPropertyName("execQty")]
        public decimal? ExecQty { get; set; }
        /// <summary>
        /// Not nullable, so a missing time reads as 0.
        /// </summary>
        [JsonPropertyName("execTime")]
        public long ExecTime { get; set; }
        [JsonPropertyName("isMaker")]
        public bool IsMaker { get; set; }
    }

    /// <summary>
    /// One wallet of the account. RestRequestTimeUTC is not sent: the caller stamps the time it asked.
    /// </summary>
    public class Bybit_WalletBalance
    {
        [JsonPropertyName("accountType")]
        public string? AccountType { get; set; }
        [JsonPropertyName("totalAvailableBalance")]
        public decimal? TotalAvailableBalance { get; set; }
        /// <summary>
        /// Defaults to an empty list, which the placeholder wallet for an empty reply keeps.
        /// </summary>
        [JsonPropertyName("coin")]
        public List<Bybit_CoinWalletBalance> Coins { get; set; } = [];
        /// <summary>
        /// Socket updates fill this too, from the message's creation time or its timestamp.
        /// </summary>
        [JsonIgnore]
        public DateTime? RestRequestTimeUTC { get; set; }
    }

    public class Bybit_CoinWalletBalance
    {
        [JsonPropertyName("coin")]
        public string Coin { get; set; } = "";
        [JsonPropertyName("walletBalance")]
        public decimal? WalletBalance { get; set; }
        [JsonPropertyName("unrealisedPnl")]
        public decimal? UnrealisedPnl { get; set; }
        [JsonPropertyName("cumRealisedPnl")]
        public decimal? CumRealisedPnl { get; set; }
        [JsonPropertyName("totalPositionIM")]
        public decimal? TotalPositionIM { get; set; }
        [JsonPropertyName("totalPositionMM")]
        public decimal? TotalPositionMM { get; set; }
        [JsonPropertyName("availableToWithdraw")]
        public decimal? AvailableToWithdraw { get; set; }
    }

    public class Bybit_Unified_AvailableToWithdraw
    {
        [JsonPropertyName("availableWithdrawal")]
        public decimal? AvailableWithdrawal { get; set; }
    }

    /// <summary>
    /// The whole envelope with a coin-balance result, so QueryAccountCoinsBalance can return
    /// retCode and retMsg along with the data.
    /// </summary>
    public class Bybit_FundingBalance_Result : Bybit_RestResponseJson<Bybit_CoinBalance_Response>
    {
    }

    public class Bybit_Internal_Transfer
    {
        [JsonPropertyName("transferId")]
        public string TransferId { get; set; } = "";
        [JsonPropertyName("coin")]
        public string Coin { get; set; } = "";
        /// <summary>
        /// A string, passed to the request unchanged, so the caller's formatting is what the
        /// exchange receives.
        /// </summary>
        [JsonPropertyName("amount")]
        public string Amount { get; set; } = "";
        /// <summary>
        /// Sent as the enum member name through ToString.
        /// </summary>
        [JsonPropertyName("fromAccountType")]
        public Bybit_AccountType FromAccountType { get; set; }
        [JsonPropertyName("toAccountType")]
        public Bybit_AccountType ToAccountType { get; set; }
    }

    /// <summary>
    /// Adds the two member ids to the same fields, for moves between members of the account.
    /// </summary>
    public class Bybit_Universal_Transfer : Bybit_Internal_Transfer
    {
        [JsonPropertyName("fromMemberId")]
        public string FromMemberId { get; set; } = "";
        [JsonPropertyName("toMemberId")]
        public string ToMemberId { get; set; } = "";
    }

    public class Bybit_Transfer_Response
    {
        [JsonPropertyName("transferId")]
        public string? TransferId { get; set; }
    }

    /// <summary>
    /// Margin mode switch (tradeMode 0 cross, 1 isolated) and leverage change share this body.
    /// </summary>
    public class Bybit_MarginOrLeverage_Change
    {
        /// <summary>
        /// These properties are sent one by one by SetLeverage and SwitchCrossIsolatedMargin, and
        /// each null is left out of the request.
        /// </summary>
        public string Category { get; set; } = "";
        public string Symbol { get; set; } = "";
        /// <summary>
        /// Sent only by SwitchCrossIsolatedMargin; SetLeverage ignores it.
        /// </summary>
        public int? TradeMode { get; set; }
        public decimal? BuyLeverage { get; set; }
        public decimal? SellLeverage { get; set; }
    }

    public class Bybit_Margin_Transfer
    {
        public string Category { get; set; } = "";
        public string Symbol { get; set; } = "";
        /// <summary>
        /// Not nullable, so an unset margin is sent as "0".
        /// </summary>
        public decimal Margin { get; set; }
        /// <summary>
        /// Text, and left out of the request when null.
        /// </summary>
        public string? PositionIdx { get; set; }
    }

    /// <summary>
    /// Mode "0" one-way, "3" hedge; either a symbol or a whole settle coin.
    /// </summary>
    public class Bybit_Position_Mode_Change
    {
        public string Category { get; set; } = "";
        public string? Symbol { get; set; }
        public string? Coin { get; set; }
        /// <summary>
        /// Defaults to one-way; Symbol and Coin are left out when null.
        /// </summary>
        public string Mode { get; set; } = "0";
    }

    public class Bybit_SubMembers
    {
        [JsonPropertyName("subMembers")]
        public List<Bybit_SubMember> SubMembers { get; set; } = [];
    }

    public class Bybit_SubMember
    {
        [JsonPropertyName("uid")]
        public string Uid { get; set; } = "";
        [JsonPropertyName("username")]
        public string Username { get; set; } = "";
    }

    public class Bybit_TransferableCoins
    {
        [JsonPropertyName("list")]
        public List<string> List { get; set; } = [];
    }

    /// <summary>
    /// The key's own record: its owner, account kind flags, permissions and expiry.
    /// </summary>
    public class Bybit_ApiKeyInfo
    {
        [JsonPropertyName("apiKey")]
        public string ApiKey { get; set; } = "";
        [JsonPropertyName("note")]
        public string? Note { get; set; }
        [JsonPropertyName("readOnly")]
        public int ReadOnly { get; set; }
        /// <summary>
        /// Defaults to empty lists, so ValidateApiKey can join them even when the reply has no
        /// permissions.
        /// </summary>
        [JsonPropertyName("permissions")]
        public Bybit_ApiKeyPermissions Permissions { get; set; } = new();
        [JsonPropertyName("unified")]
        public int UnifiedMarginAccount { get; set; }
        [JsonPropertyName("uta")]
        public int UnifiedTradingAccount { get; set; }
        [JsonPropertyName("userID")]
        public long UserID { get; set; }
        [JsonPropertyName("isMaster")]
        public bool IsMaster { get; set; }
        [JsonPropertyName("parentUid")]
        public string? ParentUid { get; set; }
        /// <summary>
        /// Passed through as the key's expiry in the validation result.
        /// </summary>
        [JsonPropertyName("expiredAt")]
        public DateTime? ExpiredAt { get; set; }
        /// <summary>
        /// A missing creation time becomes default(DateTime) in the validation result.
        /// </summary>
        [JsonPropertyName("createdAt")]
        public DateTime? CreatedAt { get; set; }
    }

    public class Bybit_ApiKeyPermissions
    {
        /// <summary>
        /// Only these three lists exist; ValidateApiKey joins them in the order spot, contract,
        /// wallet.
        /// </summary>
        public List<string> ContractTrade { get; set; } = [];
        public List<string> Spot { get; set; } = [];
        public List<string> Wallet { get; set; } = [];
    }

    /// <summary>
    /// unifiedMarginStatus: 1 classic, 3 and 4 unified 1.0, 5 and 6 unified 2.0. marginMode is
    /// ISOLATED_MARGIN, REGULAR_MARGIN or PORTFOLIO_MARGIN.
    /// </summary>
    public class Bybit_AccountInfo
    {
        [JsonPropertyName("unifiedMarginStatus")]
        public int UnifiedMarginStatus { get; set; }
        [JsonPropertyName("marginMode")]
        public string? MarginMode { get; set; }
    }
}

namespace MITEVEX.Engine.Exchanges.Bybit.Response
{
    public class Bybit_PlaceOrCancelOrder_Response
    {
        [JsonPropertyName("orderId")]
        public string OrderId { get; set; } = "";
        [JsonPropertyName("orderLinkId")]
        public string? OrderLinkId { get; set; }
    }

    /// <summary>
    /// One wallet of one member. AccountName is not sent: the caller names the sub-account.
    /// </summary>
    public class Bybit_CoinBalance_Response
    {
        /// <summary>
        /// The text must match a member name of the enum, such as "FUND"; other text fails
        /// deserialization.
        /// </summary>
        [JsonPropertyName("accountType")]
        [JsonConverter(typeof(JsonStringEnumConverter<Bybit_AccountType>))]
        public Bybit_AccountType AccountType { get; set; }
        [JsonPropertyName("memberId")]
        public string MemberId { get; set; } = "";
        /// <summary>
        /// Defaults to an empty list, so GetFundingBalances can stamp it without a null check.
        /// </summary>
        [JsonPropertyName("balance")]
        public List<Bybit_CoinBalance> Balances { get; set; } = [];
        /// <summary>
        /// Not read from JSON; it stays empty unless set by the caller.
        /// </summary>
        [JsonIgnore]
        public string AccountName { get; set; } = "";
    }

    public class Bybit_CoinBalance
    {
        [JsonPropertyName("coin")]
        public string Coin { get; set; } = "";
        [JsonPropertyName("walletBalance")]
        public decimal? WalletBalance { get; set; }
        [JsonPropertyName("transferBalance")]
        public decimal? TransferBalance { get; set; }
        /// <summary>
        /// Set by GetFundingBalances to the time of the request that returned the row.
        /// </summary>
        [JsonIgnore]
        public DateTime? RestRequestTimeUTC { get; set; }
    }
}

namespace MITEVEX.Engine.Exchanges.Bybit.Request
{
    /// <summary>
    /// The create-order body; sent as string fields, so PositionIndex and ReduceOnly are text.
    /// </summary>
    public class Bybit_PlaceOrder
    {
        /// <summary>
        /// The exchange class reads these properties one by one and does not serialize the object;
        /// nulls among them are left out of the request.
        /// </summary>
        public string Category { get; set; } = "";
        public string Symbol { get; set; } = "";
        /// <summary>
        /// Side and OrderType go out as their enum member names.
        /// </summary>
        public Response.Bybit_Side Side { get; set; }
        public Bybit_Order_Type OrderType { get; set; }
        /// <summary>
        /// Formatted with the invariant culture when sent, so 1.25 is "1.25" whatever the machine's
        /// locale.
        /// </summary>
        public decimal Quantity { get; set; }
        /// <summary>
        /// Null for orders without a price; the price field is then left out.
        /// </summary>
        public decimal? Price { get; set; }
        public string? TimeInForce { get; set; }
        public string? OrderLinkId { get; set; }
        public string? PositionIndex { get; set; }
        public string? ReduceOnly { get; set; }
        /// <summary>
        /// Not a wire field: PlaceOrder attaches it to the request parameters before sending.
        /// </summary>
        public MITEVEX.Models.EngineModels.SyncHelper? SyncHelper { get; set; }
    }
}
