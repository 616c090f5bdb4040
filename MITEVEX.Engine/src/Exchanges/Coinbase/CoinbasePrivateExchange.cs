/*
 * Reads one account through authenticated GET requests, all built by the private Query helper,
 * which fills QueryParameters and returns the requestor's parsed result. ValidateApiKey turns the
 * key's permissions into a validation result and reports exchange errors in it instead of throwing
 * them. GetHistoricalTrades fetches fills for a time window and groups them by product, and
 * GetCoinbaseOrders lists open orders. The classes after the exchange are the JSON shapes of these
 * replies.
 */
using System.Text.Json.Serialization;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.Coinbase
{
    /// <summary>
    /// One Coinbase Advanced Trade account over its signed REST paths.
    /// </summary>
    public class CoinbasePrivateExchange : PrivateExchangeBase
    {
        public CoinbasePrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        /// <summary>
        /// Initialisation is entirely the requestor's; the exchange itself holds no state.
        /// </summary>
        public override Task Init() => Requestor.Init();

        /// <summary>
        /// The key is good when it may at least view the portfolio.
        /// </summary>
        public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            try
            {
                // Only an ExchangeException is turned into an invalid result below; any other
                // exception propagates to the caller.
                var permissions = await Query<CoinbaseKeyPermissions>(CoinbasePrivateEndpoints.GetKeyPermissions);
                // Permissions joins the granted rights in a fixed order: view and trade granted,
                // transfer not, gives "view,trade"; nothing granted gives an empty string and
                // Valid false.
                return new SWApiKeyValidationResultInfo
                {
                    Valid = permissions.CanView,
                    Name = Requestor.Key.AccountName,
                    Error = permissions.CanView ? null : "The key may not view the portfolio.",
                    Permissions = string.Join(",", new[] { ("view", permissions.CanView), ("trade", permissions.CanTrade), ("transfer", permissions.CanTransfer) }.Where(p => p.Item2).Select(p => p.Item1)),
                };
            }
            catch (ExchangeException ex)
            {
                // The exchange's own error text is preferred, with the exception message used when
                // it has none.
                return new SWApiKeyValidationResultInfo { Valid = false, Error = ex.ExchangeError?.ExchangeErrorMessage ?? ex.Message };
            }
        }

        /// <summary>
        /// The account's fills in the period, by product.
        /// </summary>
        public override async Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            // Both bounds go out as round-trip "O" text, whose suffix depends on each DateTime's
            // Kind.
            var fills = await Query<CoinbaseFills>(CoinbasePrivateEndpoints.GetOrderFills,
                ("start_sequence_timestamp", historicalTradesParams.StartDate.ToString("O")), ("end_sequence_timestamp", historicalTradesParams.EndDate.ToString("O")));
            // An empty Instruments list keeps every fill; otherwise only listed products survive,
            // and a product without fills gets no key at all.
            return fills.Fills
                .Where(f => historicalTradesParams.Instruments.Count == 0 || historicalTradesParams.Instruments.Contains(f.ProductId))
                .GroupBy(f => f.ProductId)
                .ToDictionary(g => g.Key, g => g.Cast<object>().ToList());
        }

        /// <summary>
        /// The account's open orders.
        /// </summary>
        public Task<CoinbaseOrders> GetCoinbaseOrders() => Query<CoinbaseOrders>(CoinbasePrivateEndpoints.GetAllOrders, ("order_status", CoinbaseOrderState.Open));

        /// <summary>
        /// Every call is an authenticated GET; the tuple values are passed to Parameters unchanged,
        /// in argument order.
        /// </summary>
        private async Task<T> Query<T>(string endPoint, params (string Key, object Value)[] parameters)
        {
            var qp = new QueryParameters { EndPoint = endPoint, Method = HttpMethod.GET, PerformAuthentication = true };
            foreach (var (key, value) in parameters)
            {
                qp.Parameters.Add(key, value);
            }
            // The requestor's call is awaited first, so Result is the response's parsed body here,
            // not a blocking Task.Result.
            return (await Requestor.Query<T>(qp)).Result;
        }
    }

    public class CoinbaseOrders
    {
        [JsonPropertyName("orders")] public List<CoinbaseOrder> Orders { get; set; } = [];
    }

    public class CoinbaseOrder
    {
        [JsonPropertyName("order_id")] public string OrderId { get; set; } = "";
        [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
        [JsonPropertyName("side")] public string Side { get; set; } = "";
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("created_time")] public DateTime CreatedTime { get; set; }
    }

    public class CoinbaseFills
    {
        [JsonPropertyName("fills")] public List<CoinbaseFill> Fills { get; set; } = [];
    }

    public class CoinbaseFill
    {
        [JsonPropertyName("trade_id")] public string TradeId { get; set; } = "";
        [JsonPropertyName("order_id")] public string OrderId { get; set; } = "";
        [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
        [JsonPropertyName("trade_time")] public DateTime TradeTime { get; set; }
        /// <summary>
        /// Price and Size are not nullable here, unlike the public trade models, so a missing value
        /// reads as 0.
        /// </summary>
        [JsonPropertyName("price")] public decimal Price { get; set; }
        [JsonPropertyName("size")] public decimal Size { get; set; }
        [JsonPropertyName("side")] public string Side { get; set; } = "";
    }
}
