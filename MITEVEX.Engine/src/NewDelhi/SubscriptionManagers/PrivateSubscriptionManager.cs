/*
 * Bridges one API key's private exchange feeds to a single client WebSocket. A subscription
 * request first resolves the exchange for the key through the SubWay lookup, then is routed by
 * channel to a handler that registers or removes one of this class's callbacks on that exchange
 * and echoes a success response. The registered callbacks wrap each update in an SWSocketMessage
 * and push it to the same socket. All of them share the _disposed flag, so events arriving after
 * Dispose are dropped, and Dispose also removes every subscription the exchange reports for this
 * manager.
 */
using MITEVEX.Engine.Exchanges;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MITEVEX.Engine.NewDelhi.SubscriptionManagers
{
    /// <summary>
    /// Works for one API key and one socket. The exchange reference is resolved again on each
    /// request rather than held from construction.
    /// </summary>
    internal class PrivateSubscriptionManager : IDisposable
    {
        /// <summary>
        /// Set once by Dispose and never cleared. Every request handler and every feed callback
        /// checks it before doing any work.
        /// </summary>
        private bool _disposed = false;
        private readonly ILogger _logger;
        /// <summary>
        /// Key used only to look up the exchange. Responses and status replies take their key id
        /// from the request or from the exchange itself.
        /// </summary>
        private string _apiKeyUniqueId;
        private EngineSideWebSocket _webSocket;
        private readonly SubWay _subWay;
        /// <summary>
        /// Null until the first request resolves it. It is re-resolved on every request and may
        /// become null again if that lookup fails.
        /// </summary>
        private SWExchangeBase _swExchange;

        internal PrivateSubscriptionManager(string apiKeyUniqueId,ILogger logger, SubWay subWay,
            EngineSideWebSocket webSocket)
        {
            _apiKeyUniqueId = apiKeyUniqueId;
            _logger = logger;
            _subWay = subWay;
            _webSocket = webSocket;
        }
        
        /// <summary>
        /// A disposed manager ignores requests without replying. The exchange lookup must run
        /// before the switch, because every channel handler dereferences _swExchange. When no
        /// exchange is found, the client gets an error message instead of a subscription response.
        /// </summary>
        internal async Task HandleSubscriptionRequest(SWSocketMessage sm,SWChannel channel)
        {
            if(_disposed) { return; }
            await EnsureSWExchangeIsSet();

            if (_swExchange == null)
            {
                await _webSocket.LogErrorMessageAndSendToClient("Could not find SWExchange with UniqueId "
                    + _apiKeyUniqueId, sm);
                return;
            }

            // The request carries a bool, which is mapped onto the enum the exchange methods
            // expect, so one handler serves both subscribing and unsubscribing.
            SWSubscribeType subscribeType = sm.SubscriptionRequest.Subscribe ? SWSubscribeType.Subscribe
                : SWSubscribeType.UnSubscribe;

            switch (channel)
            {
                case SWChannel.Balances:
                    await HandleBalancesSubscription(sm, subscribeType);
                    break;
                case SWChannel.Positions:
                    await HandlePositionsSubscription(sm, subscribeType);
                        break;
                case SWChannel.Orders:
                    await HandleOrdersSubscription(sm, subscribeType);
                    break;
                case SWChannel.Fills:
                    await HandleFillsSubscription(sm, subscribeType);
                    break;
                case SWChannel.ReconFeedback:
                    await HandleReconFeedbackSubscription(sm, subscribeType);
                    break;
                case SWChannel.AccountInstruments:
                    await HandleAccountInstrumentsSubscription(sm, subscribeType);
                    break;
                case SWChannel.RateLimits:
                    await HandleRateLimitsSubscription(sm, subscribeType);
                    break;
                case SWChannel.SWExchangeInfo:
                    await HandleSWExchangeInfoSubscription(sm, subscribeType);
                    break;
                case SWChannel.RequestorHealth:
                    await HandleRequestorHealthSubscription(sm, subscribeType);
                    break;
                case SWChannel.RestRequestFeedback:
                    await HandleRestRequestFeedbackSubscription(sm, subscribeType);
                    break;
                // Routing uses the channel argument, but the error text reports the channel string
                // from the request itself.
                default:
                    string msg = "Unknown Channel in private subscription manager: " + sm.SubscriptionRequest.Channel;
                    await _webSocket.LogErrorMessageAndSendToClient(msg, sm);
                    break;
            }
        }

        /// <summary>
        /// Registers or removes HandleBalances first and only then confirms to the client. If the
        /// exchange call throws, no success response is sent. The balance, position, order, fill
        /// and account-instrument handlers follow the same pattern, and they pass true where
        /// UnsubscribeFromAllFeeds passes false for the same methods.
        /// </summary>
        private async Task HandleBalancesSubscription(SWSocketMessage sm,SWSubscribeType subscriptionType)
        {
            await _swExchange.SubscribeToBalanceDeltas(subscriptionType, HandleBalances, true);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm,subscriptionType);
        }

        private async Task HandlePositionsSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await _swExchange.SubscribeToPositionsDeltas(subscriptionType, HandlePositions, true);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleOrdersSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await _swExchange.SubscribeToOrderDeltas(subscriptionType, HandleOrders, true);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleFillsSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await _swExchange.SubscribeToFillDeltas(subscriptionType, HandleFills, true);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleReconFeedbackSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await _swExchange.SubscribeToReconFeedback(subscriptionType, HandleReconFeedback);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleAccountInstrumentsSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await _swExchange.SubscribeToAccountInstrumentsUpdated(subscriptionType, HandleAccountInstrumentsUpdated, false);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }
        /// <summary>
        /// The order is reversed here: the client is confirmed first and the callback is registered
        /// afterwards. Any update delivered while registering therefore reaches the client after
        /// the response, and a success is reported even if registration then throws.
        /// </summary>
        private async Task HandleRateLimitsSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
            await _swExchange.SubscribeToRateLimitUpdates(subscriptionType, OnRateLimitsChanged, SWOriginScope.LocalOnly);
        }
        /// <summary>
        /// Same confirm-then-register order as the rate-limit handler, scoped to local origin.
        /// </summary>
        private async Task HandleSWExchangeInfoSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
            await _swExchange.SubscribeToSWExchangeInfo(subscriptionType, OnSWExchangeInfo, SWOriginScope.LocalOnly);

        }
        /// <summary>
        /// Registers first, then confirms, like the delta feeds, but with a local-only origin scope
        /// instead of a bool.
        /// </summary>
        private async Task HandleRequestorHealthSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await  _swExchange.SubscribeToRequestorHealthUpdate(subscriptionType, OnRequestorHealthUpdate, SWOriginScope.LocalOnly);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleRestRequestFeedbackSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await _swExchange.SubscribeToRestRequestFeedback(subscriptionType,OnRestRequestFeedback, SWOriginScope.LocalOnly);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        /// <summary>
        /// Feed callbacks return the socket send task so the exchange can await delivery. After
        /// Dispose, each one returns an already completed task and sends nothing.
        /// </summary>
        private Task OnRateLimitsChanged(RateLimitSnapshotDTO snapshot)
        {
            if (_disposed) { return Task.CompletedTask; }

            return _webSocket.Send(new SWSocketMessage() { PrivateRateLimit = snapshot });
        }
        /// <summary>
        /// Only the AddedOrUpdated part of the notification is forwarded. Balances go through
        /// without conversion, unlike positions, orders and fills.
        /// </summary>
        private Task HandleBalances(SWBalanceNotification balances)
        {
            if (_disposed) { return Task.CompletedTask; }

            return _webSocket.Send(new SWSocketMessage() { Balances = balances.AddedOrUpdated });
        }

        private Task HandlePositions(SWPositionNotification positions)
        {
            if (_disposed) { return Task.CompletedTask; }

            // Cast throws InvalidCastException if any element is not an SWPositionAPIDTO, and
            // ToList forces that check before anything is sent.
            var positionsToSend = positions.AddedOrUpdated.Cast<SWPositionAPIDTO>().ToList();
            return _webSocket.Send(new SWSocketMessage() { Positions = positionsToSend });
        }
        private Task HandleOrders(SWOrderNotification orders)
        {
            if (_disposed) { return Task.CompletedTask; }

            // Same cast-and-materialise step as for positions. A non-SWOrderAPIDTO element aborts
            // the whole send.
            var ordersToSend = orders.AddedOrUpdated.Cast<SWOrderAPIDTO>().ToList();
            return _webSocket.Send(new SWSocketMessage() { Orders = ordersToSend });
        }

        private Task HandleFills(SWFillNotification fills)
        {
            if (_disposed) { return Task.CompletedTask; }

            var fillsToSend = fills.AddedOrUpdated.Cast<SWFillAPIDTO>().ToList();
            return _webSocket.Send(new SWSocketMessage() { Fills = fillsToSend });
        }

        private Task HandleReconFeedback(ReconTriesExceeded reconTriesExceeded)
        {
            if (_disposed) { return Task.CompletedTask; }

            return _webSocket.Send(new SWSocketMessage() { ReconFeedback = reconTriesExceeded });
        }

        private Task HandleAccountInstrumentsUpdated(AccountInstrumentsNotification ain)
        {
            if (_disposed) { return Task.CompletedTask; }

            return _webSocket.Send(new SWSocketMessage() { AccountInstrumentsNotification = ain });
        }

        private Task OnSWExchangeInfo(SWExchangeInfoDTO dto)
        {
            if (_disposed) { return Task.CompletedTask; }

            return _webSocket.Send(new SWSocketMessage() { SWExchangeInfo = dto });
        }
        private Task OnRequestorHealthUpdate(RequestorHealthDTO health)
        {
            if (_disposed) { return Task.CompletedTask; }

            return _webSocket.Send(new SWSocketMessage() { RequestorHealth = health });
        }

        private Task OnRestRequestFeedback(RestRequestFeedbackDTO dto)
        {
            if (_disposed) { return Task.CompletedTask; }

            // The message field is a list, so each single feedback item is wrapped in a
            // one-element list. One message is sent per feedback event.
            return _webSocket.Send(new SWSocketMessage() {
                PrivateRestRequestFeedback = new List<RestRequestFeedbackDTO>() { dto } });
        }

        /// <summary>
        /// Returns an empty list when no request has yet resolved an exchange. Otherwise it lists
        /// whatever the exchange holds under this manager instance as the subscriber. The key id
        /// comes from the exchange's info rather than from _apiKeyUniqueId, and originalMessageId
        /// is copied onto every entry unchanged.
        /// </summary>
        internal List<SubscriptionStatusResponse> RequestSubscriptionStatus(uint originalMessageId)
        {
            if (_swExchange == null)
            {
                return new List<SubscriptionStatusResponse>();
            }

            List<SubscriptionStatusResponse> responses = _swExchange.GetSWSubscriptions(this)
                .Select(x => new SubscriptionStatusResponse()
                {
                    APIKeyUniqueId = _swExchange.SWExchangeInfo.KeyDTO.UniqueId,
                    OriginalMessageId = originalMessageId,
                    Channel = x.Channel,
                    SymbolSW = x.SymbolSW,
                    CurrencyType = x.CurrencyType
                })
                .ToList();

            return responses;
        }

        /// <summary>
        /// Rebuilds the active subscriptions from the exchange's status list and removes each with
        /// the same callback that was registered. Only the channel of each entry is used. An
        /// exception partway through stops the loop but is caught and logged, so the task this
        /// returns does not fault.
        /// </summary>
        private async Task UnsubscribeFromAllFeeds()
        {
            try
            {
                // The message id is irrelevant here because these responses are never sent; zero
                // is only a placeholder argument.
                List<SubscriptionStatusResponse> responses = RequestSubscriptionStatus(0);

                foreach (SubscriptionStatusResponse response in responses)
                {
                    // Channel is a string, and Enum.TryParse matches it case-sensitively against
                    // SWChannel names. For example, "Orders" parses, while "orders" falls to the
                    // warning branch.
                    if (Enum.TryParse(response.Channel, out SWChannel channel))
                    {
                        switch (channel)
                        {
                            case SWChannel.Balances:
                                await _swExchange.SubscribeToBalanceDeltas(SWSubscribeType.UnSubscribe, HandleBalances, false);
                                break;
                            case SWChannel.Positions:
                                await _swExchange.SubscribeToPositionsDeltas(SWSubscribeType.UnSubscribe, HandlePositions, false);
                                break;
                            case SWChannel.Orders:
                                await _swExchange.SubscribeToOrderDeltas(SWSubscribeType.UnSubscribe, HandleOrders, false);
                                break;
                            case SWChannel.Fills:
                                await _swExchange.SubscribeToFillDeltas(SWSubscribeType.UnSubscribe, HandleFills, false);
                                break;
                            case SWChannel.ReconFeedback:
                                await _swExchange.SubscribeToReconFeedback(SWSubscribeType.UnSubscribe, HandleReconFeedback);
                                break;
                            case SWChannel.AccountInstruments:
                                await _swExchange.SubscribeToAccountInstrumentsUpdated(
                                    SWSubscribeType.UnSubscribe,
                                    HandleAccountInstrumentsUpdated,
                                    false);
                                break;
                            case SWChannel.RateLimits:
                                await _swExchange.SubscribeToRateLimitUpdates(SWSubscribeType.UnSubscribe, OnRateLimitsChanged, SWOriginScope.LocalOnly);
                                break;
                            case SWChannel.SWExchangeInfo:
                                await _swExchange.SubscribeToSWExchangeInfo(SWSubscribeType.UnSubscribe, OnSWExchangeInfo, SWOriginScope.LocalOnly);
                                break;
                            case SWChannel.RequestorHealth:
                                await _swExchange.SubscribeToRequestorHealthUpdate(SWSubscribeType.UnSubscribe, OnRequestorHealthUpdate, SWOriginScope.LocalOnly);
                                break;
                            case SWChannel.RestRequestFeedback:
                                await _swExchange.SubscribeToRestRequestFeedback(SWSubscribeType.UnSubscribe, OnRestRequestFeedback, SWOriginScope.LocalOnly);
                                break;
                        }
                    }
                    else
                    {
                        // Logged once per message, so a recurring unknown channel does not flood
                        // the log on repeated disposals.
                        await _logger.LogWarningMessageOnce("Unexpected Channel "
                            + response.Channel + " encountered in " + this.GetType().Name);
                    }
                }
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(UnsubscribeFromAllFeeds));
            }
        }

        /// <summary>
        /// Despite the Task return type it runs synchronously. The bool result of the lookup is
        /// ignored, and the caller decides success by checking _swExchange for null.
        /// </summary>
        private Task EnsureSWExchangeIsSet()
        {

            // The DTO carries only the UniqueId, which is all this lookup is given.
            _subWay.TryGetSWExchangeInternal(new ApiKeyDTO { UniqueId = _apiKeyUniqueId }, out _swExchange);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Success is always true. Failures never reach this method, because they either return
        /// earlier with an error message or throw from the exchange call. BobId, key id and channel
        /// are echoed from the request, and the request's MessageId becomes OriginalMessageId so
        /// the client can pair the reply with its request.
        /// </summary>
        private async Task CreateSuccessfulSubscriptionResponseAndSendItBack(SWSocketMessage osr, SWSubscribeType subscribeType)
        {
            SubscriptionResponse sr = new SubscriptionResponse()
            {
                BobId = osr.SubscriptionRequest.BobId,
                APIKeyUniqueId = osr.SubscriptionRequest.APIKeyUniqueId,
                OriginalMessageId = osr.MessageId,
                Channel = osr.SubscriptionRequest.Channel,
                Subscribe = subscribeType == SWSubscribeType.Subscribe,
                Success = true,
            };
            SWSocketMessage sm = new SWSocketMessage() { SubscriptionResponse = sr };
            await _webSocket.Send(sm);
        }

        /// <summary>
        /// The flag is set before unsubscribing so callbacks that fire during teardown already send
        /// nothing. UnsubscribeFromAllFeeds is started without being awaited, so it may still be
        /// running when Dispose returns. When no exchange was ever resolved, there is nothing to
        /// remove.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            if(_swExchange != null)
            {
                UnsubscribeFromAllFeeds();
            }
        }
    }
}
