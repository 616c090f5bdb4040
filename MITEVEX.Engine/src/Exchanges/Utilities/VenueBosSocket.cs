/*
 * Adapts the socket base for venues whose requests are ready-made JSON text. Every incoming
 * message goes to the delegate given at construction, and no sign-in request is built. A concrete
 * socket calls Subscribe with an id and the matching subscribe and unsubscribe texts. The pair is
 * stored under that id in the base's subscription table before the subscribe text is sent. An
 * unsubscribe finds the stored pair by id and sends its unsubscribe text.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// A venue's stream whose subscribe and unsubscribe messages are JSON texts and whose every
    /// message goes to one handler. Subscriptions are kept by id and sent again on reconnect.
    /// </summary>
    public abstract class VenueBosSocket : BosSocketBase
    {
        /// <summary>
        /// Parsing and routing happen entirely in this callback, because ProcessMessage hands it
        /// each message unchanged.
        /// </summary>
        private readonly Func<string, Task> _onMessage;

        /// <summary>
        /// The one name is passed to both of the base's name parameters.
        /// </summary>
        protected VenueBosSocket(ApiKey key, ILogger logger, string name, Func<string, Task> onMessage, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
            : base(key, logger, name, name, exchangeServicePackage, sWFunnel)
        {
            _onMessage = onMessage;
        }

        protected override Task ProcessMessage(string message) => _onMessage(message);

        /// <summary>
        /// Public streams need no sign-in.
        /// </summary>
        protected override Task<BosSocketRequestBase> GetAuthenticationRequest() => Task.FromResult<BosSocketRequestBase>(null!);

        protected async Task Subscribe(SWSubscribeType subscribeType, string subscriptionId, string subscribeJson, string unsubscribeJson)
        {
            if (subscribeType == SWSubscribeType.Unsubscribe)
            {
                // Unsubscribing an id that is not stored sends nothing and returns quietly.
                if (TryGetSubscription(subscriptionId, out var existing))
                {
                    await TryRemoveSubscription(subscriptionId);
                    // The unsubscribe text sent here is the one stored at subscribe time, so the
                    // texts passed with this call are not used. The entry is removed before the
                    // send.
                    await Send(existing.UnSubscribeRequest!);
                }
                return;
            }
            var subscription = new BosSocketSubscriptionBase
            {
                SubscriptionId = subscriptionId,
                SubscribeRequest = new JsonRequest(BosSocketRequestType.Subscribe, subscribeJson),
                UnSubscribeRequest = new JsonRequest(BosSocketRequestType.Unsubscribe, unsubscribeJson),
            };
            // The send below happens whatever TryAddSubscription reports, so subscribing again
            // under the same id sends the subscribe text again.
            await TryAddSubscription(subscriptionId, subscription);
            await Send(subscription.SubscribeRequest);
        }

        /// <summary>
        /// Carries the prebuilt text unchanged as its Json, tagged with the request type.
        /// </summary>
        public sealed class JsonRequest(BosSocketRequestType requestType, string json) : BosSocketRequestBase(requestType)
        {
            public override string Json => json;
        }
    }
}
