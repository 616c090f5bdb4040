/*
 * Shared base for the spot websockets. It holds the callback that receives data messages and the
 * subscribe/unsubscribe routine that both derived sockets use. PerformActualSubscription keeps the
 * base registry in step with what is sent. Subscribing registers or revives an entry and always
 * sends the request. Unsubscribing only flags an existing entry and sends its stored unsubscribe
 * request; the derived sockets remove the entry once the exchange confirms.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System.Text.Json;

namespace MITEVEX.Engine.Exchanges.KrakenSpot;

public abstract class KrakenSpotBosSocketBase : BosSocketBase
{
    /// <summary>
    /// Derived sockets call this with a channel name and the parsed root of a data message. That
    /// element belongs to a JsonDocument that is disposed once the returned task completes, so the
    /// processor must not keep it.
    /// </summary>
    protected Func<string, JsonElement?, Task> _messageProcessor;

    protected KrakenSpotBosSocketBase(ApiKey key, ILogger logger, Func<string, JsonElement?, Task> messageProcessor, string name, string description, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
        : base(key, logger, name, description, exchangeServicePackage, sWFunnel)
    {
        _messageProcessor = messageProcessor;
    }

    protected async Task PerformActualSubscription(SWSubscribeType subscribeType, BosSocketSubscriptionBase bosSocketSubscriptionPOCO)
    {
        if (subscribeType == SWSubscribeType.Subscribe)
        {
            await WriteToSocketLog("Subscribe - " + bosSocketSubscriptionPOCO.SubscriptionId);

            // Subscribing to an id that is already registered reuses that entry and clears any
            // pending unsubscribe, but the request sent is still the newly built one.
            if (TryGetSubscription(bosSocketSubscriptionPOCO.SubscriptionId, out BosSocketSubscriptionBase existingSubscription))
                existingSubscription.MarkedForUnsubscription = false;
            else
                await TryAddSubscription(bosSocketSubscriptionPOCO.SubscriptionId, bosSocketSubscriptionPOCO);

            await Send(bosSocketSubscriptionPOCO.SubscribeRequest);
        }
        else
        {
            await WriteToSocketLog("Unsubscribe - " + bosSocketSubscriptionPOCO.SubscriptionId);

            // Example: if no entry ever exists under the id, three lookups are made with a 2000 ms
            // wait after each, and the call returns after about six seconds without sending
            // anything.
            for (int i = 0; i < 3; i++)
            {
                if (TryGetSubscription(bosSocketSubscriptionPOCO.SubscriptionId, out BosSocketSubscriptionBase existingSubscription))
                {
                    existingSubscription.MarkedForUnsubscription = true;
                    //it's only marked for unsubscription now
                    //when then timer processes it, it will actually unsubscribe - do not need to remove it from our internal subscription dictionary.
                    await Send(existingSubscription.UnSubscribeRequest);
                    break;
                }

                await Task.Delay(2000);
            }
        }
    }

    public override void Dispose()
    {
        base.Dispose();
    }
}
