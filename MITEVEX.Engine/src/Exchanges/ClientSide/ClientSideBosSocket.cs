/*
 * Runs one client-side websocket connection to an API server and carries public market data,
 * private account data, bot, algo and automation feeds over it. Callers register a pipeline per
 * key (bob id, API key id, bot or algo guid) and ask for channel subscriptions; each request is
 * stamped, recorded in the base class's subscription table under a string ID and sent. Incoming
 * frames are decompressed, deserialized and either reconcile that table (subscription responses
 * and status lists) or are routed section by section to the registered pipelines. Every topic a
 * data message touches is then marked as noticed. A one-shot timer, re-armed after each run, asks
 * the server every 15 seconds for its list of active subscriptions.
 */
using MITEVEX.Core.Utilities;
using NuGet.Versioning;
using MITEVEX.Engine.Automations.ClientSide;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;
using MITEVEX.Models.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace MITEVEX.Engine.Exchanges.ClientSide
{
    /// <summary>
    /// Implements the five client-side socket interfaces on one connection, so all areas share one
    /// message counter, one subscription table and one heartbeat.
    /// </summary>
    public sealed class ClientSideBosSocket : BosSocketBase, IClientSidePublicBosSocket, IClientSidePrivateBosSocket, IClientSideBotBosSocket, IClientSideAlgoBosSocket, IClientSideAutomationBosSocket
    {
        /// <summary>
        /// One static key is handed to the base constructor and shared by every instance; it is
        /// marked valid, and its Created time is read once, when the class is initialized.
        /// </summary>
        private static readonly Credentials.ApiKey _key = new()
        {
            ExchangeName = WebService.Models.ExchangeName.BinanceCoinM,
            AccountName = "ClientSide",
            Id = "VeryUniqueId",
            Secret = "WellKeptSecret",
            Valid = true,
            Created = SWDateTime.Now,
        };

        /// <summary>
        /// Supplies the server whose websocket URL is used, and whose friendly name goes into this
        /// socket's display name.
        /// </summary>
        private readonly MITEVEX.Engine.NewDelhi.IServerConfig _serverConfig;
        /// <summary>
        /// Builds the custom headers for the websocket handshake; see GetCustomHeaderItems.
        /// </summary>
        private readonly MITEVEX.Engine.NewDelhi.INewDelhiRequestSigner _requestSigner;

        /// <summary>
        /// The test and live URLs are built from the same server config, so both settings connect
        /// to the same endpoint.
        /// </summary>
        public override string WsUrlTest => MITEVEX.Engine.NewDelhi.NewDelhiStatics.GetApiWebSocketUrl(_serverConfig);
        public override string WsUrlLive => MITEVEX.Engine.NewDelhi.NewDelhiStatics.GetApiWebSocketUrl(_serverConfig);

        /// <summary>
        /// Counter for outgoing MessageId values; it starts at 1 and is wrapped back to 1 by
        /// Subscribe and StampOutgoingMessage before it can reach uint.MaxValue.
        /// </summary>
        private uint _messageId = 1;
        /// <summary>
        /// One-shot timer. It is re-armed only at the end of each callback, so runs never overlap;
        /// Dispose nulls it so a late re-arm is skipped.
        /// </summary>
        private Timer? _listSubscriptionsTimer;
        /// <summary>
        /// Delay between subscription status requests, and before the first one after construction.
        /// </summary>
        private int _listSubscriptionsTimerDelayMS = 15_000;
        /// <summary>
        /// Set through the automation RegisterPipeline overload; HandleAutomationData skips
        /// add/remove notices while it is null.
        /// </summary>
        private ClientSideAutomationManager _clientSideAutomationManager;
        /// <summary>
        /// Market data providers keyed by bob id. Public sections whose bob id has no entry still
        /// record their topic, but nothing is handed on.
        /// </summary>
        private SWConcDictionary<int, ClientSideMarketDataProvider> _marketDataProviders = new();
        /// <summary>
        /// Private pipelines keyed by API key unique id, the same string that forms the scope part
        /// of private subscription IDs.
        /// </summary>
        private SWConcDictionary<string, IClientSidePrivatePipeline> _privatePipeLines = new();
        /// <summary>
        /// Bot pipelines keyed by the bot guid's string form, matching the BotGuid.ToString()
        /// lookups in HandleBotData.
        /// </summary>
        private SWConcDictionary<string, IClientSideBotPipeline> _botPipeLines = new();
        /// <summary>
        /// Algo pipelines keyed by the algo guid's string form.
        /// </summary>
        private SWConcDictionary<string, IClientSideAlgoPipeline<ExecutionAlgoFeedbackDTO>> _algoPipeLines = new();
        /// <summary>
        /// Automation workers keyed by automation id; HandleAutomationData looks up the message's
        /// AutomationId here.
        /// </summary>
        private SWConcDictionary<Guid, ClientSideAutomationWorker> _automationPipeLines = new();

        /// <summary>
        /// Passes the static key, the package's logger and a display name built from the server's
        /// friendly name to the base socket.
        /// </summary>
        public ClientSideBosSocket(IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel, MITEVEX.Engine.NewDelhi.IServerConfig serverConfig, MITEVEX.Engine.NewDelhi.INewDelhiRequestSigner requestSigner)
                : base(
                      _key,
                      exchangeServicePackage.Logger,
                      $"Client Side BosSocket ({serverConfig.FriendlyName})",
                      "This socket provides public, private, bot, algo and automation data.",
                      exchangeServicePackage,
                      sWFunnel
                )
        {
            _serverConfig = serverConfig;
            _requestSigner = requestSigner;
            // Base-class switch, used as it stands; it is set before the timer starts.
            UseSubscriptionsNew_ACTIVE_mechanism = true;
            // The connection is treated as silent after the engine-wide heartbeat timeout; the
            // 10-second ping keeps traffic flowing well inside typical timeouts.
            MaxSilenceSeconds = EngineStatics.SocketHeartbeatTimeoutSeconds;
            // First status request fires 15 s after construction, then repeats via the re-arm in
            // the callback's finally block.
            _listSubscriptionsTimer = new Timer(ListSubscriptionsTimerCallback, null, _listSubscriptionsTimerDelayMS, Timeout.Infinite);
            // The base class calls this delegate to get the headers for the handshake.
            GetCustomHeaders = GetCustomHeaderItems;
        }

        /// <summary>
        /// The public-socket interface exposes the base class's stability event by forwarding add
        /// and remove to it.
        /// </summary>
        event EventHandler<BosSocketStabilityEventArgs> IClientSidePublicBosSocket.BosSocketStabilityReport
        { add => BosSocketStabilityReport += value; remove => BosSocketStabilityReport -= value; }

        /// <summary>
        /// The base class sends a ping at this interval.
        /// </summary>
        protected override TimeSpan? PingInterval => TimeSpan.FromSeconds(10);
        /// <summary>
        /// Builds a ping message that carries a fresh MessageId and UTC timestamp like every other
        /// stamped outgoing message; the matching "pong" is dropped in ProcessMessage.
        /// </summary>
        protected override BosSocketRequestBase CreatePingRequest()
        {
            var socketMessage = new SWSocketMessage();
            socketMessage.PingPong = "ping";

            StampOutgoingMessage(socketMessage);

            return new ClientSideRequestBase(BosSocketRequestType.Ping, socketMessage);
        }

        /// <summary>
        /// async void is needed for the timer delegate, so every exception is caught here; an
        /// escaping one could not be awaited by anyone.
        /// </summary>
        private async void ListSubscriptionsTimerCallback(object state)
        {
            try
            {
                // Skips the request while the socket is closed or reconnecting; the timer is still
                // re-armed below, so polling resumes once the connection is back.
                if (IsOpen && IsConnected)
                {
                    await MakeSubscriptionStatusRequest();
                }
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, nameof(ListSubscriptionsTimerCallback));
            }
            finally
            {
                // Re-arming in finally keeps the 15-second cycle going even after a failed
                // request.
                try
                {
                    _listSubscriptionsTimer?.Change(_listSubscriptionsTimerDelayMS, Timeout.Infinite);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Registering overwrites any provider already stored for the same bob id.
        /// </summary>
        void IClientSidePublicBosSocket.RegisterPipeline(int bobId, ClientSideMarketDataProvider marketDataProvider) => _marketDataProviders[bobId] = marketDataProvider;
        /// <summary>
        /// TryRemove is given the key and the provider as a pair rather than the key alone.
        /// </summary>
        void IClientSidePublicBosSocket.UnregisterPipeline(int bobId, ClientSideMarketDataProvider marketDataProvider) => _marketDataProviders.TryRemove(new(bobId, marketDataProvider));
        void IClientSidePrivateBosSocket.RegisterPipeline(string apiKeyUniqueId, IClientSidePrivatePipeline pipeline) => _privatePipeLines[apiKeyUniqueId] = pipeline;
        void IClientSidePrivateBosSocket.UnregisterPipeline(string apiKeyUniqueId, IClientSidePrivatePipeline pipeline) => _privatePipeLines.TryRemove(new(apiKeyUniqueId, pipeline));
        void IClientSideBotBosSocket.RegisterPipeline(string botGuid, IClientSideBotPipeline pipeline) => _botPipeLines[botGuid] = pipeline;
        void IClientSideAlgoBosSocket.RegisterPipeline(string algoGuid, IClientSideAlgoPipeline<ExecutionAlgoFeedbackDTO> pipeline) => _algoPipeLines[algoGuid] = pipeline;
        /// <summary>
        /// Stores the manager that receives automation add, update and remove notices; a later call
        /// replaces it.
        /// </summary>
        void IClientSideAutomationBosSocket.RegisterPipeline(ClientSideAutomationManager automationManager) => _clientSideAutomationManager = automationManager;
        void IClientSideAutomationBosSocket.RegisterPipeline(ClientSideAutomationWorker automationWorker) => throw new NotImplementedException();

        /// <summary>
        /// Builds a public subscribe or unsubscribe request scoped by bob id, symbol and interval.
        /// Only SWSubscribeType.Add subscribes; every other value unsubscribes.
        /// </summary>
        Task IClientSidePublicBosSocket.SubscribeToChannel(SWSubscribeType subscribeType, int bobId, SWChannel channel, string symbolSW, int timeIntervalMilliseconds)
        {
            // An ArgumentException is thrown here before anything is stamped or sent when the
            // channel belongs to another area.
            ThrowIfChannelIsNotInArea(channel, NewDelhiChannelArea.Public);

            var socketMessage = new SWSocketMessage
            {
                SubscriptionRequest = new SubscriptionRequest
                {
                    BobId = bobId,
                    Subscribe = subscribeType == SWSubscribeType.Add,
                    Channel = channel.ToString(),
                    SymbolSW = symbolSW,
                    TimeIntervalMilliseconds = timeIntervalMilliseconds,
                }
            };
            // Subscribe stamps the message, records or marks the subscription and sends it.
            return Subscribe(socketMessage);
        }

        /// <summary>
        /// Private subscriptions are scoped by API key unique id only; no symbol or interval is
        /// set.
        /// </summary>
        Task IClientSidePrivateBosSocket.SubscribeToChannel(SWSubscribeType subscribeType, string apiKeyUniqueId, SWChannel channel)
        {
            ThrowIfChannelIsNotInArea(channel, NewDelhiChannelArea.Private);

            var socketMessage = new SWSocketMessage
            {
                SubscriptionRequest = new SubscriptionRequest
                {
                    APIKeyUniqueId = apiKeyUniqueId,
                    Subscribe = subscribeType == SWSubscribeType.Add,
                    Channel = channel.ToString(),
                }
            };
            return Subscribe(socketMessage);
        }

        /// <summary>
        /// Bot subscriptions are scoped by the bot guid string.
        /// </summary>
        Task IClientSideBotBosSocket.SubscribeToChannel(SWSubscribeType subscribeType, string botGuid, SWChannel channel)
        {
            ThrowIfChannelIsNotInArea(channel, NewDelhiChannelArea.Bot);

            var socketMessage = new SWSocketMessage
            {
                SubscriptionRequest = new SubscriptionRequest
                {
                    BotGuid = botGuid,
                    Subscribe = subscribeType == SWSubscribeType.Add,
                    Channel = channel.ToString(),
                }
            };
            return Subscribe(socketMessage);
        }

        /// <summary>
        /// Algo subscriptions are scoped by the algo guid string.
        /// </summary>
        Task IClientSideAlgoBosSocket.SubscribeToChannel(SWSubscribeType subscribeType, string algoGuid, SWChannel channel)
        {
            ThrowIfChannelIsNotInArea(channel, NewDelhiChannelArea.Algo);

            var socketMessage = new SWSocketMessage
            {
                SubscriptionRequest = new SubscriptionRequest
                {
                    AlgoGuid = algoGuid,
                    Subscribe = subscribeType == SWSubscribeType.Add,
                    Channel = channel.ToString(),
                }
            };
            return Subscribe(socketMessage);
        }

        /// <summary>
        /// Guards the per-area SubscribeToChannel methods, so each one only accepts its own
        /// channels; for example a private channel passed to the public method throws.
        /// </summary>
        private static void ThrowIfChannelIsNotInArea(SWChannel channel, NewDelhiChannelArea area)
        {
            if (NewDelhiStatics.GetChannelArea(channel) != area)
            {
                throw new ArgumentException($"Channel {channel} is not a {area} channel.", nameof(channel));
            }
        }

        /// <summary>
        /// Builds the subscription record kept in the base class: a subscribe request and an
        /// unsubscribe request made from the same source, differing only in the Subscribe flag. The
        /// unsubscribe request is what Subscribe sends later when the topic is dropped.
        /// </summary>
        private BosSocketSubscriptionBase CreateBaseSubscription(SubscriptionRequest request)
        {
            var socketMessage = new SWSocketMessage
            {
                SubscriptionRequest = CreateSubscriptionRequest(subscribe: true, request)
            };
            var unsubscribeSocketMessage = new SWSocketMessage
            {
                SubscriptionRequest = CreateSubscriptionRequest(subscribe: false, request)
            };

            // Both requests are built up front, so unsubscribing later does not have to rebuild
            // the scope from the ID string.
            var bosSocketSubscriptionPOCO = new BosSocketSubscriptionBase
            {
                SubscribeRequest = CreateClientSideRequestBase(socketMessage),
                UnSubscribeRequest = CreateClientSideRequestBase(unsubscribeSocketMessage),
            };
            return bosSocketSubscriptionPOCO;
        }

        /// <summary>
        /// Copies the source request into a fresh one, keeping Channel and only the scope fields of
        /// the channel's area, so fields from other areas are not carried over. For a private
        /// channel, for instance, BobId and SymbolSW stay unset even if the source had them.
        /// </summary>
        private static SubscriptionRequest CreateSubscriptionRequest(bool subscribe, SubscriptionRequest request)
        {
            var area = NewDelhiStatics.GetChannelArea(request.Channel);
            var subscriptionRequest = new SubscriptionRequest
            {
                Subscribe = subscribe,
                Channel = request.Channel
            };
            // An area not listed here, such as an unsupported one, copies no scope fields, and the
            // request carries only Subscribe and Channel.
            switch (area)
            {
                case NewDelhiChannelArea.Public:
                    subscriptionRequest.BobId = request.BobId;
                    subscriptionRequest.SymbolSW = request.SymbolSW;
                    subscriptionRequest.TimeIntervalMilliseconds = request.TimeIntervalMilliseconds;
                    break;
                case NewDelhiChannelArea.Private:
                    subscriptionRequest.APIKeyUniqueId = request.APIKeyUniqueId;
                    break;
                case NewDelhiChannelArea.Bot:
                    subscriptionRequest.BotGuid = request.BotGuid;
                    break;
                case NewDelhiChannelArea.Algo:
                    subscriptionRequest.AlgoGuid = request.AlgoGuid;
                    break;
                case NewDelhiChannelArea.Automation:
                    subscriptionRequest.AutomationId = request.AutomationId;
                    break;
            }

            return subscriptionRequest;
        }

        /// <summary>
        /// Chooses the base-class request type from the message contents.
        /// </summary>
        private ClientSideRequestBase CreateClientSideRequestBase(SWSocketMessage socketMessage)
        {
            // A message with a subscription request takes its Subscribe flag; without one, a
            // status request that is true counts as Subscribe. For example, the timer's status
            // message has SubscriptionStatusRequest = true and no SubscriptionRequest, so it is
            // sent as Subscribe; an unsubscribe request gives UnSubscribe.
            var bosRequestType = (socketMessage.SubscriptionRequest is not null ? socketMessage.SubscriptionRequest.Subscribe : socketMessage.SubscriptionStatusRequest is true)
                                    ? BosSocketRequestType.Subscribe
                                    : BosSocketRequestType.UnSubscribe;
            return new ClientSideRequestBase(bosRequestType, socketMessage);
        }

        /// <summary>
        /// Asks the server for its current subscription list; the answer arrives as
        /// SubscriptionStatusResponses and is reconciled in ProcessMessage.
        /// </summary>
        private Task MakeSubscriptionStatusRequest()
        {
            var socketMessage = new SWSocketMessage()
            {
                SubscriptionStatusRequest = true,
            };
            return SendAsync(socketMessage);
        }

        /// <summary>
        /// Turns a request or response into the key used in the subscription table, so outgoing
        /// requests, server confirmations and incoming data all meet at the same string.
        /// </summary>
        internal static string GetSubscriptionID(SubscriptionRequest request)
        {
            SWChannel channel;
            // An empty channel, or a name not found in the channel table, gives an ID in the
            // Unsupported area with an empty scope. For example, channel "xyz" gives
            // "Unsupported||xyz".
            if (string.IsNullOrEmpty(request.Channel) || !NewDelhiStatics.NewDelhiChannels.TryGetValue(request.Channel, out channel))
            {
                return $"{NewDelhiChannelArea.Unsupported}||{request.Channel}";
            }

            string scopeId;
            var area = NewDelhiStatics.GetChannelArea(channel);
            // The scope comes from the field of the channel's area; a missing BobId or
            // AutomationId gives a null scope, which is written as an empty segment.
            scopeId = area switch
            {
                NewDelhiChannelArea.Public => request.BobId?.ToString(),
                NewDelhiChannelArea.Private => request.APIKeyUniqueId,
                NewDelhiChannelArea.Bot => request.BotGuid,
                NewDelhiChannelArea.Algo => request.AlgoGuid,
                NewDelhiChannelArea.Automation => request.AutomationId?.ToString(),
                _ => null,
            };

            return GetSubscriptionID(channel, scopeId, request.SymbolSW);
        }

        /// <summary>
        /// Formats the ID as area|scope|channel, adding |symbol for public channels. With scope "7"
        /// and symbol "ABC" a public channel gives "Public|7|&lt;channel&gt;|ABC"; with scope "k1"
        /// a private channel gives "Private|k1|&lt;channel&gt;".
        /// </summary>
        internal static string GetSubscriptionID(SWChannel channel, string scopeId, string symbolSW = null)
        {
            var area = NewDelhiStatics.GetChannelArea(channel);
            // A public ID always has four segments. When symbolSW is null it ends in "|", as in
            // the bob-wide Currencies topic "Public|7|Currencies|", which matches a request sent
            // without a symbol.
            if (area == NewDelhiChannelArea.Public)
            {
                return $"{area}|{scopeId}|{channel}|{symbolSW}";
            }
            return $"{area}|{scopeId}|{channel}";
        }

        /// <summary>
        /// Binary frames are decompressed to text and passed on; any failure, including
        /// decompression, is logged and the frame is dropped.
        /// </summary>
        protected override async Task ProcessData(byte[] data)
        {
            try
            {
                var stringData = EngineUtils.Decompress(data);
                await ProcessMessage(stringData);
            }
            catch (Exception e)
            {
                await Logger.Error(e, nameof(ProcessData));
            }
        }

        /// <summary>
        /// Handles one decoded message: subscription confirmations and status lists update the
        /// subscription table, error responses are logged, and everything else is routed through
        /// HandleData. When handling fails after the MessageId is known, an ErrorResponse quoting
        /// that id is sent back.
        /// </summary>
        protected override async Task ProcessMessage(string messageString)
        {
            // Stays null until the message has been parsed and is not a pong, so failures before
            // that send no ErrorResponse back.
            uint? messageId = null;
            try
            {
                if (string.IsNullOrEmpty(messageString))
                {
                    return;
                }

                SWSocketMessage? message = null;
                try
                {
                    // A parse failure is logged here and leaves message null; the null check below
                    // logs it once more and returns.
                    message = SWSerializer.Deserialize<SWSocketMessage>(messageString);
                }
                catch (Exception)
                {
                    await Logger.Error($"messageString that failed parsing was: ", nameof(ProcessMessage));
                    await Logger.Error(messageString, nameof(ProcessMessage));
                }

                if (message == null)
                {
                    var error = $"ClientSideBosSocket could not deserialize message: {messageString}";
                    await Logger.Error(error, nameof(ProcessMessage));
                    return;
                }
                // Heartbeat replies carry no data and return before the message id is read.
                if (message.PingPong == "pong")
                {
                    return;
                }

                messageId = message.MessageId;

                string subID;
                // The confirmation branch always returns below, so a subscription response never
                // reaches the error check or HandleData.
                if (message.SubscriptionResponse is not null)
                {
                    if (message.SubscriptionResponse.Success)
                    {
                        var showMessage = $"This client side websocket received a SubscriptionResponse to original message id {message.SubscriptionResponse.OriginalMessageId} saying the subscription was successful.";
                    }
                    else
                    {
                        var showMessage = $"This client side websocket received a SubscriptionResponse to original message id {message.SubscriptionResponse.OriginalMessageId} saying the subscription was not successful.";
                    }

                    // The response is converted to a SubscriptionRequest so its ID is built the
                    // same way as the ID of the request that was sent.
                    subID = GetSubscriptionID((SubscriptionRequest)message.SubscriptionResponse);
                    if (message.SubscriptionResponse.Success)
                    {
                        // A successful subscribe confirmation creates the record if it is missing
                        // (for instance one the server confirms without this socket having asked),
                        // then marks it active and noticed.
                        if (message.SubscriptionResponse.Subscribe)
                        {
                            await WriteToSocketLog($"Received message: {messageString}");
                            if (!TryGetSubscription(subID, out var sub))
                            {
                                sub = CreateBaseSubscription(message.SubscriptionResponse);
                                await TryAddSubscription(subID, sub);
                            }
                            sub.IsActive = true;
                            sub.MessageNoticed();
                            return;
                        }
                        else
                        {
                            await WriteToSocketLog($"Received message: {messageString}");
                            // A successful unsubscribe deactivates the record; it is removed from
                            // the table only if Subscribe marked it for unsubscription, otherwise
                            // it stays as an inactive entry.
                            if (TryGetSubscription(subID, out var sub))
                            {
                                sub.IsActive = false;
                                if (sub.MarkedForUnsubscription)
                                {
                                    await TryRemoveSubscription(subID);
                                }
                            }
                        }
                    }
                    // Failed confirmations change nothing in the table.
                    return;
                }
                else if (message.SubscriptionStatusResponses is not null)
                {
                    // Collects the IDs the server reports as active, for the sweep below.
                    var keys = new HashSet<string>();
                    // Sorting by bob id and then channel fixes the order in which missing records
                    // are created.
                    foreach (var sub in message.SubscriptionStatusResponses.OrderBy(x => x.BobId).ThenBy(y => y.Channel))
                    {
                        subID = GetSubscriptionID((SubscriptionRequest)sub);
                        // Only records not yet known are created and marked active here; a record
                        // that is already present keeps its current IsActive state.
                        if (!TryGetSubscription(subID, out var socket))
                        {
                            socket = CreateBaseSubscription(sub);
                            socket.IsActive = true;
                            socket.MessageNoticed();
                            await TryAddSubscription(subID, socket);
                        }
                        keys.Add(subID);
                    }

                    // Any local subscription the server did not list is marked inactive, and
                    // removed if it was waiting for unsubscription. For example, if the table
                    // holds A and B and the server lists only A, then B becomes inactive.
                    foreach (var sub in GetBosSocketSubscriptionsInternal())
                    {
                        if (!keys.Contains(sub.SubscriptionId))
                        {
                            sub.IsActive = false;
                            if (sub.MarkedForUnsubscription)
                            {
                                await TryRemoveSubscription(sub.SubscriptionId);
                            }
                        }
                    }
                }

                // This branch has no return, so a status-list message continues here and into
                // HandleData. An error response is logged once as a warning and nothing else in
                // the message is handled.
                if (message.ErrorResponse is not null)
                {
                    var showMessage = $"This client side websocket received an error message relating to the message it sent with original message id {message.ErrorResponse.OriginalMessageId}";
                    if (!string.IsNullOrEmpty(message.ErrorResponse.Message))
                    {
                        showMessage += $" The message read: {message.ErrorResponse.Message}";
                    }
                    await Logger.LogWarningMessageOnce(showMessage);
                    return;
                }

                // Routes every data section of the message to the registered pipelines.
                await HandleData(message);
            }
            catch (Exception ex)
            {
                await Logger.Error(ex, nameof(ProcessMessage));
                // The reply is sent only when the failing message had been parsed and had a
                // MessageId.
                if (messageId is not null)
                {
                    try
                    {
                        // The ErrorResponse quotes the failing MessageId and the exception text.
                        var errorResponse = new ErrorResponse();
                        errorResponse.OriginalMessageId = messageId.Value;
                        errorResponse.Message = $"There was an error with messageId {messageId}. {ex.Message}";
                        var socketMessage = new SWSocketMessage();
                        socketMessage.ErrorResponse = errorResponse;
                        var request = new ClientSideRequestBase(BosSocketRequestType.Other, socketMessage);
                        // A failure sending the reply is ignored, so it cannot raise another error
                        // reply.
                        await Send(request, nameof(ProcessMessage));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Hands each area its part of the message in a fixed order: public, private, bot, algo,
        /// then automation.
        /// </summary>
        internal async Task HandleData(SWSocketMessage message)
        {
            // Set of subscription IDs touched by this message; a set, so a topic hit by several
            // items is noticed once.
            var topics = new HashSet<string>();
            await HandlePublicData(message, topics);
            await HandlePrivateData(message, topics);
            await HandleBotData(message, topics);
            await HandleAlgoData(message, topics);
            await HandleAutomationData(message, topics);
            // Marks each touched subscription as having received data; topics with no record in
            // the table are skipped.
            NotifyMessagesPerTopic(topics);
        }

        /// <summary>
        /// Routes public sections to the market data provider of each item's bob id. List-style
        /// sections (currencies, instruments, rest feedback) go as one list per bob; per-symbol
        /// sections go item by item. A topic is recorded whether or not a provider is registered.
        /// </summary>
        private async Task HandlePublicData(SWSocketMessage message, HashSet<string> topics)
        {
            if (message.Currencies is not null)
            {
                // Currencies are grouped by bob id, so a message with rows for bobs 1, 1 and 2
                // makes two HandleCurrencies calls: one with two rows and one with a single row.
                var groupedCurrencies = message.Currencies.GroupBy(x => x.BobId);
                foreach (var groupCurrency in groupedCurrencies)
                {
                    if (_marketDataProviders.TryGetValue(groupCurrency.Key, out var marketDataProvider))
                    {
                        marketDataProvider.HandleCurrencies(groupCurrency.ToList());
                    }
                    // The currencies topic is bob-wide, so no symbol is passed and the ID ends
                    // with an empty symbol segment.
                    topics.Add(GetSubscriptionID(SWChannel.Currencies, groupCurrency.Key.ToString()));
                }
            }

            if (message.Instruments is not null)
            {
                var groupedInstruments = message.Instruments.GroupBy(x => x.BobId);
                foreach (var groupInstrument in groupedInstruments)
                {
                    if (_marketDataProviders.TryGetValue(groupInstrument.Key, out var marketDataProvider))
                    {
                        marketDataProvider.HandleInstruments(groupInstrument.ToList());
                    }
                    topics.Add(GetSubscriptionID(SWChannel.Instruments, groupInstrument.Key.ToString()));
                }
            }

            // Per-symbol sections record one topic per item, so BBOs for two symbols on one bob
            // touch two subscription IDs.
            if (message.BBOs is not null)
            {
                foreach (var item in message.BBOs)
                {
                    if (_marketDataProviders.TryGetValue(item.BobId, out var marketDataProvider))
                    {
                        await ((IClientSidePublicPipeline)marketDataProvider).HandleBBO(item);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.BBOs, item.BobId.ToString(), item.SymbolSW));
                }
            }

            if (message.Prices is not null)
            {
                foreach (var item in message.Prices)
                {
                    if (_marketDataProviders.TryGetValue(item.BobId, out var marketDataProvider))
                    {
                        await ((IClientSidePublicPipeline)marketDataProvider).HandleSWPrice(item);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.Prices, item.BobId.ToString(), item.SymbolSW));
                }
            }

            if (message.Trades is not null)
            {
                foreach (var item in message.Trades)
                {
                    if (_marketDataProviders.TryGetValue(item.BobId, out var marketDataProvider))
                    {
                        await ((IClientSidePublicPipeline)marketDataProvider).HandleSWTrade(item);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.Trades, item.BobId.ToString(), item.SymbolSW));
                }
            }

            if (message.TradeMetadata is not null)
            {
                foreach (var item in message.TradeMetadata)
                {
                    if (_marketDataProviders.TryGetValue(item.BobId, out var marketDataProvider))
                    {
                        await ((IClientSidePublicPipeline)marketDataProvider).HandleSWTradeMetadatum(item);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.TradesMetadata, item.BobId.ToString(), item.SymbolSW));
                }
            }

            if (message.FullOrderbookSnapshots is not null)
            {
                foreach (var item in message.FullOrderbookSnapshots)
                {
                    if (_marketDataProviders.TryGetValue(item.BobId, out var marketDataProvider))
                    {
                        await ((IClientSidePublicPipeline)marketDataProvider).HandleFullOrderbookSnapshots(item);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.OrderbookSnapshot, item.BobId.ToString(), item.SymbolSW));
                }
            }

            // Orderbook deltas arrive as a single object, not a list.
            if (message.FullOrderbookDeltas is { } item20)
            {
                if (_marketDataProviders.TryGetValue(item20.BobId, out var marketDataProvider))
                {
                    await ((IClientSidePublicPipeline)marketDataProvider).HandleFullOrderbookDeltas(item20);
                }
                topics.Add(GetSubscriptionID(SWChannel.OrderbookDelta, item20.BobId.ToString(), item20.SymbolSW));
            }

            if (message.CurrencyConverterPrices is not null)
            {
                foreach (var item in message.CurrencyConverterPrices)
                {
                    if (_marketDataProviders.TryGetValue(item.BobId, out var marketDataProvider))
                    {
                        await ((IClientSidePublicPipeline)marketDataProvider).HandleCurrencyConverterPrice(item);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.CurrencyConverterPrice, item.BobId.ToString(), item.SymbolSW));
                }
            }

            if (message.MarketCandles is not null)
            {
                foreach (var item in message.MarketCandles)
                {
                    if (_marketDataProviders.TryGetValue(item.BobId, out var marketDataProvider))
                    {
                        await ((IClientSidePublicPipeline)marketDataProvider).HandleMarketCandle(item);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.MarketCandles, item.BobId.ToString(), item.SymbolSW));
                }
            }

            // BobInfo carries its bob id in Id, not BobId.
            if (message.BobInfo is { } item24)
            {
                if (_marketDataProviders.TryGetValue(item24.Id, out var marketDataProvider))
                {
                    await ((IClientSidePublicPipeline)marketDataProvider).HandleBobInfo(item24);
                }
                topics.Add(GetSubscriptionID(SWChannel.BobInfo, item24.Id.ToString()));
            }

            // Rest request feedback records a bob-wide topic without a symbol.
            if (message.PublicRestRequestFeedback is not null)
            {
                // The rows go to their bob's provider as one list.
                var feedbacksByBob = message.PublicRestRequestFeedback
                    .GroupBy(x => x.BobId);
                foreach (var group in feedbacksByBob)
                {
                    if (_marketDataProviders.TryGetValue(group.Key, out var marketDataProvider))
                    {
                        await ((IClientSidePublicPipeline)marketDataProvider).HandleRestRequestFeedback(group.ToList());
                    }
                    topics.Add(GetSubscriptionID(SWChannel.PublicRestRequestFeedback, group.Key.ToString()));
                }
            }

            // The rate limit's bob id is a string; one that does not parse as an int skips the
            // whole section, topic included.
            if (message.PublicRateLimit is not null && int.TryParse(message.PublicRateLimit.BobId, out var rateLimitBobId))
            {
                if (_marketDataProviders.TryGetValue(rateLimitBobId, out var marketDataProvider))
                {
                    await ((IClientSidePublicPipeline)marketDataProvider).HandleRateLimit(message.PublicRateLimit);
                }
                topics.Add(GetSubscriptionID(SWChannel.PublicRateLimit, rateLimitBobId.ToString()));
            }

        }

        /// <summary>
        /// Routes private sections by API key unique id. List sections are split per key and each
        /// key's pipeline receives its own rows; single-object sections are routed by the key they
        /// carry.
        /// </summary>
        private async Task HandlePrivateData(SWSocketMessage message, HashSet<string> topics)
        {
            if (message.Balances is not null)
            {
                // Balances for keys A, A and B make two HandleBalances calls, with two rows for A
                // and one for B, and record both A's and B's topic.
                var groupedBalances = message.Balances.GroupBy(x => x.ApiKeyUniqueId);
                foreach (var group in groupedBalances)
                {
                    if (_privatePipeLines.TryGetValue(group.Key, out var pipeline))
                    {
                        await pipeline.HandleBalances(group.ToList());
                    }
                    topics.Add(GetSubscriptionID(SWChannel.Balances, group.Key));
                }
            }

            if (message.Positions is not null)
            {
                var groupedPositions = message.Positions.GroupBy(x => x.ApiKeyUniqueId);
                foreach (var group in groupedPositions)
                {
                    if (_privatePipeLines.TryGetValue(group.Key, out var pipeline))
                    {
                        await pipeline.HandlePositions(group.ToList());
                    }
                    topics.Add(GetSubscriptionID(SWChannel.Positions, group.Key));
                }
            }

            if (message.Orders is not null)
            {
                var groupedOrders = message.Orders.GroupBy(x => x.ApiKeyUniqueId);
                foreach (var group in groupedOrders)
                {
                    if (_privatePipeLines.TryGetValue(group.Key, out var pipeline))
                    {
                        await pipeline.HandleOrders(group.ToList());
                    }
                    topics.Add(GetSubscriptionID(SWChannel.Order, group.Key));
                }
            }

            if (message.Fills is not null)
            {
                var groupedFills = message.Fills.GroupBy(x => x.ApiKeyUniqueId);
                foreach (var group in groupedFills)
                {
                    if (_privatePipeLines.TryGetValue(group.Key, out var pipeline))
                    {
                        await pipeline.HandleFills(group.ToList());
                    }
                    topics.Add(GetSubscriptionID(SWChannel.Fill, group.Key));
                }
            }

            // Splits one notification into one per API key, so each pipeline sees only its own
            // rows, with empty lists rather than null.
            if (message.AccountInstrumentsNotification is not null)
            {
                var apiKeyUniqueIds = new HashSet<string>();
                // Keys are gathered from both the added-or-updated and deleted lists, so a key
                // that appears only in Deleted still gets a notification.
                message.AccountInstrumentsNotification.AddedOrUpdated?.ForEach(x => apiKeyUniqueIds.Add(x.ApiKeyUniqueId));
                message.AccountInstrumentsNotification.Deleted?.ForEach(x => apiKeyUniqueIds.Add(x.ApiKeyUniqueId));
                // For example, added rows for A, A and B plus a deleted row for B give two
                // entries: A with two added rows and none deleted, and B with one added row and
                // one deleted.
                var dicc = new Dictionary<string, AccountInstrumentsNotification>();
                foreach (var uid in apiKeyUniqueIds)
                {
                    var notify = new AccountInstrumentsNotification
                    {
                        AddedOrUpdated = message.AccountInstrumentsNotification.AddedOrUpdated?.Where(x => x.ApiKeyUniqueId == uid)?.ToList() ?? new(),
                        Deleted = message.AccountInstrumentsNotification.Deleted?.Where(x => x.ApiKeyUniqueId == uid)?.ToList() ?? new(),
                    };
                    dicc.Add(uid, notify);
                }

                foreach (var kvp in dicc)
                {
                    if (_privatePipeLines.TryGetValue(kvp.Key, out var pipeline))
                    {
                        await pipeline.HandleAccountInstruments(kvp.Value);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.AccountInstrumentNotification, kvp.Key));
                }
            }

            // Here the topic is recorded only when a pipeline is registered for the key.
            if (message.ReconFeedback is not null && _privatePipeLines.TryGetValue(message.ReconFeedback.ApiKeyUniqueId, out var reconPipeline))
            {
                await reconPipeline.HandleReconFeedback(message.ReconFeedback);
                topics.Add(GetSubscriptionID(SWChannel.ReconFeedback, message.ReconFeedback.ApiKeyUniqueId));
            }

            // A rate limit without an API key id is skipped, topic included.
            if (message.PrivateRateLimit is { } rateLimit && !string.IsNullOrEmpty(rateLimit.ApiKeyUniqueId))
            {
                var apiKeyUniqueId = rateLimit.ApiKeyUniqueId;
                if (_privatePipeLines.TryGetValue(apiKeyUniqueId, out var pipeline))
                {
                    await pipeline.HandleRateLimit(rateLimit);
                }
                topics.Add(GetSubscriptionID(SWChannel.PrivateRateLimit, apiKeyUniqueId));
            }

            // The exchange info's key comes from its KeyDTO; a missing KeyDTO or UniqueId skips
            // the section.
            if (message.SWExchangeInfo?.KeyDTO?.UniqueId is { } exchangeInfoUniqueId)
            {
                if (_privatePipeLines.TryGetValue(exchangeInfoUniqueId, out var pipeline))
                {
                    await pipeline.HandleSWExchangeInfo(message.SWExchangeInfo);
                }
                topics.Add(GetSubscriptionID(SWChannel.ExchangeInfo, exchangeInfoUniqueId));
            }

            if (message.RequestorHealth?.ApiKeyUniqueId is { } healthUniqueId)
            {
                if (_privatePipeLines.TryGetValue(healthUniqueId, out var pipeline))
                {
                    await pipeline.HandleRequestorHealth(message.RequestorHealth);
                }
                topics.Add(GetSubscriptionID(SWChannel.RequestorHealth, healthUniqueId));
            }

            if (message.PrivateRestRequestFeedback is not null)
            {
                var feedbacksByKeyId = message.PrivateRestRequestFeedback
                    .Where(x => x.ApiKeyUniqueId is not null)
                    .GroupBy(x => x.ApiKeyUniqueId!);
                foreach (var group in feedbacksByKeyId)
                {
                    if (_privatePipeLines.TryGetValue(group.Key, out var pipeline))
                    {
                        await pipeline.HandleRestRequestFeedback(group.ToList());
                    }
                    topics.Add(GetSubscriptionID(SWChannel.PrivateRestRequestFeedback, group.Key));
                }
            }
        }

        /// <summary>
        /// Routes bot sections by bot guid; a section with an empty guid is skipped, topic
        /// included.
        /// </summary>
        private async Task HandleBotData(SWSocketMessage message, HashSet<string> topics)
        {
            // Guid.Empty and default are the same value for a Guid, so this check matches the
            // default checks below.
            if (message.BotLogs is not null && message.BotLogs.BotGuid != Guid.Empty)
            {
                if (_botPipeLines.TryGetValue(message.BotLogs.BotGuid.ToString(), out var pipeline))
                {
                    await pipeline.HandleBotLogs(message.BotLogs);
                }
                topics.Add(GetSubscriptionID(SWChannel.BotLogs, message.BotLogs.BotGuid.ToString()));
            }

            if (message.BotInfo is not null)
            {
                if (message.BotInfo.BotGuid != default)
                {
                    if (_botPipeLines.TryGetValue(message.BotInfo.BotGuid.ToString(), out var pipeline))
                    {
                        await pipeline.HandleBotInfo(message.BotInfo);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.BotInfo, message.BotInfo.BotGuid.ToString()));
                }
            }

            if (message.BotFeedback is not null)
            {
                if (message.BotFeedback.BotGuid != default)
                {
                    if (_botPipeLines.TryGetValue(message.BotFeedback.BotGuid.ToString(), out var pipeline))
                    {
                        await pipeline.HandleBotFeedback(message.BotFeedback);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.BotFeedback, message.BotFeedback.BotGuid.ToString()));
                }
            }

            if (message.BotOrderPlacementFeedback is not null)
            {
                if (message.BotOrderPlacementFeedback.BotGuid != default)
                {
                    if (_botPipeLines.TryGetValue(message.BotOrderPlacementFeedback.BotGuid.ToString(), out var pipeline))
                    {
                        await pipeline.HandleBotOrderPlacementFeedback(message.BotOrderPlacementFeedback);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.BotOrderPlacementFeedback, message.BotOrderPlacementFeedback.BotGuid.ToString()));
                }
            }

            if (message.BotOrders is not null)
            {
                if (message.BotOrders.BotGuid != default)
                {
                    if (_botPipeLines.TryGetValue(message.BotOrders.BotGuid.ToString(), out var pipeline))
                    {
                        await pipeline.HandleBotOrders(message.BotOrders);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.BotOrders, message.BotOrders.BotGuid.ToString()));
                }
            }

            if (message.BotFeedbackSnapshots is not null)
            {
                if (message.BotFeedbackSnapshots.BotGuid != default)
                {
                    if (_botPipeLines.TryGetValue(message.BotFeedbackSnapshots.BotGuid.ToString(), out var pipeline))
                    {
                        await pipeline.HandleBotFeedbackSnapshots(message.BotFeedbackSnapshots);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.BotFeedbackSnapshot, message.BotFeedbackSnapshots.BotGuid.ToString()));
                }
            }

            if (message.SpreadOrderbookSnapshots is not null)
            {
                if (message.SpreadOrderbookSnapshots.BotGuid != default)
                {
                    if (_botPipeLines.TryGetValue(message.SpreadOrderbookSnapshots.BotGuid.ToString(), out var pipeline))
                    {
                        await pipeline.HandleSpreadOrderbookSnapshots(message.SpreadOrderbookSnapshots);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.SpreadOrderbookSnapshotBotGuid, message.SpreadOrderbookSnapshots.BotGuid.ToString()));
                }
            }

            if (message.SpreadCandle is not null)
            {
                if (message.SpreadCandle.BotGuid != default)
                {
                    if (_botPipeLines.TryGetValue(message.SpreadCandle.BotGuid.ToString(), out var pipeline))
                    {
                        await pipeline.HandleSpreaderBotCandles(message.SpreadCandle);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.SpreadOrderbookCandle, message.SpreadCandle.BotGuid.ToString()));
                }
            }
        }

        /// <summary>
        /// Routes algo sections by algo guid string; a section without a guid is skipped.
        /// </summary>
        private async Task HandleAlgoData(SWSocketMessage message, HashSet<string> topics)
        {
            // For logs the guid is checked against null rather than default.
            if (message.AlgoLogs is not null && message.AlgoLogs.AlgoGuid is not null)
            {
                if (_algoPipeLines.TryGetValue(message.AlgoLogs.AlgoGuid.ToString(), out var pipeline))
                {
                    await pipeline.HandleAlgoLogs(message.AlgoLogs);
                }
                topics.Add(GetSubscriptionID(SWChannel.AlgoLogs, message.AlgoLogs.AlgoGuid.ToString()));
            }

            if (message.AlgoInfo is not null)
            {
                if (message.AlgoInfo.AlgoGuid != default)
                {
                    if (_algoPipeLines.TryGetValue(message.AlgoInfo.AlgoGuid.ToString(), out var pipeline))
                    {
                        await pipeline.HandleAlgoInfo(message.AlgoInfo);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.AlgoInfo, message.AlgoInfo.AlgoGuid.ToString()));
                }
            }

            if (message.AlgoFeedback is not null)
            {
                if (message.AlgoFeedback.AlgoGuid != default)
                {
                    if (_algoPipeLines.TryGetValue(message.AlgoFeedback.AlgoGuid.ToString(), out var pipeline))
                    {
                        await pipeline.HandleAlgoFeedback(message.AlgoFeedback);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.AlgoFeedback, message.AlgoFeedback.AlgoGuid.ToString()));
                }
            }

            if (message.AlgoOrderPlacementFeedback is not null)
            {
                if (message.AlgoOrderPlacementFeedback.AlgoGuid != default)
                {
                    if (_algoPipeLines.TryGetValue(message.AlgoOrderPlacementFeedback.AlgoGuid.ToString(), out var pipeline))
                    {
                        await pipeline.HandleAlgoOrderPlacementFeedback(message.AlgoOrderPlacementFeedback);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.AlgoOrderPlacementFeedback, message.AlgoOrderPlacementFeedback.AlgoGuid.ToString()));
                }
            }

            if (message.AlgoOrders is not null)
            {
                if (message.AlgoOrders.AlgoGuid != default)
                {
                    if (_algoPipeLines.TryGetValue(message.AlgoOrders.AlgoGuid.ToString(), out var pipeline))
                    {
                        await pipeline.HandleAlgoOrders(message.AlgoOrders);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.AlgoOrders, message.AlgoOrders.AlgoGuid.ToString()));
                }
            }
        }

        /// <summary>
        /// Routes automation sections to the worker for the message-level AutomationId; sections
        /// that arrive without an id are skipped.
        /// </summary>
        private async Task HandleAutomationData(SWSocketMessage message, HashSet<string> topics)
        {
            if (message.AutomationLogItem is not null)
            {
                if (message.AutomationId is not null)
                {
                    if (_automationPipeLines.TryGetValue(message.AutomationId!.Value, out var pipeline))
                    {
                        await pipeline.NotifyFeedback(message.AutomationLogItem);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.AutomationLogItem, message.AutomationId.ToString()));
                }
            }

            if (message.AutomationConditionUpdate is not null)
            {
                if (message.AutomationId is not null)
                {
                    if (_automationPipeLines.TryGetValue(message.AutomationId!.Value, out var pipeline))
                    {
                        await pipeline.NotifyConditionUpdate(message.AutomationConditionUpdate);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.AutomationConditionUpdate, message.AutomationId.ToString()));
                }
            }

            if (message.AutomationRevisionUpdate is not null)
            {
                if (message.AutomationId is not null)
                {
                    if (_automationPipeLines.TryGetValue(message.AutomationId!.Value, out var pipeline))
                    {
                        await pipeline.NotifyAutomationRevisionUpdate(message.AutomationRevisionUpdate);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.AutomationRevisionUpdate, message.AutomationId.ToString()));
                }
            }

            if (message.AutomationUpdate is not null)
            {
                if (message.AutomationId is not null)
                {
                    if (_automationPipeLines.TryGetValue(message.AutomationId!.Value, out var pipeline))
                    {
                        await pipeline.NotifyAutomationUpdate(message.AutomationUpdate);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.AutomationRevisionUpdate, message.AutomationId.ToString()));
                }
            }

            if (message.AutomationNotReadyReasons is not null)
            {
                if (message.AutomationId is not null)
                {
                    if (_automationPipeLines.TryGetValue(message.AutomationId!.Value, out var pipeline))
                    {
                        await pipeline.NotifyReadyStateChanged(message.AutomationNotReadyReasons);
                    }
                    topics.Add(GetSubscriptionID(SWChannel.AutomationNotReadyReasons, message.AutomationId.ToString()));
                }
            }

            // Add, update and remove notices go to the automation manager; the topic is recorded
            // only when the manager is set.
            if (message.AutomationId is not null && message.AutomationAddedOrRemoved is not null)
            {
                if (_clientSideAutomationManager is not null)
                {
                    await _clientSideAutomationManager.NotifyAutomationAddUpdateRemoveChanged(message.AutomationId.Value, message.AutomationAddedOrRemoved.AutomationModel, message.AutomationAddedOrRemoved.ChangeType);
                    topics.Add(GetSubscriptionID(SWChannel.AutomationAddRemove, message.AutomationAddedOrRemoved.AutomationId.ToString()));
                }
            }
        }

        /// <summary>
        /// Stamps and sends a subscribe or unsubscribe for one topic. A subscribe records the
        /// subscription before sending it; an unsubscribe marks the existing record and sends its
        /// stored unsubscribe request.
        /// </summary>
        private async Task Subscribe(SWSocketMessage socketMessage)
        {
            // Wraps the counter before it nears uint.MaxValue: at 4294967196, which is above
            // 4294967295 - 100, the counter resets and this message gets id 1.
            if (_messageId > uint.MaxValue - 100)
            {
                _messageId = 1;
            }
            socketMessage.MessageId = _messageId++;
            socketMessage.SendingTimeStampUTC = SWDateTime.UTCNow;

            // The table record is built from the stamped request, but with its own fresh subscribe
            // and unsubscribe messages.
            var subscriptionRequest = socketMessage.SubscriptionRequest;
            var bosSocketSubscriptionPOCO = CreateBaseSubscription(subscriptionRequest);
            var topic = GetSubscriptionID(subscriptionRequest);

            // The record is added before sending, so a fast confirmation finds it and only marks
            // it active.
            if (subscriptionRequest.Subscribe)
            {
                await WriteToSocketLog($"Subscribe - {topic}");
                await TryAddSubscription(topic, bosSocketSubscriptionPOCO);
                await Send(bosSocketSubscriptionPOCO.SubscribeRequest, nameof(Subscribe));
            }
            else
            {
                await WriteToSocketLog($"Unsubscribe - {topic}");
                // Looks the topic up as many as three times, 2 s apart, so an unsubscribe that
                // races a subscribe still finds its record. If none is found after about 6 s,
                // nothing is sent.
                for (var i = 0; i < 3; i++)
                {
                    if (TryGetSubscription(topic, out var sub))
                    {
                        // The mark lets the confirmation or a status sweep remove the record once
                        // it is inactive.
                        sub.MarkedForUnsubscription = true;
                        await Send(sub.UnSubscribeRequest, nameof(Subscribe));
                        break;
                    }
                    await Task.Delay(2_000);
                }
            }
        }

        /// <summary>
        /// Sends a message that is not a subscription, such as the status request, with a fresh id
        /// and timestamp.
        /// </summary>
        private async Task SendAsync(SWSocketMessage socketMessage)
        {
            StampOutgoingMessage(socketMessage);
            var request = CreateClientSideRequestBase(socketMessage);
            await Send(request, nameof(SendAsync));
        }

        /// <summary>
        /// Gives outgoing messages the next MessageId and the current UTC time, using the same wrap
        /// rule as Subscribe.
        /// </summary>
        private void StampOutgoingMessage(SWSocketMessage socketMessage)
        {
            if (_messageId > uint.MaxValue - 100)
            {
                _messageId = 1;
            }
            socketMessage.MessageId = _messageId++;
            socketMessage.SendingTimeStampUTC = SWDateTime.UTCNow;
        }

        /// <summary>
        /// No authentication request is sent; the handshake headers from the request signer go with
        /// the connection instead.
        /// </summary>
        protected override bool NeedsAuthentication() => false;

        protected override Task<BosSocketRequestBase> GetAuthenticationRequest() => throw new NotImplementedException();

        /// <summary>
        /// Marks the socket authenticated straight away, with no exchange with the server.
        /// </summary>
        protected override async Task AuthenticateKey()
        {
            await SetAsAuthenticated();
        }

        /// <summary>
        /// Headers are signed for the live URL, which here equals the test URL.
        /// </summary>
        public Dictionary<string, string> GetCustomHeaderItems()
            => _requestSigner.GetWebSocketHeaders(WsUrlLive);

        /// <summary>
        /// Marks each touched subscription as having received data.
        /// </summary>
        private void NotifyMessagesPerTopic(HashSet<string> topics)
        {
            foreach (var topic in topics)
            {
                if (TryGetSubscription(topic, out var sub))
                {
                    sub.MessageNoticed();
                }
            }
        }

        /// <summary>
        /// Disposes the timer before the base socket and clears the field, so a callback already
        /// running skips its re-arm.
        /// </summary>
        public override void Dispose()
        {
            _listSubscriptionsTimer?.Dispose();
            _listSubscriptionsTimer = null;
            base.Dispose();
        }
    }
}
