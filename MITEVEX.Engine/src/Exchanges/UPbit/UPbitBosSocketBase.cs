/*
 * Shared message and subscription handling for the UPbit public and private websockets. Every text
 * or binary frame goes through HandleBaseSocketMessageMessage. There it is parsed, matched to a
 * subscription id built from type, code (public only) and level, marked as noticed, and then
 * passed to the injected processor. Subscribes and unsubscribes run one at a time under a
 * semaphore. After each change, every subscribe request is given the full list of subscription
 * types, and every unsubscribe request the list minus its own type. A self-rearming timer asks the
 * server for its active subscriptions, and SNAPSHOT messages decide which local subscriptions
 * count as active.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.Settings;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System.IdentityModel.Tokens.Jwt;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.UPbit
{
    public abstract class UPbitBosSocketBase : BosSocketBase
    {
        /// <summary>
        /// When true, subscription ids leave out the market code, so a private subscription is
        /// known by its type alone.
        /// </summary>
        private bool _isPrivate = false;
        public override string WsUrlTest { get { return ""; } }
        /// <summary>
        /// When set, raw orderbook messages whose code equals this value are appended to
        /// RecordedOrderbookMessages.
        /// </summary>
        public string RecordOrderbookMessagesForSymbolExchange { get; set; }
        
        /// <summary>
        /// The timer is one-shot and re-armed after each tick completes, so ticks are 10 seconds
        /// apart and never overlap.
        /// </summary>
        private int _listSubscriptionsTimerDelayMS = 10000;
        public List<string> RecordedOrderbookMessages = new List<string>();
        /// <summary>
        /// Count of 1: only one PerformActualSubscription call can change the subscriptions at a
        /// time.
        /// </summary>
        private SemaphoreSlim _subscriptionSemaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Sent as the ticket of the LIST_SUBSCRIPTIONS request.
        /// </summary>
        private string LIST_SUBSCRIPTIONS_TICKET = "LISTOFSUBS";
        /// <summary>
        /// Set by the first SNAPSHOT after a reset and cleared by UpdateSubscriptionActiveState, so
        /// a burst of snapshots triggers one reset and one delayed re-evaluation.
        /// </summary>
        private bool _expectingNewSnapshotMessages = false; 
        private Timer _listSubscriptionsTimer;

        /// <summary>
        /// Receives every parsed market or private data message after the subscription bookkeeping
        /// is done.
        /// </summary>
        Func<UPbitBaseSocketMessage, Task> _uPbitBaseSocketMessageMessage;
        
        public UPbitBosSocketBase(ApiKey key, ILogger logger, Func<UPbitBaseSocketMessage, Task> messageProcessor, string name, string description, bool isPrivate, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel)
            : base(key, logger, name, description, exchangeServicePackage, sWFunnel)
        {
            _isPrivate = isPrivate;
            SendDelay = 250; //4 per second

            UseSubscriptionsNew_ACTIVE_mechanism = true;

            _uPbitBaseSocketMessageMessage = messageProcessor;

            // First tick fires after 10 seconds. Timeout.Infinite as the period means the timer
            // fires once, and ListSubscriptionsTimer re-arms it.
            _listSubscriptionsTimer = new Timer(ListSubscriptionsTimer, null, _listSubscriptionsTimerDelayMS, Timeout.Infinite);
        }

        /// <summary>
        /// Asks the server for its active subscriptions, but only while the socket is both open and
        /// connected. The reply comes back through HandleBaseSocketMessageMessage. Errors are
        /// logged and, if logging also fails, dropped. The finally block re-arms the timer in every
        /// case, including skipped sends and failures.
        /// </summary>
        private async void ListSubscriptionsTimer(object state)
        {
            try
            {
                if (IsOpen && IsConnected)
                    await Send("[ { \"method\": \"LIST_SUBSCRIPTIONS\" }, { \"ticket\": \"" + LIST_SUBSCRIPTIONS_TICKET + "\" } ]");
            }
            catch (System.Exception ex)
            {
                try
                {
                    await Logger.Error(ex, nameof(ListSubscriptionsTimer));
                }
                catch (System.Exception)
                {
                    //we failed twice. Give up
                }
            }
            finally
            {
                _listSubscriptionsTimer.Change(_listSubscriptionsTimerDelayMS, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Parses one frame and routes it. A LIST_SUBSCRIPTIONS reply updates IsActive on the local
        /// subscriptions and stops there. Any other message refreshes its subscription, may trigger
        /// the snapshot-based active check, and is then passed to the processor. A frame that
        /// cannot be parsed is only logged.
        /// </summary>
        protected async Task HandleBaseSocketMessageMessage(string baseMessage)
        {
            UPbitBaseSocketMessage socketMessage = null;
            UPbitErrorMessage errorMessage = null;
            

            try
            {
                // This status reply refreshes the PING subscription and is not handled further,
                // since it is not a data message.
                if (baseMessage == "{\"status\":\"UP\"}")
                {
                    if (TryGetSubscription("PING", out var subscription))
                    {
                        subscription.MessageNoticed();
                    }

                    return;
                }
                socketMessage = SWSerializer.Deserialize<UPbitBaseSocketMessage>(baseMessage);

            }
            catch (Exception exx)
            {
                // A frame that fails to parse as a normal message is tried as an error message.
                // When that works, the error is written to the socket log and logged once.
                errorMessage = SWSerializer.Deserialize<UPbitErrorMessage>(baseMessage);
                if (errorMessage != null)
                {
                    var error = $"There was an { errorMessage.ErrorDetail.Name } error with message: { errorMessage.ErrorDetail.Message }";

                    await WriteToSocketLog($"Socket Error: { errorMessage.ErrorDetail.Message}. Also see logs.");
                    await Logger.LogErrorMessageOnce(error, "HandleBaseSocketMessageMessage");
                }
            }

            // Reached with null both when parsing failed and when the deserializer returned
            // nothing.
            if (socketMessage == null)
            {
                await WriteToSocketLog("Unable to parse socket message to UPbitBaseSocketMessage. Message:" + baseMessage);
                return;
            }

            //DEAL WITH SUBSCRIPTIONS UPDATE FROM UP
            if (socketMessage.Method == "LIST_SUBSCRIPTIONS")
            {
                // Ids are built the same way PerformActualSubscription builds them. For a public
                // ticker on code "AAA" the id is "ticker_AAA", and an orderbook level adds a
                // further "_level" suffix. For private sockets there is one id per type, with no
                // code.
                var activeSubscriptions = new List<string>();

                if (socketMessage.Result != null)
                foreach (var subItem in socketMessage.Result)
                {
                    if (!_isPrivate)
                    {
                        foreach (var code in subItem.Codes)
                        {
                            var subId = $"{ subItem.Type ?? "" }";

                            if (!_isPrivate)
                            {
                                subId = $"{ subId }_{ code }";
                            }

                            if (subItem.Level != null)
                            {
                                subId = $"{ subId }_{ subItem.Level }";
                            }

                            activeSubscriptions.Add(subId);
                        }
                    }
                    else
                    {
                        var subId = $"{ subItem.Type ?? "" }";

                        if (subItem.Level != null)
                        {
                            subId = $"{ subId }_{ subItem.Level }";
                        }

                        activeSubscriptions.Add(subId);
                    }
                }

                // Reconciles against the server's list. Local subscriptions missing from it become
                // inactive, except PING, and listed ones become active again.
                foreach (var sub in GetBosSocketSubscriptions())
                {
                    if (!activeSubscriptions.Contains(sub.SubscriptionId) && sub.SubscriptionId != "PING") //Ping is only active on public if not subscribed to order book
                    {
                        sub.IsActive = false;
                    }
                    else if(!sub.IsActive)
                    {
                        sub.IsActive = true;
                    }
                }

                return;
            }

            //DEAL WITH MARKET DATA FROM UP

            socketMessage.ReceivedMessageString = baseMessage;

            string subscriptionId = socketMessage.Type ?? ""; //Confirmed via UP Support that docs are wrong and that websocket always uses "type" as message 
            if (!_isPrivate)
            {
                subscriptionId = $"{ subscriptionId }_{ socketMessage.Code }";
            }

            if (socketMessage.Level.HasValue)
            {
                subscriptionId = $"{ subscriptionId}_{ socketMessage.Level}";
            }

            // A message with no matching subscription is warned about once but is still passed to
            // the processor below.
            if (TryGetSubscription(subscriptionId, out var subBase))
            {
                subBase.MessageNoticed();
            }
            else
            {
                await Logger.LogWarningMessageOnce($"{Exchange}  - could not find subscription for type '{ socketMessage.Type }' with method '{ socketMessage.Method }'", null);
            }

            // The first snapshot of a burst resets every subscription to inactive with no snapshot
            // and starts the 5-second re-evaluation. Only then is the current subscription marked,
            // so the reset cannot clear it. subBase is null when no subscription matched, which
            // fails the type test.
            if (UseSubscriptionsNew_ACTIVE_mechanism && socketMessage.StreamType == "SNAPSHOT")
            {
                if (subBase is UPbitBosSocketSubscription ubss)
                {
                    if(!_expectingNewSnapshotMessages)
                    {
                        _expectingNewSnapshotMessages = true;
                        UpdateSubscriptionSubscribeAndUnsubscribes();
                        UpdateSubscriptionActiveState();
                    }

                    ubss.SnapshotReceived = true;
                    ubss.IsActive = true;
                }
            }
                

            await _uPbitBaseSocketMessageMessage.Invoke(socketMessage);

            if (!string.IsNullOrWhiteSpace(RecordOrderbookMessagesForSymbolExchange) && socketMessage.Type == "orderbook" && socketMessage.Code == RecordOrderbookMessagesForSymbolExchange)
            {
                RecordedOrderbookMessages.Add(baseMessage);
            }
        }

        /// <summary>
        /// Waits for the snapshot burst, then leaves active only the UPbit subscriptions that
        /// received a snapshot since the last reset. Clearing the flag at the end lets the next
        /// snapshot start a new round.
        /// </summary>
        private async Task UpdateSubscriptionActiveState()
        {
            await Task.Delay(5000); //delay 5 seconds to give all snapshots time to come in

            foreach(var sub in GetBosSocketSubscriptionsInternal())
            {
                if (sub is UPbitBosSocketSubscription ubss)
                {
                    ubss.IsActive = ubss.SnapshotReceived;
                }
            }

            _expectingNewSnapshotMessages = false;
        }

        protected override async Task ProcessMessage(string message)
        {
            if (ShowMessagesInLog)
                await WriteToSocketLog(message);
            
            await HandleBaseSocketMessageMessage(message);
        }

        /// <summary>
        /// Binary frames are decoded as UTF-8 and handled like text frames. Any exception is logged
        /// here instead of being rethrown.
        /// </summary>
        protected override async Task ProcessData(byte[] data)
        {
            try
            {
                var stringData = Encoding.UTF8.GetString(data);
                
                if (ShowMessagesInLog)
                    await WriteToSocketLog(stringData);
                
                await HandleBaseSocketMessageMessage(stringData);
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, nameof(ProcessData));
            }
        }

        /// <summary>
        /// Rebuilds the type lists first, so a manual request carries the current set of
        /// subscriptions.
        /// </summary>
        public override Task SendManualRequest(BosSocketRequestBase request)
        {
            UpdateSubscriptionSubscribeAndUnsubscribes();
            return base.SendManualRequest(request);
        }

        /// <summary>
        /// Builds the id from type, codes and, for orderbook items, level; an orderbook on "AAA" at
        /// level 5 gives "orderbook_AAA_5". Several codes are joined with commas. Incoming messages
        /// build ids from a single code and would then match nothing, hence the warning. Subscribe
        /// adds the subscription and sends its request. Unsubscribe removes it and sends its
        /// unsubscribe request. The semaphore is released in finally, even when an exception is
        /// thrown.
        /// </summary>
        protected async Task PerformActualSubscription(SWSubscribeType subscribeType, UPbitWebSocketSubscriptionItem bosSocketSubscriptionPOCO)
        {
            //As subscriptions dictionary is locked, it simplifies certain implementations here
            //as all requests for subscriptions will have to wait for our subscribe / unsubscribe calls to finish

            await _subscriptionSemaphore.WaitAsync();

            try
            {
                if (bosSocketSubscriptionPOCO.Codes != null && bosSocketSubscriptionPOCO.Codes.Count > 1)
                {
                    await Logger.LogWarningMessageOnce("Trying to subscribe to multiple codes in the UPbit websocket in the same type subscription. This will case issues with subscription management.", null);
                }

                string subscriptionId = $"{ bosSocketSubscriptionPOCO.Type ?? "" }";
                
                if(!_isPrivate && bosSocketSubscriptionPOCO.Codes != null && bosSocketSubscriptionPOCO.Codes.Count > 0)
                {
                    subscriptionId = $"{subscriptionId}_{string.Join(",", bosSocketSubscriptionPOCO.Codes)}";
                }

                if (bosSocketSubscriptionPOCO is UPbitWebSocketOrderBookSubscriptionTypeItem obItem)
                {
                    subscriptionId = $"{ subscriptionId }_{obItem.Level}";
                }

                if (subscribeType == SWSubscribeType.Subscribe)
                {
                    
                    // Subscribing twice is a logged no-op. The ticket of a new subscription equals
                    // its id.
                    if (TryGetSubscription(subscriptionId, out var existing) && existing is UPbitBosSocketSubscription)
                    {
                        await WriteToSocketLog("Subscribe - " + subscriptionId + " - already subscribed");
                        return;
                    }
                    else
                    {
                        var id = new UPbitWebSocketSubscriptionTicket() { Ticket = subscriptionId };

                        var newSubscription = new UPbitBosSocketSubscription(id, bosSocketSubscriptionPOCO)
                        {
                            SubscriptionId = subscriptionId,
                            SubscribeRequest = new UPbitBosSocketRequest(id, BosSocketRequestType.Subscribe),
                            UnSubscribeRequest = new UPbitBosSocketRequest(id, BosSocketRequestType.Unsubscribe)
                        };

                        if (!await TryAddSubscription(newSubscription.SubscriptionId, newSubscription))
                        {
                            await WriteToSocketLog("Subscribe - " + subscriptionId + " - could not be added twice");
                            throw new Exception("We tried to add the same subscription twice. This doesn't make sense");
                        }

                        // Rebuilt after adding, so the subscribe request about to be sent already
                        // lists the new type with all the others.
                        UpdateSubscriptionSubscribeAndUnsubscribes();

                        await Send(newSubscription.SubscribeRequest);
                    }
                }
                else
                {
                    if (!TryGetSubscription(subscriptionId, out var existing))
                    {
                        await WriteToSocketLog("Could not Unsubscribe - " + subscriptionId + " - does not exist");
                        return;
                    }
                    else if (!await TryRemoveSubscription(subscriptionId))
                    {
                        await WriteToSocketLog("Could not Remove - " + subscriptionId + " - from subscriptions");
                        return;
                    }
                    else
                    {
                        await WriteToSocketLog("Unsubscribe - " + existing.SubscriptionId);

                        if (existing is UPbitBosSocketSubscription ubss)
                        {
                            ubss.IsActive = false;
                        }

                        // The removed subscription is no longer in the list, so this rebuild
                        // updates only the remaining ones. The unsubscribe request sent next keeps
                        // the type list from the last rebuild while it was still registered, which
                        // holds all the other types of that time.
                        UpdateSubscriptionSubscribeAndUnsubscribes();

                        await Send(existing.UnSubscribeRequest);
                    }
                }
            }
            finally 
            {
                _subscriptionSemaphore.Release();
            }
        }

        //Just to make UP API design requirements a bit more user friendly
        private void UpdateSubscriptionSubscribeAndUnsubscribes()
        {
            var list = GetBosSocketSubscriptionsInternal();
            var subscriptionTypes = new List<UPbitWebSocketSubscriptionItem>();

            foreach (var sub in list)
            {
                if (sub is UPbitBosSocketSubscription ubss)
                {
                    subscriptionTypes.Add(ubss.SubscriptionType);

                    if(UseSubscriptionsNew_ACTIVE_mechanism)
                    {
                        ubss.SnapshotReceived = false;
                        sub.IsActive = false;
                    }
                }
            }

            foreach (var item in list)
            {
                if(item is UPbitBosSocketSubscription)
                {
                    ((UPbitBosSocketRequest)item.SubscribeRequest).SetUPbitWebSocketSubscriptionTypes(subscriptionTypes);
                    ((UPbitBosSocketRequest)item.UnSubscribeRequest).SetUPbitWebSocketSubscriptionTypes(subscriptionTypes.Where(x => x != ((UPbitBosSocketSubscription)item).SubscriptionType).ToList());
                }
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
