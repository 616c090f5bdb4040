/*
 * Runs the Bybit v5 websocket protocol on top of BosSocketBase. Incoming frames become
 * BybitSocketResponse objects: frames with data go to the injected handler, and subscribe,
 * unsubscribe and auth acknowledgements change subscription or login state. Each subscription is
 * stored under its topic string, and that same string is sent as req_id. This lets data frames (by
 * topic) and acknowledgements (by req_id) find the same entry. A self-rearming timer resends
 * subscribe requests that never produced a message. The private subclass supplies private
 * endpoints, four topic helpers and an HMAC-SHA256 login request.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Binance;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    public abstract class BybitSocketBase : BosSocketBase
    {
        /// <summary>
        /// Called with every decoded response whose Data is non-null. It is taken from the
        /// constructor and is expected to be non-null.
        /// </summary>
        protected Func<BybitSocketResponse, Task> _messageProcessor;

        /// <summary>
        /// One-shot timer: it is created with an infinite period, and the callback re-arms it
        /// itself, so checks never run concurrently.
        /// </summary>
        private Timer _inactiveSubscriptionsCheckTimer;


        /// <summary>
        /// A BybitSocketPingRequest, built by CreatePingRequest, is sent on this five-second
        /// interval.
        /// </summary>
        protected override TimeSpan? PingInterval =>
            TimeSpan.FromSeconds(5);

        /// <summary>
        /// The stream address, on the configured base address (a stand-in exchange) when one is set.
        /// </summary>
        protected string StreamUrl(string url)
        {
            // The settings are cloned on every call, so a changed base address takes effect the
            // next time a URL property is read.
            string baseAddress = _exchangeServicePackage.EngineSettingsService.GetEngineSettingsClone().BybitWebSocketBaseAddress;
            return string.IsNullOrEmpty(baseAddress) ? url : baseAddress.TrimEnd('/') + new Uri(url).AbsolutePath;
        }

        protected override BosSocketRequestBase CreatePingRequest()
        {
            return new BybitSocketPingRequest();
        }

        public BybitSocketBase(
                Func<BybitSocketResponse, Task> messageHandler,
                ApiKey key,
                ILogger logger,
                string name,
                string description,
                IEngineExchangeServicePackage exchangeServicePackage,
                ISWFunnel sWFunnel
        )
            : base(key, logger, name, description, exchangeServicePackage, sWFunnel)
        {
            UseSubscriptionsNew_ACTIVE_mechanism = true;
            _messageProcessor = messageHandler;
            // The first check runs five seconds after construction and only once; the callback's
            // finally block schedules each later run.
            _inactiveSubscriptionsCheckTimer = new(
                _inactiveSubscriptionsCheckTimerCallBack,
                null,
                5000,
                Timeout.Infinite
            );
        }

        /// <summary>
        /// This is async void with no caller to observe failures, so every exception is caught
        /// inside, including one thrown while logging.
        /// </summary>
        private async void _inactiveSubscriptionsCheckTimerCallBack(object? state)
        {
            try
            {
                foreach (BosSocketSubscriptionBase subscription in GetBosSocketSubscriptionsInternal())
                {
                    // A subscription that is marked active but still has LastMessageReceivedUTC at
                    // DateTime.MinValue has never had a message noticed, so its original subscribe
                    // request is sent again.
                    if (subscription.IsActive && subscription.LastMessageReceivedUTC == DateTime.MinValue)
                    {
                        await Send(subscription.SubscribeRequest, "_inactiveSubscriptionsCheckTimerCallBack");
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex, "_inactiveSubscriptionsCheckTimerCallBack");
                }
                catch (Exception)
                {
                }
            }
            finally
            {                
                // Re-arms five seconds after this run finishes, whether or not it succeeded, so
                // slow sends push later checks back.
                _inactiveSubscriptionsCheckTimer.Change(5000, Timeout.Infinite);                
            }
        }

        /// <summary>
        /// Calls MessageNoticed on every subscription whose SubscriptionId equals the frame's
        /// topic. This clears it from the resend check in the timer callback.
        /// </summary>
        private void LogMessageCount(string topic)
        {
            foreach (var sub in GetBosSocketSubscriptionsInternal())
            {
                if (sub.SubscriptionId == topic)
                {
                    sub.MessageNoticed();
                }
            }
        }

        /// <summary>
        /// Builds a matching pair of requests for one topic. For "wallet", both use req_id "wallet"
        /// and args ["wallet"], with op "subscribe" or "unsubscribe". Because req_id equals the
        /// topic, acknowledgements can be looked up by the same key as data frames.
        /// </summary>
        private BosSocketSubscriptionBase CreateBaseSubscription(
            string topic
        )
        {
            BybitSocketRequest subscribeRequest = new(BosSocketRequestType.Subscribe);
            subscribeRequest.Op = "subscribe";
            subscribeRequest.ReqId = topic;
            subscribeRequest.Args.Add(topic);

            BybitSocketRequest unSubscribeRequest = new(BosSocketRequestType.Unsubscribe);
            unSubscribeRequest.Op = "unsubscribe";
            unSubscribeRequest.ReqId = topic;
            unSubscribeRequest.Args.Add(topic);

            BosSocketSubscriptionBase sub = new()
            {
                SubscribeRequest = subscribeRequest,
                UnSubscribeRequest = unSubscribeRequest,
            };
            return sub;
        }

        protected override async Task ProcessMessage(string message)
        {
            try
            {
                // Malformed JSON or a failure in the handler lands in the catch below, which logs
                // it and drops the frame.
                BybitSocketResponse response = DeserializeObject<BybitSocketResponse>(
                    message,
                    nameof(ProcessMessage)!
                );

                if (!string.IsNullOrEmpty(response.Topic))
                {
                    // we are slowly creating fully new subscriptions that
                    // get created and destroyed with channels                    
                    if (!TryGetSubscription(
                            response.Topic,
                            out BosSocketSubscriptionBase? opensub
                        ))
                    {
                        // A data frame for a topic with no entry gets one created on the spot. It
                        // is marked active so the timer does not resend it, and the
                        // LogMessageCount call below notices the message.
                        BosSocketSubscriptionBase subscription = CreateBaseSubscription(response.Topic);
                        subscription.IsActive = true;
                        await TryAddSubscription(
                            response.Topic,
                            subscription
                        );
                    }

                    if (ShowMessagesInLog)
                    {
                        await WriteToSocketLog(response.Topic);
                    }
                }

                // Runs for every frame, including acknowledgements; those carry no topic, so they
                // match by SubscriptionId only.
                LogMessageCount(response.Topic);

                // A non-null Data field takes priority over Op: such frames go to the handler and
                // never reach the acknowledgement branches.
                if (response.Data != null)
                {
                    await _messageProcessor(response);
                }
                else if (response.Op == "subscribe")
                {                    
                    await WriteToSocketLog(message);
                    // A rejected subscribe leaves the subscription's IsActive as it was. The
                    // rejection is only visible in the socket log written above.
                    if (!response.Success)
                    {
                        return;
                    }
                    if (!TryGetSubscription(
                            response.ReqId,
                            out BosSocketSubscriptionBase? openSub
                        ))
                    {
                        return;
                    }

                    // Marks the entry active only after the exchange confirms it, not when the
                    // request is sent.
                    openSub.IsActive = true;
                }
                else if (response.Op == "unsubscribe")
                {
                    await WriteToSocketLog(message);
                    if (!TryGetSubscription(
                            response.ReqId,
                            out BosSocketSubscriptionBase? openSub
                        ))
                    {
                        return;
                    }

                    // Every confirmed unsubscribe deactivates the entry. It is removed only when
                    // Subscribe marked it for unsubscription; otherwise it stays registered as
                    // inactive.
                    openSub.IsActive = false;
                    if (!openSub.MarkedForUnsubscription)
                    {
                        return;
                    }

                    await TryRemoveSubscription(response.ReqId!);
                }
                else if (response.Op == "auth")
                {
                    await WriteToSocketLog(message);
                    if (!response.Success)
                    {
                        return;
                    }
                    // Login is flagged only on a successful auth acknowledgement; a failure is
                    // only logged.
                    await SetAsAuthenticated();
                }
                else if (response.Op == "ping")
                {
                    // Do nothing with pings
                    return;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the raw frame.
                await Logger.Error("Unknown message inside " + GetType().Name + ": " + ex.Message, nameof(ProcessMessage)!);

            }
        }

        /// <summary>
        /// Subscribing registers the entry before sending, so an acknowledgement that arrives
        /// quickly can find it. Unsubscribing retries the lookup up to three times, two seconds
        /// apart, in case the subscription is still being added. That means about six seconds in
        /// total, and nothing is sent if it never appears.
        /// </summary>
        protected async Task Subscribe(
            SWSubscribeType subscribeType,
            string topic
        )
        {
            BosSocketSubscriptionBase newSubscriptionPOCO = CreateBaseSubscription(topic);
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                await WriteToSocketLog("Subscribe - " + topic);
                await TryAddSubscription(
                    topic,
                    newSubscriptionPOCO
                );
                await Send(newSubscriptionPOCO.SubscribeRequest);
            }
            else
            {
                await WriteToSocketLog("Unsubscribe - " + topic);
                for (int retry = 0; retry < 3; retry++)
                {
                    if (TryGetSubscription(topic, out BosSocketSubscriptionBase? subscription))
                    {
                        // Set before sending, so the later unsubscribe acknowledgement removes the
                        // entry instead of leaving it inactive.
                        subscription.MarkedForUnsubscription = true;
                        await Send(subscription.UnSubscribeRequest);
                        break;
                    }
                    await Task.Delay(2000);
                }
            }
        }

        /// <summary>
        /// Public sockets send no login; the private subclass overrides this.
        /// </summary>
        protected override async Task<BosSocketRequestBase?> GetAuthenticationRequest()
        {
            await Logger.Warn("Not expecting socket authentication for public data.");
            return null;
        }
    }

    public class BybitPrivateSocket : BybitSocketBase
    {
        public BybitPrivateSocket(
                Func<BybitSocketResponse, Task> messageHandler,
                ApiKey key,
                ILogger logger,
                string name,
                string description,
                IEngineExchangeServicePackage exchangeServicePackage,
                ISWFunnel sWFunnel
        )
            : base(messageHandler, key, logger, name, description, exchangeServicePackage, sWFunnel)
        {
        }

        /// <summary>
        /// Both URLs go through StreamUrl, so a configured base address replaces the host for test
        /// and live alike.
        /// </summary>
        public override string WsUrlTest => StreamUrl("wss://stream-testnet.bybit.com/v5/private");

        public override string WsUrlLive => StreamUrl("wss://stream.bybit.com/v5/private");

        public async Task SubscribeToWallet(SWSubscribeType subscribeType)
        {
            // The topic is the enum member's name, for example "wallet", which is also its
            // subscription key.
            await Subscribe(subscribeType, Bybit_Private_Socket_Topics.wallet.ToString());
        }

        public async Task SubscribeToPositions(SWSubscribeType subscribeType)
        {
            await Subscribe(subscribeType, Bybit_Private_Socket_Topics.position.ToString());
        }

        public async Task SubscribeToOrders(SWSubscribeType subscribeType)
        {
            await Subscribe(subscribeType, Bybit_Private_Socket_Topics.order.ToString());
        }

        public async Task SubscribeToExecutions(SWSubscribeType subscribeType)
        {
            await Subscribe(subscribeType, Bybit_Private_Socket_Topics.execution.ToString());
        }

        /// <summary>
        /// Signs "GET/realtime" followed by an expiry sixty seconds ahead in Unix milliseconds. It
        /// uses HMAC-SHA256 keyed with the UTF-8 secret. The 32-byte hash becomes a 64-character
        /// lowercase hex string, sent as args [key id, expires, signature].
        /// </summary>
        protected override Task<BosSocketRequestBase?> GetAuthenticationRequest()
        {
            // https://bybit-exchange.github.io/docs/v5/websocket/private/auth
            long expires = TimeUtils.MillisecondsFromDateTimeUTC(SWDateTime.UTCNow) + 60000;
            byte[] keyBytes = Encoding.UTF8.GetBytes(Key.Secret);
            byte[] msgBytes = Encoding.UTF8.GetBytes($"GET/realtime{expires}");
            byte[] hashBytes = null!;
            using (var hmac = new System.Security.Cryptography.HMACSHA256(keyBytes))
            {
                hashBytes = hmac.ComputeHash(msgBytes);
            }

            var hashHex = new StringBuilder(hashBytes.Length * 2);
            foreach (byte b in hashBytes)
            {
                // The "x2" format gives two lowercase hex digits per byte, with a leading zero
                // kept, so each byte yields exactly two characters.
                hashHex.AppendFormat("{0:x2}", b);
            }
            string hashHexString = hashHex.ToString();

            return Task.FromResult<BosSocketRequestBase?>(
                new BybitSocketRequest(BosSocketRequestType.Other)
                {
                    Op = "auth",
                    Args =
                    [
                        Key.Id,
                        expires.ToString(),
                        hashHexString,
                    ],
                }
            );
        }
    }
}
