/*
 * Gives the engine one account's private view of the simulated exchange. Reads of orders, fills,
 * balances and positions, and writes that place, amend or cancel orders and set leverage, all go
 * through Requestor with authentication on, so the requestor's key picks the account. Order
 * updates arrive from the server's socket on the orders topic, keyed by that same AccountId.
 * Subscriber callbacks live in one set: the topic opens when the set goes from empty to one
 * callback, closes when it is empty again, and Dispose closes it if any remain.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.SimExchange
{
    /// <summary>
    /// One account on the simulated exchange: its orders, fills, balances, positions and leverage
    /// over the exchange's authenticated REST calls, and its order updates (with their fills) from
    /// the exchange's socket. The account is the key's unique id.
    /// </summary>
    public class SimExchangePrivateExchange : PrivateExchangeBase
    {
        /// <summary>
        /// A set, so adding a callback already present returns false and cannot open the topic a
        /// second time.
        /// </summary>
        private readonly ConcurrentHashSet<Func<SimExchangeOrderMessage, Task>> _orderSubscribers = new();

        public SimExchangePrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        /// <summary>
        /// The server is looked up by site on each access, like the market data provider's.
        /// </summary>
        private SimExchangeServer Server => SimExchangeServer.ForSite(ExchangeSite);

        /// <summary>
        /// The socket topic key, and the same unique id that the exchange keeps as the account of
        /// the key.
        /// </summary>
        private string AccountId => Requestor.Key.UniqueId;

        public override async Task Init()
        {
            // Must complete before any Get or Post, since both query through the requestor.
            await Requestor.Init();
        }

        /// <summary>
        /// Any key is accepted; the exchange opens its account on first use.
        /// </summary>
        public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            // A balance read serves as the probe. Only an ExchangeException becomes an invalid
            // result; any other exception propagates to the caller.
            try
            {
                await GetBalances();
                return new SWApiKeyValidationResultInfo { Valid = true, Name = Requestor.Key.AccountName, Created = DateTime.UtcNow };
            }
            catch (ExchangeException ex)
            {
                // Prefers the exchange's own error text and falls back to the exception message.
                return new SWApiKeyValidationResultInfo { Valid = false, Error = ex.ExchangeError?.ExchangeErrorMessage ?? ex.Message };
            }
        }

        /// <summary>
        /// The account's fills in the period, by exchange symbol.
        /// </summary>
        public override async Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            // Reads every fill of the account and filters locally. Both date bounds are inclusive,
            // and an empty Instruments list keeps all symbols. Cast to object matches the base
            // signature's list type.
            var fills = await GetFills();
            return fills
                .Where(f => f.ExecutedUTC >= historicalTradesParams.StartDate && f.ExecutedUTC <= historicalTradesParams.EndDate)
                .Where(f => historicalTradesParams.Instruments.Count == 0 || historicalTradesParams.Instruments.Contains(f.Symbol))
                .GroupBy(f => f.Symbol)
                .ToDictionary(g => g.Key, g => g.Cast<object>().ToList());
        }

        #region REST

        public Task<List<SimExchangeOrderMessage>> GetOrders() => Get<List<SimExchangeOrderMessage>>(SimExchangeEndpoints.Orders);

        public Task<List<SimExchangeFillMessage>> GetFills() => Get<List<SimExchangeFillMessage>>(SimExchangeEndpoints.Fills);

        public Task<List<SimExchangeBalanceMessage>> GetBalances() => Get<List<SimExchangeBalanceMessage>>(SimExchangeEndpoints.Balances);

        public Task<List<SimExchangePositionMessage>> GetPositions() => Get<List<SimExchangePositionMessage>>(SimExchangeEndpoints.Positions);

        public Task<SimExchangeOrderMessage> PlaceOrder(SimExchangeOrderRequest request) => Post<SimExchangeOrderMessage>(SimExchangeEndpoints.Order, request);

        public Task<SimExchangeOrderMessage> AmendOrder(SimExchangeAmendRequest request) => Post<SimExchangeOrderMessage>(SimExchangeEndpoints.AmendOrder, request);

        public Task<SimExchangeOrderMessage> CancelOrder(string orderId) => Post<SimExchangeOrderMessage>(SimExchangeEndpoints.CancelOrder, new SimExchangeCancelRequest { OrderId = orderId });

        public Task<SimExchangeLeverageMessage> SetLeverage(string symbolExchange, decimal leverage) => Post<SimExchangeLeverageMessage>(SimExchangeEndpoints.Leverage, new SimExchangeLeverageRequest { Symbol = symbolExchange, Leverage = leverage });

        /// <summary>
        /// Authenticated GET without a body.
        /// </summary>
        private async Task<T> Get<T>(string endPoint)
        {
            var qp = new QueryParameters { EndPoint = endPoint, Method = HttpMethod.Get, PerformAuthentication = true };
            return (await Requestor.Query<T>(qp)).Result;
        }

        private async Task<T> Post<T>(string endPoint, object body)
        {
            // The body is serialised to JSON by SWSerializer before it is posted.
            var qp = new QueryParameters { EndPoint = endPoint, Method = HttpMethod.Post, PerformAuthentication = true, JsonToPost = SWSerializer.Serialize(body) };
            return (await Requestor.Query<T>(qp)).Result;
        }

        #endregion

        #region Socket

        /// <summary>
        /// The account's order updates. The first subscriber opens the account's stream and the last
        /// one to leave closes it.
        /// </summary>
        public Task SubscribeToOrders(SWSubscribeType subscribeType, Func<SimExchangeOrderMessage, Task> callBack)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                // The count is tested after Add, so only the add that made the set non-empty opens
                // the topic. A repeated callback makes Add false and skips the test.
                if (_orderSubscribers.Add(callBack) && _orderSubscribers.Count == 1)
                {
                    Server.Socket.Subscribe(SimExchangeSocketTopicInternal.orders, AccountId, OnSocketMessage);
                }
            }
            else if (_orderSubscribers.TryRemove(callBack) && _orderSubscribers.Count == 0)
            {
                Server.Socket.Unsubscribe(SimExchangeSocketTopicInternal.orders, AccountId, OnSocketMessage);
            }
            return Task.CompletedTask;
        }

        private async Task OnSocketMessage(SimExchangeSocketMessage message)
        {
            // Drops messages after disposal and any payload that is not an order.
            if (_disposed || message.Data is not SimExchangeOrderMessage order)
            {
                return;
            }
            // ToList snapshots the set, so a callback may subscribe or unsubscribe while being
            // notified.
            await NotifyChanged(_orderSubscribers.ToList(), order);
        }

        #endregion

        public override void Dispose()
        {
            // One unsubscribe closes the topic whatever the count. Clearing the set makes a second
            // Dispose skip it.
            if (!_orderSubscribers.IsEmpty)
            {
                Server.Socket.Unsubscribe(SimExchangeSocketTopicInternal.orders, AccountId, OnSocketMessage);
                _orderSubscribers.Clear();
            }
            base.Dispose();
        }
    }
}
