/*
 * Wraps one Bybit account for the engine. Each REST call is built by Query as authenticated
 * parameters with null values dropped, sent through the shared requestor, and unwrapped from the
 * v5 envelope by Send. Get and Post are the usual entries, while PlaceOrder goes through Query
 * directly. Order and execution reads stamp the requested category on each row, and wallet reads
 * stamp the request time. The private socket is created by the first subscription to any of four
 * topics and is shared by all of them; each topic keeps its own set of callbacks, and
 * OnSocketMessage routes every message by topic to a snapshot of that set.
 */
using System.Text.Json;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Bybit.Response;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    /// <summary>
    /// One Bybit account over the v5 API: signed REST calls for the account, its wallets, orders,
    /// positions and transfers, and the private stream (wallet, position, order and execution
    /// topics) on one authenticated socket.
    /// </summary>
    public class BybitPrivateExchange : PrivateExchangeBase
    {
        /// <summary>
        /// Created by the first subscription to any topic and shared by all four; it is released
        /// only in Dispose, not when the last subscriber of a topic leaves.
        /// </summary>
        private BybitPrivateSocket? _socket;
        /// <summary>
        /// One callback set per topic; a set going from empty to one member opens its topic, and
        /// going back to empty closes it.
        /// </summary>
        private readonly ConcurrentHashSet<Func<List<Bybit_WalletBalance>, Task>> _balanceSubscribers = new();
        private readonly ConcurrentHashSet<Func<List<Bybit_Position>, Task>> _positionSubscribers = new();
        private readonly ConcurrentHashSet<Func<List<Bybit_Order>, Task>> _orderSubscribers = new();
        private readonly ConcurrentHashSet<Func<List<Bybit_Execution>, Task>> _executionSubscribers = new();

        public BybitPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public override async Task Init()
        {
            // Only the requestor is readied here; the socket is opened later, by the first
            // subscription.
            await Requestor.Init();
        }

        /// <summary>
        /// The key's own record: its note names it, and its expiry is passed on so an expired key
        /// is refused.
        /// </summary>
        public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            try
            {
                // Only ExchangeException is turned into an invalid result; any other exception
                // propagates to the caller.
                var keyInfo = await GetApiKeyInfo();
                // A missing creation time becomes default(DateTime). Permissions are flattened in
                // the order spot, contract, wallet, so Spot ["SpotTrade"] and Wallet
                // ["AccountTransfer"] give "SpotTrade,AccountTransfer".
                return new SWApiKeyValidationResultInfo
                {
                    Valid = true,
                    Name = keyInfo.Note,
                    Expiry = keyInfo.ExpiredAt,
                    Created = keyInfo.CreatedAt ?? default,
                    UserID = keyInfo.UserID,
                    Permissions = string.Join(",", keyInfo.Permissions.Spot.Concat(keyInfo.Permissions.ContractTrade).Concat(keyInfo.Permissions.Wallet)),
                };
            }
            catch (ExchangeException ex)
            {
                // The exchange's own error text is preferred, and the exception message is used
                // when the exchange gave none.
                return new SWApiKeyValidationResultInfo { Valid = false, Error = ex.ExchangeError?.ExchangeErrorMessage ?? ex.Message };
            }
        }

        /// <summary>
        /// The account's executions in the period, by exchange symbol, over the three categories.
        /// </summary>
        public override async Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            // The three categories are fetched one after another and merged, so one failing call
            // fails the whole method.
            var executions = new List<Bybit_Execution>();
            foreach (var category in new[] { "spot", "linear", "inverse" })
            {
                executions.AddRange(await GetHistoricalExecutions(category, historicalTradesParams.StartDate, historicalTradesParams.EndDate));
            }
            // An empty instrument list keeps every symbol. Grouping is by symbol alone, so BTCUSDT
            // executions from both spot and linear land in the same list under the key "BTCUSDT".
            return executions
                .Where(e => historicalTradesParams.Instruments.Count == 0 || historicalTradesParams.Instruments.Contains(e.Symbol))
                .GroupBy(e => e.Symbol)
                .ToDictionary(g => g.Key, g => g.Cast<object>().ToList());
        }

        #region Account

        public Task<Bybit_ApiKeyInfo> GetApiKeyInfo() => Get<Bybit_ApiKeyInfo>(BybitPrivateEndpoints.GetApiKeyInfo);

        public Task<Bybit_AccountInfo> GetAccountInfo() => Get<Bybit_AccountInfo>(BybitPrivateEndpoints.GetAccountInfo);

        public async Task<List<Bybit_Position_Symbol_Info>> GetPositionSymbolInfo(string category, string? symbol = null)
        {
            // A null symbol is dropped by Query, which asks for every symbol in the category.
            return (await Get<Bybit_List<Bybit_Position_Symbol_Info>>(BybitPrivateEndpoints.GetPositionSymbolInfo, ("category", category), ("symbol", symbol))).List;
        }

        public async Task<Bybit_SubMembers> QuerySubMembers() => await Get<Bybit_SubMembers>(BybitPrivateEndpoints.QuerySubMembers);

        #endregion

        #region Wallets

        /// <summary>
        /// The wallet of the account type, stamped with the time it was asked for.
        /// </summary>
        public async Task<Bybit_WalletBalance> GetWalletBalance(string accountType)
        {
            var qp = Query(BybitPrivateEndpoints.GetWalletBalance, HttpMethod.GET, ("accountType", accountType));
            // An empty list yields a placeholder wallet that carries only the requested account
            // type and no coins, so callers never receive null.
            var wallet = (await Send<Bybit_List<Bybit_WalletBalance>>(qp)).List.FirstOrDefault() ?? new Bybit_WalletBalance { AccountType = accountType };
            // The time is read from the parameters after the send completes, so every wallet
            // returned carries the time of this request.
            wallet.RestRequestTimeUTC = qp.RequestTimeUTC;
            return wallet;
        }

        public Task<Bybit_Unified_AvailableToWithdraw> GetUnifiedAvailableToWithdraw(string coin)
            => Get<Bybit_Unified_AvailableToWithdraw>(BybitPrivateEndpoints.GetUnifiedTransferableAmount, ("coinName", coin));

        public async Task<List<Bybit_CoinBalance>> GetFundingBalances()
        {
            // Always queries the FUND account; the enum name is sent as the account type.
            var qp = Query(BybitPrivateEndpoints.GetAccountCoinsBalance, HttpMethod.GET, ("accountType", Bybit_AccountType.FUND.ToString()));
            var balances = (await Send<Bybit_CoinBalance_Response>(qp)).Balances;
            // Each coin row gets the same request time, because they all come from one reply.
            balances.ForEach(b => b.RestRequestTimeUTC = qp.RequestTimeUTC);
            return balances;
        }

        /// <summary>
        /// The wallet of another member (a sub-account) with the envelope, as one coin or all.
        /// </summary>
        public async Task<Bybit_FundingBalance_Result> QueryAccountCoinsBalance(string memberId, string accountType, string? coin)
        {
            var qp = Query(BybitPrivateEndpoints.GetAccountCoinsBalance, HttpMethod.GET, ("memberId", memberId), ("accountType", accountType), ("coin", coin));
            // Unlike Send, this keeps the whole envelope, so the caller sees retCode and retMsg
            // next to the balances. A null coin is dropped, which asks for every coin.
            return (await Requestor.Query<Bybit_FundingBalance_Result>(qp)).Result;
        }

        public async Task<HashSet<string>> GetTransferableCoins(string fromAccountType, string toAccountType)
        {
            // Converting to a set drops any coin listed twice.
            return (await Get<Bybit_TransferableCoins>(BybitPrivateEndpoints.GetTransferableCoins, ("fromAccountType", fromAccountType), ("toAccountType", toAccountType))).List.ToHashSet();
        }

        public Task<Bybit_Transfer_Response> CreateInternalTransfer(Bybit_Internal_Transfer transfer)
        {
            // The account types are sent as their enum member names, and the amount string is
            // passed on unchanged.
            return Post<Bybit_Transfer_Response>(BybitPrivateEndpoints.InternalTransfer, ("transferId", transfer.TransferId), ("coin", transfer.Coin), ("amount", transfer.Amount),
                ("fromAccountType", transfer.FromAccountType.ToString()), ("toAccountType", transfer.ToAccountType.ToString()));
        }

        public Task<Bybit_Transfer_Response> CreateUniversalTransfer(Bybit_Universal_Transfer transfer)
        {
            return Post<Bybit_Transfer_Response>(BybitPrivateEndpoints.UniversalTransfer, ("transferId", transfer.TransferId), ("coin", transfer.Coin), ("amount", transfer.Amount),
                ("fromMemberId", transfer.FromMemberId), ("toMemberId", transfer.ToMemberId),
                ("fromAccountType", transfer.FromAccountType.ToString()), ("toAccountType", transfer.ToAccountType.ToString()));
        }

        #endregion

        #region Orders

        public Task<Bybit_PlaceOrCancelOrder_Response> PlaceOrder(Request.Bybit_PlaceOrder order)
        {
            // Query is called directly instead of Post so that SyncHelper can be attached before
            // sending. A null price or position index is dropped, so a market order goes out with
            // no price field. Quantity and price use the invariant culture, so 0.5 is sent as
            // "0.5" on any locale.
            var qp = Query(BybitPrivateEndpoints.CreateOrder, HttpMethod.POST,
                ("category", order.Category), ("symbol", order.Symbol), ("side", order.Side.ToString()), ("orderType", order.OrderType.ToString()),
                ("qty", order.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("price", order.Price?.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("timeInForce", order.TimeInForce), ("orderLinkId", order.OrderLinkId), ("positionIdx", order.PositionIndex), ("reduceOnly", order.ReduceOnly));
            qp.SyncHelper = order.SyncHelper;
            return Send<Bybit_PlaceOrCancelOrder_Response>(qp);
        }

        /// <summary>
        /// Only the quantity and price that are set are changed.
        /// </summary>
        public Task<Bybit_PlaceOrCancelOrder_Response> AmendOrder(Bybit_Order order)
        {
            // The omission rests on Query dropping nulls: with Quantity null and Price 25000, only
            // the price is sent.
            return Post<Bybit_PlaceOrCancelOrder_Response>(BybitPrivateEndpoints.AmendOrder, ("category", order.Category), ("symbol", order.Symbol), ("orderId", order.OrderId),
                ("qty", order.Quantity?.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("price", order.Price?.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        public Task<Bybit_PlaceOrCancelOrder_Response> CancelOrder(string orderId, string symbolExchange, string category)
            => Post<Bybit_PlaceOrCancelOrder_Response>(BybitPrivateEndpoints.CancelOrder, ("category", category), ("symbol", symbolExchange), ("orderId", orderId));

        /// <summary>
        /// A null settleCoin is dropped and not sent.
        /// </summary>
        public async Task<List<Bybit_PlaceOrCancelOrder_Response>> CancelAllOrders(string category, string? settleCoin = null)
            => (await Post<Bybit_List<Bybit_PlaceOrCancelOrder_Response>>(BybitPrivateEndpoints.CancelAllOrders, ("category", category), ("settleCoin", settleCoin))).List;

        /// <summary>
        /// Spot and inverse open orders are requested by category alone, while linear also needs a
        /// settle coin.
        /// </summary>
        public Task<List<Bybit_Order>> GetSpotOpenOrders() => GetOrders(BybitPrivateEndpoints.GetOrders, "spot");

        public Task<List<Bybit_Order>> GetLinearDerivativesOpenOrders(string settleCoin) => GetOrders(BybitPrivateEndpoints.GetOrders, "linear", ("settleCoin", settleCoin));

        public Task<List<Bybit_Order>> GetInverseDerivativesOpenOrders() => GetOrders(BybitPrivateEndpoints.GetOrders, "inverse");

        public Task<Bybit_Order> QuerySpotOrderRealtime(string symbolExchange, string orderId) => GetOrder(BybitPrivateEndpoints.GetOrders, "spot", symbolExchange, orderId);
        public Task<Bybit_Order> QueryLinearOrderRealtime(string symbolExchange, string orderId) => GetOrder(BybitPrivateEndpoints.GetOrders, "linear", symbolExchange, orderId);
        public Task<Bybit_Order> QueryInverseOrderRealtime(string symbolExchange, string orderId) => GetOrder(BybitPrivateEndpoints.GetOrders, "inverse", symbolExchange, orderId);
        public Task<Bybit_Order> QuerySpotOrderHistory(string symbolExchange, string orderId) => GetOrder(BybitPrivateEndpoints.GetOrderHistory, "spot", symbolExchange, orderId);
        public Task<Bybit_Order> QueryLinearOrderHistory(string symbolExchange, string orderId) => GetOrder(BybitPrivateEndpoints.GetOrderHistory, "linear", symbolExchange, orderId);
        public Task<Bybit_Order> QueryInverseOrderHistory(string symbolExchange, string orderId) => GetOrder(BybitPrivateEndpoints.GetOrderHistory, "inverse", symbolExchange, orderId);

        private async Task<Bybit_Order> GetOrder(string endPoint, string category, string symbolExchange, string orderId)
        {
            var orders = await GetOrders(endPoint, category, ("symbol", symbolExchange), ("orderId", orderId));
            // An empty result becomes a plain Exception naming the category and order id, not a
            // null.
            return orders.FirstOrDefault() ?? throw new Exception($"Bybit returned no {category} order {orderId}.");
        }

        /// <summary>
        /// The list rows carry no category, so the one asked for is written on each.
        /// </summary>
        private async Task<List<Bybit_Order>> GetOrders(string endPoint, string category, params (string Key, object? Value)[] parameters)
        {
            // The category comes first, then the caller's pairs; for GetOrder the query is
            // category, symbol, orderId.
            var orders = (await Get<Bybit_List<Bybit_Order>>(endPoint, [("category", category), .. parameters])).List;
            orders.ForEach(o => o.Category = category);
            return orders;
        }

        public async Task<List<Bybit_Execution>> GetHistoricalExecutions(string category, DateTime startTimeUTC, DateTime? endTimeUTC = null)
        {
            // Both bounds are sent as epoch milliseconds, and a null end time is left out of the
            // request.
            var executions = (await Get<Bybit_List<Bybit_Execution>>(BybitPrivateEndpoints.GetTradeHistory, ("category", category),
                ("startTime", TimeUtils.MillisecondsFromDateTimeUTC(startTimeUTC)), ("endTime", endTimeUTC == null ? null : TimeUtils.MillisecondsFromDateTimeUTC(endTimeUTC.Value)))).List;
            // As with orders, the requested category is written on each row.
            executions.ForEach(e => e.Category = category);
            return executions;
        }

        #endregion

        #region Positions

        /// <summary>
        /// Rows are returned as read; unlike orders, no category is stamped on them here.
        /// </summary>
        public async Task<List<Bybit_Position>> GetLinearPositionInfoBySettleCoin(string settleCoin)
            => (await Get<Bybit_List<Bybit_Position>>(BybitPrivateEndpoints.GetPositionInfo, ("category", "linear"), ("settleCoin", settleCoin))).List;

        public async Task<List<Bybit_Position>> GetCurrentInversePositions()
            => (await Get<Bybit_List<Bybit_Position>>(BybitPrivateEndpoints.GetPositionInfo, ("category", "inverse"))).List;

        public async Task<bool> SetLeverage(Bybit_MarginOrLeverage_Change change)
        {
            // The reply body is discarded; true only means the call returned without throwing. A
            // null leverage for either side is left out.
            await Post<object>(BybitPrivateEndpoints.SetLeverage, ("category", change.Category), ("symbol", change.Symbol),
                ("buyLeverage", change.BuyLeverage?.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("sellLeverage", change.SellLeverage?.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            return true;
        }

        public async Task<bool> SwitchCrossIsolatedMargin(Bybit_MarginOrLeverage_Change change)
        {
            // TradeMode, when set, picks cross or isolated, and a null TradeMode is dropped along
            // with any null leverage.
            await Post<object>(BybitPrivateEndpoints.SwitchCrossIsolatedMargin, ("category", change.Category), ("symbol", change.Symbol), ("tradeMode", change.TradeMode),
                ("buyLeverage", change.BuyLeverage?.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("sellLeverage", change.SellLeverage?.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            return true;
        }

        public async Task<bool> SetInstrumentPositionMode(Bybit_Position_Mode_Change change)
        {
            // Symbol and Coin are both optional; whichever is null is left out, so one call
            // targets either a symbol or a settle coin.
            await Post<object>(BybitPrivateEndpoints.SetPositionMode, ("category", change.Category), ("symbol", change.Symbol), ("coin", change.Coin), ("mode", change.Mode));
            return true;
        }

        public Task<object> AddMargin(Bybit_Margin_Transfer transfer)
        {
            // The margin is formatted with the invariant culture, and a null position index is
            // left out.
            return Post<object>(BybitPrivateEndpoints.AddPositionMargin, ("category", transfer.Category), ("symbol", transfer.Symbol),
                ("margin", transfer.Margin.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("positionIdx", transfer.PositionIdx));
        }

        #endregion

        #region REST plumbing

        /// <summary>
        /// Builds every request of this class: all of them are marked for authentication, and the
        /// pairs are added in the order given.
        /// </summary>
        private static QueryParameters Query(string endPoint, HttpMethod method, params (string Key, object? Value)[] parameters)
        {
            var qp = new QueryParameters { EndPoint = endPoint, Method = method, PerformAuthentication = true };
            foreach (var (key, value) in parameters)
            {
                // Unset optional fields are left out rather than sent empty.
                if (value != null)
                {
                    qp.Parameters.Add(key, value);
                }
            }
            return qp;
        }

        /// <summary>
        /// Get and Post differ only in the HTTP method handed to Query.
        /// </summary>
        private Task<T> Get<T>(string endPoint, params (string Key, object? Value)[] parameters) => Send<T>(Query(endPoint, HttpMethod.GET, parameters));

        private Task<T> Post<T>(string endPoint, params (string Key, object? Value)[] parameters) => Send<T>(Query(endPoint, HttpMethod.POST, parameters));

        /// <summary>
        /// Two layers are unwrapped: the requestor's reply, then the envelope's result field. A
        /// reply without a result field gives null here.
        /// </summary>
        private async Task<T> Send<T>(QueryParameters qp) => (await Requestor.Query<Bybit_RestResponseJson<T>>(qp)).Result.Result!;

        #endregion

        #region Socket

        /// <summary>
        /// Each public subscribe method pairs one callback set with the socket call for its topic.
        /// </summary>
        public Task SubscribeToBalances(SWSubscribeType subscribeType, Func<List<Bybit_WalletBalance>, Task> callBack)
            => Subscribe(_balanceSubscribers, subscribeType, callBack, (socket, type) => socket.SubscribeToWallet(type));

        public Task SubscribeToPositions(SWSubscribeType subscribeType, Func<List<Bybit_Position>, Task> callBack)
            => Subscribe(_positionSubscribers, subscribeType, callBack, (socket, type) => socket.SubscribeToPositions(type));

        public Task SubscribeToOrders(SWSubscribeType subscribeType, Func<List<Bybit_Order>, Task> callBack)
            => Subscribe(_orderSubscribers, subscribeType, callBack, (socket, type) => socket.SubscribeToOrders(type));

        public Task SubscribeToExecutions(SWSubscribeType subscribeType, Func<List<Bybit_Execution>, Task> callBack)
            => Subscribe(_executionSubscribers, subscribeType, callBack, (socket, type) => socket.SubscribeToExecutions(type));

        /// <summary>
        /// A snapshot-and-deltas request subscribes like a plain one: the caller loads its snapshot
        /// over REST. The first subscriber of a topic opens it and the last one to leave closes it.
        /// </summary>
        private async Task Subscribe<T>(ConcurrentHashSet<Func<T, Task>> subscribers, SWSubscribeType subscribeType, Func<T, Task> callBack, Func<BybitPrivateSocket, SWSubscribeType, Task> topic)
        {
            if (subscribeType == SWSubscribeType.Unsubscribe)
            {
                // Removing an unknown callback, or one whose set still has other members, leaves
                // the topic open. Without a socket there is nothing to close.
                if (subscribers.TryRemove(callBack) && subscribers.IsEmpty && _socket != null)
                {
                    await topic(_socket, SWSubscribeType.Unsubscribe);
                }
                // Unsubscribe never falls through to the subscribe path.
                return;
            }
            // Add is false for a callback already held, so a repeat subscription neither
            // duplicates the callback nor reopens the topic. Only the first member triggers the
            // socket subscription.
            if (subscribers.Add(callBack) && subscribers.Count == 1)
            {
                // The same socket serves every topic, so it is built only once, by whichever topic
                // subscribes first.
                _socket ??= new BybitPrivateSocket(OnSocketMessage, Requestor.Key, Logger, "Bybit private", "Wallet, position, order and execution updates", _exchangeServicePackage, _sWFunnel);
                await topic(_socket, SWSubscribeType.Subscribe);
            }
        }

        private async Task OnSocketMessage(BybitSocketResponse response)
        {
            // Messages arriving after Dispose, or without a JSON payload, are ignored.
            if (_disposed || response.Data is not JsonElement data)
            {
                return;
            }
            // Topics are matched against the enum member names, and a topic with no case is
            // ignored.
            switch (response.Topic)
            {
                case nameof(Bybit_Private_Socket_Topics.wallet):
                    var wallets = Read<Bybit_WalletBalance>(data);
                    // Socket wallets are stamped with the message's creation time, or its
                    // timestamp when that is absent, converted from milliseconds. They share the
                    // field that REST wallets fill with their request time.
                    wallets.ForEach(w => w.RestRequestTimeUTC = TimeUtils.DateTimeFromMilliseconds(response.CreationTime ?? response.Timestamp));
                    // The set is copied first, so callbacks added or removed while subscribers are
                    // notified don't affect this round.
                    await NotifyChanged(_balanceSubscribers.ToList(), wallets);
                    break;
                case nameof(Bybit_Private_Socket_Topics.position):
                    await NotifyChanged(_positionSubscribers.ToList(), Read<Bybit_Position>(data));
                    break;
                case nameof(Bybit_Private_Socket_Topics.order):
                    await NotifyChanged(_orderSubscribers.ToList(), Read<Bybit_Order>(data));
                    break;
                case nameof(Bybit_Private_Socket_Topics.execution):
                    await NotifyChanged(_executionSubscribers.ToList(), Read<Bybit_Execution>(data));
                    break;
            }
        }

        /// <summary>
        /// A JSON null becomes an empty list, so subscribers never receive null.
        /// </summary>
        private static List<T> Read<T>(JsonElement data) => data.Deserialize<List<T>>(SWSerializer.DefaultOptions) ?? [];

        #endregion

        public override void Dispose()
        {
            // The socket is released before the base class is disposed.
            _socket?.Dispose();
            base.Dispose();
        }
    }
}
