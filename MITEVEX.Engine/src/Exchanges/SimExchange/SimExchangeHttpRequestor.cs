/*
 * Serves the simulated exchange's REST calls in-process: Request hands the query to Dispatch,
 * which picks a server call by method and endpoint, reads the query parameters and JSON body, and
 * awaits the order calls. The result becomes a 200 JSON reply, and a SimExchangeException becomes
 * a 400 reply carrying a SimExchangeErrorMessage. On the way back, the non-2xx hook reads that
 * message to set the error text. No state is kept between calls beyond the key.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.SimExchange
{
    /// <summary>
    /// The simulated exchange's REST client. The exchange runs in this process, so a request is
    /// answered by calling it directly, as JSON with an HTTP status, and goes through the same
    /// rate-limit, feedback, logging and error path as any exchange's requests. Authenticated
    /// requests act for the account of the key's unique id.
    /// </summary>
    public class SimExchangeHttpRequestor : HttpRequestorBase
    {
        public const string BaseUrl = "simexchange://local";

        public SimExchangeHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage)
            : base(key, syncContext, restLogger, exchangeServicePackage, false)
        {
            // Live and test both point at the same in-process address.
            URL_LIVE = BaseUrl;
            URL_TEST = BaseUrl;
            HttpRequestorId = $"SimExchange|{key.Site}";
        }

        /// <summary>
        /// Looked up from the key's site on each access, not held by the requestor.
        /// </summary>
        public SimExchangeServer Server => SimExchangeServer.ForSite(Key.Site);

        protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
        {
            try
            {
                // Only SimExchangeException is turned into a 400 here; any other exception leaves
                // Request unhandled.
                object result = await Dispatch(qp);
                // Serializing with the runtime type writes the fields of the actual message class
                // returned by Dispatch.
                return Reply(HttpStatusCode.OK, JsonSerializer.Serialize(result, result.GetType(), SWSerializer.DefaultOptions));
            }
            catch (SimExchangeException ex)
            {
                return Reply(HttpStatusCode.BadRequest, SWSerializer.Serialize(new SimExchangeErrorMessage { Error = ex.Message }));
            }
        }

        private async Task<object> Dispatch(QueryParameters qp)
        {
            // Public endpoints run with an empty account. Authenticated ones act for the key's
            // unique id.
            string account = qp.PerformAuthentication ? Key.UniqueId : string.Empty;
            var server = Server;
            // An unmatched method and endpoint pair throws, so it reaches the caller as a 400
            // reply. For the order book, a missing or non-numeric depth such as "abc" falls back
            // to PublishedBookDepth.
            return (qp.Method, qp.EndPoint) switch
            {
                (HttpMethod.Get, SimExchangeEndpoints.Instruments) => server.GetInstruments(),
                (HttpMethod.Get, SimExchangeEndpoints.Ticker) => server.GetTicker(Text(qp, "symbol")),
                (HttpMethod.Get, SimExchangeEndpoints.OrderBook) => server.GetOrderBook(Text(qp, "symbol"), int.TryParse(Text(qp, "depth", false), out var depth) ? depth : SimExchangeServer.PublishedBookDepth),
                (HttpMethod.Get, SimExchangeEndpoints.Candles) => server.GetCandles(Text(qp, "symbol"), Time(qp, "from"), Time(qp, "to")),
                (HttpMethod.Post, SimExchangeEndpoints.Order) => await server.PlaceOrder(account, Body<SimExchangeOrderRequest>(qp)),
                (HttpMethod.Post, SimExchangeEndpoints.AmendOrder) => await server.AmendOrder(account, Body<SimExchangeAmendRequest>(qp)),
                (HttpMethod.Post, SimExchangeEndpoints.CancelOrder) => await server.CancelOrder(account, Body<SimExchangeCancelRequest>(qp).OrderId),
                (HttpMethod.Post, SimExchangeEndpoints.Leverage) => await SetLeverage(server, account, Body<SimExchangeLeverageRequest>(qp)),
                (HttpMethod.Get, SimExchangeEndpoints.Orders) => server.GetOrders(account),
                (HttpMethod.Get, SimExchangeEndpoints.Fills) => server.GetFills(account),
                (HttpMethod.Get, SimExchangeEndpoints.Balances) => server.GetBalances(account),
                (HttpMethod.Get, SimExchangeEndpoints.Positions) => server.GetPositions(account),
                _ => throw new SimExchangeException($"Unknown request {qp.Method} {qp.EndPoint}."),
            };
        }

        private static Task<SimExchangeLeverageMessage> SetLeverage(SimExchangeServer server, string account, SimExchangeLeverageRequest request) => server.SetLeverage(account, request.Symbol, request.Leverage);

        /// <summary>
        /// Takes the first parameter with that name. A missing required one throws; a missing
        /// optional one gives an empty string.
        /// </summary>
        private static string Text(QueryParameters qp, string name, bool required = true)
        {
            var value = qp.Parameters.FirstOrDefault(p => p.Key == name).Value;
            if (value == null && required)
            {
                throw new SimExchangeException($"Parameter {name} is missing.");
            }
            // Invariant culture keeps numbers such as 0.5 written with a dot whatever the
            // machine's locale.
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static DateTime Time(QueryParameters qp, string name)
        {
            // Text without an offset is taken as UTC, and text with one is converted to UTC.
            // Unparseable text becomes a 400.
            return DateTime.TryParse(Text(qp, name), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var time)
                ? time
                : throw new SimExchangeException($"Parameter {name} is not a time.");
        }

        private static T Body<T>(QueryParameters qp)
        {
            try
            {
                // A body that deserializes to null and malformed JSON both end as
                // SimExchangeException, so the caller gets a 400 rather than an unhandled error.
                return SWSerializer.Deserialize<T>(qp.JsonToPost ?? string.Empty) ?? throw new SimExchangeException("The request has no body.");
            }
            catch (JsonException)
            {
                throw new SimExchangeException("The request body is not valid JSON.");
            }
        }

        private static HttpResponseMessage Reply(HttpStatusCode statusCode, string json)
        {
            return new HttpResponseMessage(statusCode) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }

        /// <summary>
        /// A 2xx reply is always a result, never an error.
        /// </summary>
        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            try
            {
                // Parses the raw reply text kept on the error as the SimExchangeErrorMessage
                // written by Request, and copies its Error as the message. Without an
                // ExchangeError nothing is set.
                var error = SWSerializer.Deserialize<SimExchangeErrorMessage>(qrb.ExchangeError?.ExchangeErrorResponseString ?? string.Empty);
                if (qrb.ExchangeError != null && error != null)
                {
                    qrb.ExchangeError.ExchangeErrorMessage = error.Error;
                }
            }
            catch (JsonException)
            {
                // The reply was not an error message; the raw text stays on the error.
            }
        }
    }
}
