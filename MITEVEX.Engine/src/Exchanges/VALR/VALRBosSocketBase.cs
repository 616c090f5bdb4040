/*
 * Shared base for VALR websocket connections. It sends a ping every 14 seconds, parses each
 * incoming text into a VALR_Base_Socket_Message and routes it by Type. Control replies
 * (authenticated, subscribed, unsubscribed, error, pong) are handled here, and every other Type
 * goes to the processor delegate given at construction. Derived sockets put each wanted
 * subscription in the wish list before sending its request, and a SUBSCRIBED reply moves the
 * matching entry into the base class's subscriptions.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Enums;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Logging;
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.VALR;

public abstract class VALRBosSocketBase : BosSocketBase
{
    /// <summary>
    /// Receives every message whose Type matches none of the cases in ProcessMessage.
    /// </summary>
    Func<VALR_Base_Socket_Message<object>, Task> _messageProcessor;

    public override string WsUrlTest => throw new NotImplementedException("No testnet for VALR");
    /// <summary>
    /// Derived sockets override this with their endpoint, and reading it on this class throws.
    /// </summary>
    public override string WsUrlLive => throw new NotImplementedException("Abstract class");

    protected override TimeSpan? PingInterval => TimeSpan.FromSeconds(14);
    /// <summary>
    /// Built for each keep-alive ping, and the PONG replies are dropped in ProcessMessage.
    /// </summary>
    protected override BosSocketRequestBase CreatePingRequest() => new VALR_Ping_Request(BosSocketRequestType.Ping);

    /// <summary>
    /// Event names used both as wish-list keys and as the Event on the subscription requests that
    /// derived sockets build.
    /// </summary>
    protected string _newTradeBucket = "NEW_TRADE_BUCKET";
    protected string _newTrade = "NEW_TRADE";
    protected string _marketSummaryUpdate = "MARKET_SUMMARY_UPDATE";
    protected string _aggregatedOrderbookUpdate = "AGGREGATED_ORDERBOOK_UPDATE";
    /// <summary>
    /// Keyed by event name alone, so TryAdd keeps the first entry for an event and a later symbol
    /// for the same event does not replace it.
    /// </summary>
    protected SWConcDictionary<string, BosSocketSubscriptionBase> _subScriptionWishList = new SWConcDictionary<string, BosSocketSubscriptionBase>();

    public VALRBosSocketBase(ApiKey key, ILogger logger, Func<VALR_Base_Socket_Message<object>, Task> messageProcessor, string name, string description, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel) : base(key, logger, name, description, exchangeServicePackage, sWFunnel)
    {
        _messageProcessor = messageProcessor;
    }
    /// <summary>
    /// Only logs a beta warning and opens no connection.
    /// </summary>
    public async Task Init()
    {
        await Logger.Warn($"Beta warning: The VALR Websocket API is still in beta. This means that it may still undergo incompatible changes.");
    }
    protected override async Task ProcessMessage(string message)
    {
        var valrMessage = DeserializeObject<VALR_Base_Socket_Message<object>>(message, nameof(ProcessMessage));

        switch (valrMessage.Type)
        {
            case "AUTHENTICATED":
                await SetAsAuthenticated();
                break;

            case "SUBSCRIBED":
                // The key is the text before the first colon. For example, a Message starting
                // "NEW_TRADE:" gives NEW_TRADE, the wish-list key stored by the trade subscribe
                // method.
                var addUntilIndex = valrMessage.Message.IndexOf(":");
                var keyToAdd = valrMessage.Message.Substring(0, addUntilIndex);

                // Only keys placed in the wish list are registered, and confirmations for other
                // keys are ignored.
                if (_subScriptionWishList.TryGetValue(keyToAdd, out var socketSub))
                    await TryAddSubscription(keyToAdd, socketSub);
                break;

            case "UNSUBSCRIBED":
                var removeUntilIndex = valrMessage.Message.IndexOf(":");
                var keyToRemove = valrMessage.Message.Substring(0, removeUntilIndex);
                // Uses the same prefix rule as SUBSCRIBED but does not consult the wish list.
                await TryRemoveSubscription(keyToRemove);
                break;

            case "ERROR":
                // The response object only carries the error, and the exception leaves
                // ProcessMessage.
                var response = new QueryResponseBase();
                response.ExchangeError = new ExchangeError
                {
                    CallingMethodName = nameof(ProcessMessage),
                    ApiKey = (ApiKeyDTO)Key,
                    ExchangeErrorJson = message,
                    ExchangeErrorMessage = valrMessage.Payload,
                };
                throw new ExchangeException(response.ExchangeError);

            case "PONG":
                break;

            default:
                await _messageProcessor(valrMessage);
                break;
        }
    }
    /// <summary>
    /// No authentication request is sent over the socket, and GetAuthenticationRequest throws if
    /// called.
    /// </summary>
    protected override bool NeedsAuthentication() => false;
    protected override Task<BosSocketRequestBase> GetAuthenticationRequest() => throw new NotImplementedException("VALR Authentication happens in headers");

}
