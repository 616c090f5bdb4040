/*
 * Runs HyperLiquid WebSocket connections on top of BosSocketBase: a shared base class parses each
 * incoming frame by its channel, and two subclasses send the market-data and per-user
 * subscriptions. Each subscription is registered under a pipe-joined key from GetSubscriptionKey.
 * The same key is rebuilt from confirmations, error echoes and data frames to mark the
 * subscription active, count its messages or remove it. Unsubscribing has two phases: Subscribe
 * marks the entry, and only a later unsubscribe confirmation or error echo removes it. Order-book
 * frames are matched to a subscription by inferring the significant-figure setting from their
 * prices, and data frames are passed on to the injected message processor.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.HyperLiquid
{
    public class HyperLiquidWebSocket : BosSocketBase
    {
        public override string WsUrlLive => "wss://api.hyperliquid.xyz/ws";
        public override string WsUrlTest => "wss://api.hyperliquid-testnet.xyz/ws";
        /// <summary>
        /// Pending post requests keyed by request ID; a "post" frame whose data ID matches
        /// completes its TaskCompletionSource with the raw message text, and frames with unknown
        /// IDs are dropped.
        /// </summary>
        private readonly SWConcDictionary<long, TaskCompletionSource<string>> _pendingResponses = new SWConcDictionary<long, TaskCompletionSource<string>>();
        protected override TimeSpan? PingInterval => TimeSpan.FromSeconds(29);
        protected long _requestID = 1;
        protected override BosSocketRequestBase CreatePingRequest() => new HyperLiquidPing(BosSocketRequestType.Ping);
        /// <summary>
        /// Dex list used by HyperLiquidUserWebSocket to send one clearinghouseState subscription
        /// per dex.
        /// </summary>
        protected List<HyperliquidDex> _dexes = new List<HyperliquidDex>();

        /// <summary>
        /// Callback receiving the channel name, the raw message text and, for l2Book frames only,
        /// the parsed book; frames from other channels pass null.
        /// </summary>
        Func<string, string, HyperLiquidSocketMessageWithData<HyperLiquidOrderbookMessage>, Task> _messageProcessor;
        public HyperLiquidWebSocket(ApiKey key, ILogger logger, string name, string description,
            Func<string,string,HyperLiquidSocketMessageWithData<HyperLiquidOrderbookMessage>, Task> messageProcessor,
            IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel,
            List<HyperliquidDex> dexes) : base(key, logger, name, description, exchangeServicePackage, sWFunnel)
        {
            UseSubscriptionsNew_ACTIVE_mechanism = true;
            _messageProcessor = messageProcessor;

            SendDelay = 250; // 0.25 second delay between message sends. Otherwise we run hit restrictions.
            MaximumMessageProcessDelay = 20000; // 20 second, display error if messages are taking longer to process
            _dexes = dexes;
        }

        public Task Init() => Task.CompletedTask; // No connection logic here, just placeholder for interface compatibility.
        /// <summary>
        /// No login request is produced; user channels are selected by the user value inside each
        /// subscription payload instead.
        /// </summary>
        protected override bool NeedsAuthentication() => false;
        protected override Task<BosSocketRequestBase> GetAuthenticationRequest()
        {
            return Task.FromResult<BosSocketRequestBase>(null);
        }
        protected override async Task ProcessMessage(string message)
        {
            try
            {

                // Empty frames are ignored before any parsing.
                if (message.Length < 1) return;

                // Messages mentioning error, ping or pong are logged whole; everything else is cut
                // to its first 200 characters.
                if (this.ShowMessagesInLog)
                {
                    if (message.Contains("error") || message.Contains("ping") || message.Contains("pong"))
                    {
                        await this.WriteToSocketLog(message);
                    }
                    else
                    {
                        await this.WriteToSocketLog(message.Substring(0, Math.Min(message.Length, 200)) ?? "");
                    }
                }

                // This first pass reads only the channel; each case below deserializes the message
                // again into the shape that channel carries.
                var jsonElement = SWSerializer.Deserialize<HyperLiquidSocketMessageBase>(message);

                switch (jsonElement.Channel)
                {
                    case "subscriptionResponse":
                        {
                            // The confirmation echoes the original payload, so its fields rebuild
                            // the same key used when the subscription was registered.
                            var res = SWSerializer.Deserialize<HyperLiquidSocketMessageWithData<HyperLiquidWebSocketSubscriptionRequest>>(message);
                            if (res.Data.Method == "subscribe")
                            {
                                this.HandleSubscriptionConfirmation(res.Data.Subscription);
                            }
                            if (res.Data.Method == "unsubscribe")
                            {
                                await this.HandleUnSubscriptionConfirmation(res.Data.Subscription);
                            }
                            break;
                        }
                    case "post":
                        {
                            var res = SWSerializer.Deserialize<HyperLiquidSocketMessageWithData<HyperLiquidPostResponseJustId>>(message);
                            if (res != null && res.Data?.ID != null)
                            {
                                // Only IDs registered in _pendingResponses are completed;
                                // TrySetResult leaves an already completed source unchanged.
                                if (_pendingResponses.TryGetValue(res.Data.ID, out var tcs))
                                {
                                    tcs.TrySetResult(message);
                                }
                            }
                            break;
                        }
                    case "pong":
                        {
                            break;
                        }
                    case "error":
                        {
                            try
                            {
                                // An "Already subscribed" error counts as a successful subscribe;
                                // any other error that echoes a payload is handled like an
                                // unsubscribe confirmation, marking that subscription inactive and
                                // removing it only if it was marked for unsubscription.
                                var res = SWSerializer.Deserialize<HyperLiquidAlreadySubscribedMessage>(message);
                                if (message.Contains("Already subscribed"))
                                {
                                    HandleSubscriptionConfirmation(res.SubscriptionPayload);
                                }
                                else
                                {
                                    await HandleUnSubscriptionConfirmation(res.SubscriptionPayload);
                                }
                            }
                            catch
                            {
                                // Errors that fail to parse are logged through LogErrorMessageOnce
                                // instead of being rethrown.
                                await Logger.LogErrorMessageOnce(message,nameof(ProcessMessage)); // Not able to parse error message?
                            }
                            break; // An error has occurred, most of the time we are already subscribed to a feed we are tryin to subscribe to. Or trying to subscribe too soon after disconnect
                        }
                    case "l2Book":
                        {
                            var res = SWSerializer.Deserialize<HyperLiquidSocketMessageWithData<HyperLiquidOrderbookMessage>>(message);
                            // Levels[0] is read as bids and Levels[1] as asks. The
                            // significant-figure count comes from the first two ask prices, or
                            // from the first two bid prices when there are no asks; a book with
                            // both sides empty is dropped without reaching the message processor.
                            if (res != null && res.Data.Levels.Count >= 1)
                            {
                                if (res.Data.Levels[1].Count > 0)
                                {
                                    var res2 = res.Data;

                                    var bestAskSigFigs = HyperLiquidWebSocket.GetSignificantFiguresFromBook(res.Data.Levels[1][0].Price);
                                    var worstAskSigFigs = res.Data.Levels[1].Count > 1 ? HyperLiquidWebSocket.GetSignificantFiguresFromBook(res.Data.Levels[1][1].Price) : 0;
                                    // The larger of the two counts is kept, e.g. prices counting 3
                                    // and 4 give 4, so a single level with fewer nonzero digits
                                    // doesn't lower the result.
                                    res2.SignificantFigures = Math.Max(bestAskSigFigs, worstAskSigFigs);
                                }
                                else if (res.Data.Levels[0].Count > 0)
                                {
                                    var bidSigFigs = res.Data.Levels[0].Count > 1 ? HyperLiquidWebSocket.GetSignificantFiguresFromBook(res.Data.Levels[0][1].Price) : 0;
                                    var bestBidSigFigs = HyperLiquidWebSocket.GetSignificantFiguresFromBook(res.Data.Levels[0][0].Price);
                                    res.Data.SignificantFigures = Math.Max(bestBidSigFigs, bidSigFigs);
                                }
                                else break;


                                // Dex and user are null here, so the key has the form
                                // l2Book|coin|figures|fast, matching the keys
                                // SubscribeToOrderbookAllLevels registers for 2 to 5 figures.
                                var subIdNew = HyperLiquidWebSocket.GetSubscriptionKey(res.Channel, res.Data.Coin, null, null,res.Data.SignificantFigures, null,res.Data.Fast);

                                // Counts above 5 exceed every figure setting this class subscribes
                                // with, so the message is credited to the unfiltered book key
                                // without a figure count, e.g. l2Book|BTC|True.
                                if (res.Data.SignificantFigures > 5)
                                {
                                    subIdNew = HyperLiquidWebSocket.GetSubscriptionKey(res.Channel, res.Data.Coin, null, null, null, null, res.Data.Fast);
                                    LogMessageCount(subIdNew);
                                }

                                LogMessageCount(subIdNew);
                            }
                            else
                                break;

                            // Only book frames that had a non-empty side reach the processor,
                            // together with the parsed book.
                            await _messageProcessor(jsonElement.Channel, message, res);
                            break;
                        }
                    default:
                        {

                            try
                            {
                                // Builds a key in the same type|coin|dex|user order as
                                // GetSubscriptionKey from whichever of those fields the message
                                // holds; an empty dex is skipped, as GetSubscriptionKey does.
                                using var doc = JsonDocument.Parse(message);
                                var root = doc.RootElement;
                                string? coin = SWSerializer.ExtractValue(root, "coin");
                                string? user = SWSerializer.ExtractValue(root, "user");
                                string? dex = SWSerializer.ExtractValue(root, "dex");

                                var subId = jsonElement.Channel;
                                if (coin != null)
                                    subId += "|" + coin;
                                if (!string.IsNullOrEmpty(dex))
                                    subId += "|" + dex;
                                if (user != null)
                                    subId += "|" + user;

                                // Candle frames carry symbol and interval in the s and i fields;
                                // these are appended so the key can line up with the
                                // candle|coin|interval keys that SubscribeToCandles registers.
                                if(jsonElement.Channel == "candle")
                                {
                                    string? interval = SWSerializer.ExtractValue(root, "i");
                                    string? symbol = SWSerializer.ExtractValue(root, "s");

                                    if (symbol != null)
                                        subId += "|" + symbol;

                                    if (interval != null)
                                        subId += "|" + interval;

                                }

                                LogMessageCount(subId);
                            }
                            catch
                            {
                                // Ok if we canot find sym, for other message types
                            }
                           

                            // This line is reached even when key extraction threw, so non-book
                            // frames are still forwarded, with a null book argument.
                            await _messageProcessor(jsonElement.Channel, message, null);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // A failure while handling one message is logged here, so the exception doesn't
                // leave ProcessMessage.
                await Logger.Error(e, nameof(ProcessMessage));
            }
        }
        /// <summary>
        /// Records a received message on the matching subscription; messages whose key matches no
        /// entry are not counted anywhere.
        /// </summary>
        private void LogMessageCount(string topic)
        {
            if (TryGetSubscription(topic, out var sub))
            {
                sub.MessageNoticed();
            }
            else if(TryGetSubscription(topic.Replace("activeSpotAssetCtx", "activeAssetCtx"), out var sub2)) // Use activeSpotAssetCtx and activeAssetCtx exchangeably on the same subscription.
            {
                sub2.MessageNoticed();
            }
        }

        /// <summary>
        /// Builds the registry entry for one feed: its key plus subscribe and unsubscribe requests
        /// with identical payloads, so the server's echo of either rebuilds the same key.
        /// </summary>
        private BosSocketSubscriptionBase CreateBaseSubscription(string type, string coin, string user, int? nSigFigs, string interval, string dex, bool? fast)
        {
            var uniqueID = GetSubscriptionKey(type, coin, dex, user, nSigFigs, interval, fast);

            var subRequest = new HyperLiquidWebSocketSubscriptionRequest(BosSocketRequestType.Subscribe)
            {
                Method = "subscribe",
                Subscription = new HyperLiquidWebsocketPayload
                {
                    Type = type, // channel
                    Coin = coin, // symbol
                    Dex = dex, // dex
                    User = user, // public key
                    NSigFigs = nSigFigs, // significant figures
                    Interval = interval, // interval for candles
                    Fast = fast, // fast
                }
            };


            var unSubRequest = new HyperLiquidWebSocketSubscriptionRequest(BosSocketRequestType.Unsubscribe)
            {
                Method = "unsubscribe",
                Subscription = new HyperLiquidWebsocketPayload
                {
                    Type = type, // channel
                    Coin = coin, // symbol
                    Dex = dex, // dex
                    User = user, // public key
                    NSigFigs = nSigFigs, // significant figures
                    Interval = interval, // interval for candles
                    Fast = fast, // fast
                }
            };

            var subPoco = new BosSocketSubscriptionBase()
            {
                SubscriptionId = uniqueID,
                SubscribeRequest = subRequest,
                UnSubscribeRequest = unSubRequest,
            };
            return subPoco;
        }

        /// <summary>
        /// For SubActive, registers or reuses the entry and then sends the subscribe request; for
        /// any other type, sends the stored unsubscribe request. In both cases the entry stays
        /// registered until a confirmation handler acts on it.
        /// </summary>
        protected async Task Subscribe(SWSubscribeType subscribeType, string channel, string symbol = null, string user = null, int? nSigFigs = null,string interval = null, string dex=null, bool? fast = null)
        {
            var bosSocketSubscriptionPOCO = CreateBaseSubscription(channel, symbol, user, nSigFigs, interval, dex, fast);

            if (subscribeType == SWSubscribeType.SubActive)
            {
                await WriteToSocketLog("Subscribe - " + bosSocketSubscriptionPOCO.SubscriptionId);

                if(this.TryGetSubscription(bosSocketSubscriptionPOCO.SubscriptionId, out var existingSub))
                {
                    // If this is already subscribed, the old subscription may not have closed yet after an unsubscribe.
                    // Lets just enable it again
                    existingSub.MarkedForUnsubscription = false;
                }
                else
                {
                    await TryAddSubscription(bosSocketSubscriptionPOCO.SubscriptionId, bosSocketSubscriptionPOCO);
                }
                // Sent in both branches, so re-subscribing an existing key also sends a new
                // request.
                await Send(bosSocketSubscriptionPOCO.SubscribeRequest, "Subscribe");

            }
            else
            {
                await WriteToSocketLog("Unsubscribe - " + bosSocketSubscriptionPOCO.SubscriptionId);

                // At most three lookups, 2 seconds apart, about 6 seconds in total; if no entry
                // appears, no unsubscribe request is sent.
                for(int x = 0; x < 3; x++) // In case we get a pending subscription that is a few milliseconds from completion
                {
                    if (TryGetSubscription(bosSocketSubscriptionPOCO.SubscriptionId, out var activeSub))
                    {
                        // The mark tells HandleUnSubscriptionConfirmation to remove the entry once
                        // the server confirms.
                        activeSub.MarkedForUnsubscription = true;
                        await Send(activeSub.UnSubscribeRequest, "Subscribe");
                        break;
                    }
                    else
                        await Task.Delay(2000);
                }
            }
        }

        /// <summary>
        /// Confirmations for keys with no registered entry are ignored.
        /// </summary>
        private void HandleSubscriptionConfirmation(HyperLiquidWebsocketPayload sub)
        {
            var k = GetSubscriptionKey(sub.Type, sub.Coin, sub.Dex, sub.User, sub.NSigFigs, sub.Interval, sub.Fast);
            if (TryGetSubscription(k, out var activeSub))
            {
                activeSub.IsActive = true;
            }
        }
        private async Task HandleUnSubscriptionConfirmation(HyperLiquidWebsocketPayload sub)
        {
            var k = GetSubscriptionKey(sub.Type, sub.Coin, sub.Dex, sub.User, sub.NSigFigs, sub.Interval, sub.Fast);
            if (TryGetSubscription(k,out var activeSub))
            {
                activeSub.IsActive = false;
                // Entries that are not marked, e.g. one re-enabled by Subscribe before this
                // confirmation arrived, stay registered but inactive.
                if (activeSub.MarkedForUnsubscription)
                {
                    await TryRemoveSubscription(k);
                }
            }
        }

        /// <summary>
        /// Estimates price precision: HyperLiquidBob helpers first rework zeros in the
        /// invariant-culture string (the before-decimal step only for prices above 1), then every
        /// '.' and '0' is stripped and the remaining characters are counted. For example, a string
        /// of 1205.5 at that last step becomes 1255 and gives 4; zeros between other digits are not
        /// counted either.
        /// </summary>
        public static int GetSignificantFiguresFromBook(decimal price)
        {


            string p;
            if (price > 1)
                p = HyperLiquidBob.ReplaceZerosBeforeDecimal(price.ToString(CultureInfo.InvariantCulture));
            else
                p = price.ToString(CultureInfo.InvariantCulture);

            p = HyperLiquidBob.ReplaceZerosAfterDecimal(p);


            return p.Replace(".", "").Replace("0", "").Length;
        }

        /// <summary>
        /// Joins the given parts with '|' in the fixed order type, coin, dex, user, figures,
        /// interval, fast, skipping null or empty values. For example, (l2Book, BTC, null, null, 5,
        /// null, true) gives l2Book|BTC|5|True. Empty parts leave no placeholder, so callers must
        /// pass each value in the same slot every time for keys to match.
        /// </summary>
        internal static string GetSubscriptionKey(string? type, string? coin, string? dex, string? user, int? nSigFigs, string? interval, bool? fast)
        {
            var parts = new List<string>();

            if (!string.IsNullOrEmpty(type))
                parts.Add(type);

            if (!string.IsNullOrEmpty(coin))
                parts.Add(coin);

            if(!string.IsNullOrEmpty(dex))
                parts.Add(dex);

            // Lowercased so user values that differ only in letter case map to one key.
            if (!string.IsNullOrEmpty(user))
                parts.Add(user.ToLower());  // normalize

            if (nSigFigs != null)
                parts.Add(nSigFigs.ToString());


            if (!string.IsNullOrEmpty(interval))
                parts.Add(interval);
            

            if (fast != null)
                parts.Add(fast.Value.ToString());  // bool -> "True"/"False"

            return string.Join("|", parts);
        }
    }

    /// <summary>
    /// Public market-data socket; each method maps one feed to a channel name plus its symbol, and
    /// the same methods unsubscribe when given a type other than SubActive.
    /// </summary>
    public class HyperLiquidMarketDataWebSocket : HyperLiquidWebSocket
    {
        public HyperLiquidMarketDataWebSocket(ApiKey key, ILogger logger, string name, string description,
            Func<string, string, HyperLiquidSocketMessageWithData<HyperLiquidOrderbookMessage>, Task> messageProcessor,
            IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel,
            List<HyperliquidDex> dexes) : base(key, logger, name, description, messageProcessor, exchangeServicePackage,sWFunnel,dexes)
        {
        }
        /// <summary>
        /// Registers seven l2Book feeds for one symbol: the unfiltered book, 5 and 4 figures with
        /// fast both true and false, and 3 and 2 figures with fast false. Each gets its own key,
        /// e.g. l2Book|ETH|4|False, and incoming book frames are told apart by their inferred
        /// figure count.
        /// </summary>
        internal async Task SubscribeToOrderbookAllLevels(SWSubscribeType subscribeType, string symbolExchange)
        {
            // First off, subscribe to the default orderbook, not the filtered ones
            await this.Subscribe(subscribeType, "l2Book", symbolExchange, null, null, null, null, true);

            // Then subscribe to the significant figure levels
            await this.Subscribe(subscribeType, "l2Book", symbolExchange, null, 5, null, null, true);
            await this.Subscribe(subscribeType, "l2Book", symbolExchange, null, 5, null, null, false);
            await this.Subscribe(subscribeType, "l2Book", symbolExchange, null, 4, null, null, true);
            await this.Subscribe(subscribeType, "l2Book", symbolExchange, null, 4, null, null, false);
            await this.Subscribe(subscribeType, "l2Book", symbolExchange, null, 3, null, null, false);
            await this.Subscribe(subscribeType, "l2Book", symbolExchange, null, 2, null, null, false);
        }

        public async Task SubscribeToTradeFeed(SWSubscribeType subscribeType, string symbol) => await this.Subscribe(subscribeType, "trades", symbol);
        public async Task SubscribeToAssetContext(SWSubscribeType subscribeType, string symbol) => await this.Subscribe(subscribeType, "activeAssetCtx", symbol);

        internal async Task SubscribeToBBO(SWSubscribeType subscribeType, string symbol) => await this.Subscribe(subscribeType, "bbo", symbol);
        /// <summary>
        /// The key becomes candle|symbol|interval.
        /// </summary>
        internal async Task SubscribeToCandles(SWSubscribeType subscribeType, string symbol, string interval) => await this.Subscribe(subscribeType, "candle", symbol, null, null, interval);
    }

    /// <summary>
    /// Per-user socket; every method keys its subscription by the user value passed as keyID, which
    /// is lowercased in the key.
    /// </summary>
    public class HyperLiquidUserWebSocket : HyperLiquidWebSocket
    {
        public HyperLiquidUserWebSocket(ApiKey key, ILogger logger, string name, string description,
            Func<string,string,HyperLiquidSocketMessageWithData<HyperLiquidOrderbookMessage>, Task> messageProcessor,
            IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel,
            List<HyperliquidDex> dexes) : base(key, logger, name, description, messageProcessor, exchangeServicePackage, sWFunnel, dexes)
        {
        }

        public async Task SubscribeToOrders(SWSubscribeType subscribeType, string keyID) => await this.Subscribe(subscribeType, "orderUpdates", null, keyID);
        public async Task SubscribeToFills(SWSubscribeType subscribeType, string keyID) => await this.Subscribe(subscribeType, "userFills", null, keyID);
        public async Task SubscribeToSpotState(SWSubscribeType subscribeType, string keyID) => await this.Subscribe(subscribeType, "spotState", null, keyID);
        /// <summary>
        /// Coin and dex are included, so one user can hold a separate entry for each coin and dex.
        /// </summary>
        public async Task SubscribeToActiveAssetData(SWSubscribeType subscribeType, string keyID, string coin, string dex) => await this.Subscribe(subscribeType, "activeAssetData", coin, keyID, null, null,dex);
        /// <summary>
        /// Sends one clearinghouseState subscription per entry in the dex list; an empty list sends
        /// nothing, and a null entry or a dex without a name gives a key with no dex part.
        /// </summary>
        public async Task SubscribeToClearingHouseStateForAllDexes(SWSubscribeType subscribeType, string keyID)
        {
            foreach (var dex in _dexes)
            {
                await this.Subscribe(subscribeType, "clearinghouseState", null, keyID, null, null, dex?.Name);
            }
        }
    }

}
