/*
 * Bridges one WebSocket connection to the engine's subscription managers. StartListening
 * reassembles frames into UTF-8 text and queues each message on an incoming buffer. That buffer's
 * consumer, OnSocketMessage, answers pings, serves subscription-status requests and routes
 * subscription requests to per-key managers, which it creates lazily in four concurrent
 * dictionaries. Replies and manager output go through Send into an outgoing buffer drained by
 * SendInternal, which stamps an id, serializes into a preallocated array, optionally gzips and
 * writes in chunks. A self-rearming timer closes the socket when client pings stop, and Dispose
 * raises _disposed first so both entry points return early.
 */
namespace MITEVEX.Engine.NewDelhi
{
    using MITEVEX.Engine.Algos.Bots;
    using MITEVEX.Engine.Algos.Execution;
    using MITEVEX.Engine.Exchanges;
    using MITEVEX.Engine.Time;
    using MITEVEX.Core.Utilities;
    using MITEVEX.Engine.NewDelhi.SubscriptionManagers;
    using MITEVEX.Engine.ServicePackages;
    using MITEVEX.Engine.Settings;
    using MITEVEX.Engine.Utilities;
    using MITEVEX.Models.EngineModels;
    using MITEVEX.Models.Interfaces;
    using MITEVEX.Utilities.Buffers;
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.WebSockets;
    using System.Text;
    using System.Text.Json.Serialization;
    using System.Text.Json;
    using System.Threading.Tasks;
    using System.IO.Compression;
    using System.Threading;

    public class EngineSideWebSocket : IDisposable
    {
        private readonly ILogger _logger;
        private readonly IBufferManager _bufferManager;
        private WebSocket _webSocket;
        protected readonly SubWay _subWay;
        /// <summary>
        /// Raw incoming text; its consumer is OnSocketMessage, so parsing and routing run apart
        /// from the receive loop.
        /// </summary>
        private SWBuffer<string> _incomingMessageBuffer;
        /// <summary>
        /// Outgoing queue drained by SendInternal; Send, pongs and error replies all pass through
        /// it.
        /// </summary>
        private SWBuffer<SWSocketMessage> _outgoingMessageBuffer;
        /// <summary>
        /// Static and shared by every instance; it is used only to give each socket's two buffers
        /// distinct names.
        /// </summary>
        private static int _socketNumber;
        /// <summary>
        /// Next id stamped on an outgoing message; SendInternal wraps it back to 1 near
        /// uint.MaxValue.
        /// </summary>
        private uint _messageId = 1;
        private Timer _pingTimer;
        /// <summary>
        /// Period between heartbeat checks; the timer is one-shot and is re-armed with this delay
        /// after each check.
        /// </summary>
        private int _pingTimerDelayMS = 10000;
        /// <summary>
        /// Capacity NumberSocketOfReads * SocketBufferSize, the same ceiling the receive side
        /// enforces, so it also caps the serialized size of any outgoing message.
        /// </summary>
        private byte[] _preallocatedSendingBuffer = new byte[EngineStatics.NumberSocketOfReads * EngineStatics.SocketBufferSize];
        private bool _useCompression;
        /// <summary>
        /// Allocated only when compression is on; it receives the gzip output of the sending
        /// buffer.
        /// </summary>
        private byte[] _preallocatedCompressionBuffer;
        protected bool _disposed;
        /// <summary>
        /// Keyed by Bob id; the private, bot and algo maps below are keyed by API key unique id,
        /// bot guid and algo guid. Each manager is given this socket so it can push messages
        /// through Send.
        /// </summary>
        private SWConcDictionary<int, PublicSubscriptionManager> _publicSubscriptionManagers = new();
        private SWConcDictionary<string, PrivateSubscriptionManager> _privateSubscriptionManagers = new();
        private SWConcDictionary<string, BotSubscriptionManager> _botSubscriptionManagers = new();
        private SWConcDictionary<string, AlgoSubscriptionManager> _algoSubscriptionManagers = new();
        /// <summary>
        /// Refreshed on every client ping and compared against the heartbeat timeout by the ping
        /// timer.
        /// </summary>
        protected DateTime _lastPingReceivedUTC;
        /// <summary>
        /// Starts at MinValue so the first status request on a connection is never throttled.
        /// </summary>
        private DateTime _lastSubscriptionStatusRequest = DateTime.MinValue;
        private readonly BotFather _botFather;
        private readonly ExecutionAlgoManager _executionAlgoManager;
        

        public EngineSideWebSocket
        (
            WebSocket webSocket,
            bool useCompression,
            ILogger logger,
            IBufferManager bufferManager,
            SubWay subWay,
            ExchangeServicePackage exchangeServicePackage,
            AlgosServicePackage algosServicePackage,
            ExecutionAlgoManager executionAlgoManager,
            BotServicePackage botsServicePackage,
            BotFather botFather
        )
        {
            _webSocket = webSocket;
            _logger = logger;
            _bufferManager = bufferManager;
            _botFather = botFather;
            _executionAlgoManager = executionAlgoManager;
            _subWay = subWay;
            // Increments the shared counter so this socket's buffer names differ from those of
            // earlier sockets.
            _socketNumber++;
            // Every string enqueued by StartListening is handed to OnSocketMessage by this buffer.
            _incomingMessageBuffer = _bufferManager.CreateAllItemsBuffer<string>(OnSocketMessage, $"NewDelhi WebSocket Incoming Buffer {_socketNumber}");
            _outgoingMessageBuffer = _bufferManager.CreateAllItemsBuffer<SWSocketMessage>(SendInternal, $"NewDelhi WebSocket Outgoing Buffer {_socketNumber}");
            // Due period -1 makes the timer fire once; PingTimerCallBack re-arms it in its finally
            // block, so checks never overlap.
            _pingTimer = new Timer(PingTimerCallBack, null, _pingTimerDelayMS, -1);
            // Starts the heartbeat clock at construction, giving the client a full timeout window
            // before its first ping.
            _lastPingReceivedUTC = SWDateTime.UTCNow;

            if (useCompression)
            {
                _preallocatedCompressionBuffer = new byte[EngineStatics.NumberSocketOfReads * EngineStatics.SocketBufferSize];
                _useCompression = true;
            }
        }

        private async void PingTimerCallBack(object? state)
        {
            try
            {
                // Heartbeat is checked only while the socket is Open or CloseReceived; in any
                // other state the check is skipped, but the timer is still re-armed.
                if (_webSocket.State == WebSocketState.Open || _webSocket.State == WebSocketState.CloseReceived)
                {
                    // With last ping at time t, the socket is closed at the first check after t
                    // plus SocketHeartbeatTimeoutSeconds, so the actual cutoff can be up to one
                    // timer period later.
                    if(SWDateTime.UTCNow > _lastPingReceivedUTC.AddSeconds(EngineStatics.SocketHeartbeatTimeoutSeconds))
                    {
                        await _logger.Error($"{GetType().Name} is closing because WebSocketCloseStatus: PingTimeout.", nameof(PingTimerCallBack));
                        await _webSocket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "PingTimeout", CancellationToken.None);
                    }
                }
            }
            catch (Exception exception)
            {
                // Inner try so a failing logger cannot throw out of the timer callback and skip
                // nothing but the log.
                try
                {
                    await _logger.Error(exception, nameof(PingTimerCallBack));
                }
                catch (Exception) { }
            }
            finally
            {
                // Re-arms the one-shot timer; after Dispose the field is null and the chain stops.
                _pingTimer?.Change(_pingTimerDelayMS, -1);
            }
        }

        /// <summary>
        /// Reads until the client closes; a cancelled token (the API stopping) aborts the socket
        /// and ends the loop at once.
        /// </summary>
        public async Task StartListening(CancellationToken cancellationToken = default)
        {
            try
            {
                // One buffer per listening call, sized so that up to NumberSocketOfReads reads of
                // SocketBufferSize bytes fit end to end.
                var preallocatedBuffer = new byte[EngineStatics.NumberSocketOfReads * EngineStatics.SocketBufferSize];

                do
                {
                    int numberOfReads = 0;
                    int incomingMessageLength = 0;
                    WebSocketReceiveResult result;

                    // Each receive writes directly after the bytes already received.
                    do
                    {
                        // After k reads the offset is at most k * SocketBufferSize, and at most
                        // NumberSocketOfReads - 1 reads precede this one, so a segment of
                        // SocketBufferSize bytes always fits in the array.
                        result = await _webSocket.ReceiveAsync(
                                    new ArraySegment<byte>(preallocatedBuffer, incomingMessageLength, EngineStatics.SocketBufferSize),
                                    cancellationToken);

                        numberOfReads += 1;
                        incomingMessageLength += result.Count;

                    } while (!result.EndOfMessage && numberOfReads < EngineStatics.NumberSocketOfReads);

                    // Process close message
                    if (result.CloseStatus != null)
                    {
                        // A close frame from the client is answered with a normal close and
                        // listening ends.
                        await _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "NormalClosure", CancellationToken.None);
                        break;
                    }

                    // Message too long to process
                    if (numberOfReads >= EngineStatics.NumberSocketOfReads)
                    {
                        // Reached when the loop used every allowed read, which includes a message
                        // whose end arrived exactly on the final read; the connection is closed
                        // rather than the message truncated.
                        await _logger.Error($"{GetType().Name} is closing because WebSocketCloseStatus: MessageTooBig.", nameof(StartListening));
                        await _webSocket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "MessageTooBig", CancellationToken.None);
                        break;
                    }

                    // Main body of logic and continue listening
                    string message = Encoding.UTF8.GetString(preallocatedBuffer, 0, incomingMessageLength);
                    // Zeroes only the bytes just decoded before the buffer is reused for the next
                    // message.
                    Array.Clear(preallocatedBuffer, 0, incomingMessageLength);

                    // Enqueued rather than processed inline, so a slow handler does not block
                    // reading the next frame.
                    await _incomingMessageBuffer.Enqueue(message);

                } while (_webSocket.State == WebSocketState.Open);
            }
            catch (WebSocketException ex) when
                (ex.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely) //from remote client
            {
                // The client dropped without a close handshake; this is logged as info, not as an
                // error.
                await _logger.Info($"Client closed the websocket connection unexpectedly: {ex.Message}");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                await _logger.Info($"{GetType().Name} closed because the API is stopping.");
            }
            catch (Exception exception)
            {
                await _logger.Error(exception, nameof(StartListening));
            }
        }

        public async Task OnSocketMessage(string messageString)
        {
            // Messages still queued when Dispose runs are dropped here.
            if (_disposed)
            {
                return;
            }

            uint? messageId = null;

            try
            {
                // A null result is answered with an error using original id 0, because no id could
                // be read.
                var message = SWSerializer.Deserialize<SWSocketMessage>(messageString);
                if (message == null)
                {
                    var error = $"WebSocket could not deserialize message: {messageString}";
                    _logger?.Error(error, nameof(OnSocketMessage));
                    await CreateErrorMessageAndSendItBack(0, error);
                    return;
                }

                // Pings return before messageId is captured; they refresh the heartbeat and get a
                // pong, with no rate limit.
                if (message.PingPong == "ping")
                {
                    _lastPingReceivedUTC = SWDateTime.UTCNow;
                    await SendPongReply();
                    return;
                }

                // Captured so the catch block can echo the failing request's id back to the
                // client.
                messageId = message.MessageId;

                if(message.SubscriptionStatusRequest != null)
                {
                    // A value of false is ignored and processing falls through to the subscription
                    // request check.
                    if(message.SubscriptionStatusRequest == true)
                    {
                        // Throttle per connection: a request at t blocks any further request until
                        // t + 10 s; for example, a second request 4 s later gets an error reply.
                        if(SWDateTime.UTCNow < _lastSubscriptionStatusRequest.AddSeconds(10))
                        {
                            await CreateErrorMessageAndSendItBack((uint)messageId, $"SubscriptionStatusRequest is an expensive operation. Please wait ten seconds between calls.");
                            return;
                        }

                        // Stamped before gathering, so a request that throws partway through still
                        // counts toward the ten-second wait.
                        _lastSubscriptionStatusRequest = SWDateTime.UTCNow;
                        var subscriptionStatusResponses = new List<SubscriptionStatusResponse>();
                        // Collects statuses from all four manager maps in turn; the bot and algo
                        // managers answer asynchronously.
                        foreach(var psm in _publicSubscriptionManagers.Values)
                        {
                            subscriptionStatusResponses.AddRange(psm.RequestSubscriptionStatus((uint)messageId));
                        }

                        foreach (var psm in _privateSubscriptionManagers.Values)
                        {
                            subscriptionStatusResponses.AddRange(psm.RequestSubscriptionStatus((uint)messageId));
                        }

                        foreach (var bsm in _botSubscriptionManagers.Values)
                        {
                            subscriptionStatusResponses.AddRange(await bsm.RequestSubscriptionStatus((uint)messageId));
                        }

                        foreach (var bsm in _algoSubscriptionManagers.Values)
                        {
                            subscriptionStatusResponses.AddRange(await bsm.RequestSubscriptionStatus((uint)messageId));
                        }

                        // The reply carries no id of its own here; SendInternal assigns one when
                        // it is sent.
                        SWSocketMessage returnMessage = new SWSocketMessage();
                        returnMessage.SubscriptionStatusResponses = subscriptionStatusResponses;
                        await Send(returnMessage);

                        return;
                    }
                }

                if (message.SubscriptionRequest != null)
                {
                    // Both a null or empty channel and a name missing from NewDelhiChannels are
                    // rejected before the channel area is looked up.
                    if (string.IsNullOrEmpty(message.SubscriptionRequest.Channel)
                        || !NewDelhiStatics.NewDelhiChannels.TryGetValue(message.SubscriptionRequest.Channel, out var newDelhiChannel))
                    {
                        var error = $"Unknown Channel {message.SubscriptionRequest.Channel}";
                        _logger?.Error(error, nameof(OnSocketMessage));
                        await CreateErrorMessageAndSendItBack(message.MessageId, error);
                        return;
                    }

                    var channelArea = NewDelhiStatics.GetChannelArea(newDelhiChannel);

                    switch (channelArea)
                    {
                        // Automation channels are accepted but produce no action and no reply.
                        case NewDelhiChannelArea.Automation:
                            break;

                        case NewDelhiChannelArea.Public:
                            await HandlePublicSubscription(message, newDelhiChannel);
                            break;

                        case NewDelhiChannelArea.Private:
                            await HandlePrivateSubscription(message, newDelhiChannel);
                            break;

                        case NewDelhiChannelArea.Bot:
                            await HandleBotSubscription(message, newDelhiChannel);
                            break;

                        case NewDelhiChannelArea.Algo:
                            await HandleAlgoSubscription(message, newDelhiChannel);
                            break;

                        case NewDelhiChannelArea.Unsupported:
                        default:
                            var error = $"Unknown Channel in Engine WebSocket: {message.SubscriptionRequest.Channel}";
                            await LogErrorMessageAndSendToClient(error, message);
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors before messageId is set, such as during deserialization, are only logged;
                // later ones are also sent back to the client.
                await _logger.Error(exception, nameof(OnSocketMessage));
                if (messageId != null)
                {
                    try
                    {
                        await CreateErrorMessageAndSendItBack((uint)messageId, exception.Message);
                    }
                    catch (Exception) { }
                }
            }
        }

        private async Task HandlePublicSubscription(SWSocketMessage message, SWChannel channel)
        {
            // A public subscription needs BobId; the Bob must then exist and be Initialised before
            // a manager is created.
            if (message.SubscriptionRequest!.BobId == null)
            {
                await LogErrorMessageAndSendToClient($"Bob Id must be populated on public subscription.", message);
                return;
            }

            var bobId = (int)message.SubscriptionRequest.BobId;
            // Linear scan of all Bob DTOs for the first one whose Id matches.
            var bobDTO = _subWay.GetBobDTOs().Where(x => x.Id == bobId).FirstOrDefault();
            if (bobDTO == null)
            {
                await LogErrorMessageAndSendToClient($"Could not find Bob with Id {bobId}", message);
                return;
            }

            if (!bobDTO.Initialised)
            {
                await LogErrorMessageAndSendToClient($"Bob is not yet loaded - please load it using a rest request.", message);
                return;
            }

            // Get-or-create: when a concurrent caller wins TryAdd, its manager is fetched and used
            // instead, so all requests for one Bob id share a single manager.
            if (!_publicSubscriptionManagers.TryGetValue(bobId, out var publicSubscriptionManager))
            {
                publicSubscriptionManager = new PublicSubscriptionManager(bobDTO, _logger, _subWay, this);
                if(!_publicSubscriptionManagers.TryAdd(bobId, publicSubscriptionManager))
                {
                    _publicSubscriptionManagers.TryGetValue(bobId, out publicSubscriptionManager);
                }
            }

            await publicSubscriptionManager.HandleSubscriptionRequest(message, channel);
        }

        private async Task HandlePrivateSubscription(SWSocketMessage message, SWChannel channel)
        {
            // Private subscriptions are keyed by APIKeyUniqueId, which must match the UniqueId of
            // an Initialised SWExchange DTO.
            var apikeyUniqueId = message.SubscriptionRequest!.APIKeyUniqueId;
            if (string.IsNullOrEmpty(apikeyUniqueId))
            {
                await LogErrorMessageAndSendToClient($"APIKeyUniqueId must be populated on private subscription.", message);
                return;
            }

            var swExchangeDTO = (await _subWay.GetSWExchangeDTOs()).Where(x => x.UniqueId == apikeyUniqueId).FirstOrDefault();
            if (swExchangeDTO == null)
            {
                await LogErrorMessageAndSendToClient($"Could not find SWExchange with UniqueId {apikeyUniqueId}", message);
                return;
            }

            if (!swExchangeDTO.Initialised)
            {
                await LogErrorMessageAndSendToClient($"SWExchange is not yet loaded - please load it using a rest request.", message);
                return;
            }

            // Same get-or-create pattern as the public map, keyed by the API key unique id.
            if (!_privateSubscriptionManagers.TryGetValue(apikeyUniqueId, out var privateSubscriptionManager))
            {
                privateSubscriptionManager = new PrivateSubscriptionManager(apikeyUniqueId, _logger, _subWay, this);
                if(!_privateSubscriptionManagers.TryAdd(apikeyUniqueId, privateSubscriptionManager))
                {
                    _privateSubscriptionManagers.TryGetValue(apikeyUniqueId, out privateSubscriptionManager);
                }
            }

            await privateSubscriptionManager.HandleSubscriptionRequest(message, channel);
        }

        private async Task HandleBotSubscription(SWSocketMessage message, SWChannel channel)
        {
            // Only BotGuid being non-empty is checked here; the guid is passed on to the new
            // manager together with BotFather.
            var botGuid = message.SubscriptionRequest!.BotGuid;
            if (string.IsNullOrEmpty(botGuid))
            {
                await LogErrorMessageAndSendToClient($"BotGuid must be populated on Bot subscription.", message);
                return;
            }

            // Get-or-create keyed by bot guid; when TryAdd loses a race, the stored manager is
            // used.
            if (!_botSubscriptionManagers.TryGetValue(botGuid, out var botSubscriptionManager))
            {
                botSubscriptionManager = new BotSubscriptionManager(botGuid, _logger, _botFather, this);
                if(!_botSubscriptionManagers.TryAdd(botGuid, botSubscriptionManager))
                {
                    _botSubscriptionManagers.TryGetValue(botGuid, out botSubscriptionManager);
                }
            }

            await botSubscriptionManager.HandleSubscriptionRequest(message, channel);
        }

        private async Task HandleAlgoSubscription(SWSocketMessage message, SWChannel channel)
        {
            // Only AlgoGuid being non-empty is checked here; the guid is passed on to the new
            // manager together with ExecutionAlgoManager.
            var algoGuid = message.SubscriptionRequest!.AlgoGuid;
            if (string.IsNullOrEmpty(algoGuid))
            {
                await LogErrorMessageAndSendToClient($"AlgoGuid must be populated on Algo subscription.", message);
                return;
            }

            // Get-or-create keyed by algo guid; when TryAdd loses a race, the stored manager is
            // used.
            if (!_algoSubscriptionManagers.TryGetValue(algoGuid, out var algoSubscriptionManager))
            {
                algoSubscriptionManager = new AlgoSubscriptionManager(algoGuid, _logger, _executionAlgoManager, this);
                if (!_algoSubscriptionManagers.TryAdd(algoGuid, algoSubscriptionManager))
                {
                    _algoSubscriptionManagers.TryGetValue(algoGuid, out algoSubscriptionManager);
                }
            }

            await algoSubscriptionManager.HandleSubscriptionRequest(message, channel);
        }

        /// <summary>
        /// Entry point for every outgoing message: it only enqueues, and the socket write happens
        /// in SendInternal on the buffer's consumer.
        /// </summary>
        public async Task Send(SWSocketMessage socketMessage)
        {
            if (_disposed)
            {
                return;
            }

            await _outgoingMessageBuffer.Enqueue(socketMessage);
        }

        private async Task SendInternal(SWSocketMessage socketMessage)
        {
            // Null messages and messages arriving after Dispose or once the socket is not Open are
            // discarded without sending.
            if (socketMessage == null || Terminated())
            {
                return;
            }

            // Ids run from 1 up to uint.MaxValue - 100; the next message after that gets 1 again.
            if (_messageId > uint.MaxValue - 100)
            {
                _messageId = 1;
            }
            socketMessage.MessageId = _messageId++;
            socketMessage.SendingTimeStampUTC = SWDateTime.UTCNow;

            long lengthWritten = 0;
            // A MemoryStream over a fixed array cannot grow, so serialization that would exceed
            // the array throws NotSupportedException instead of allocating.
            using (Stream bufferWriter = new MemoryStream(_preallocatedSendingBuffer))
            {
                try
                {
                    using (var writer = new Utf8JsonWriter(bufferWriter, new JsonWriterOptions()))
                    {
                        SWSerializer.SerializeIgnoreNull(writer, socketMessage, socketMessage.GetType());
                        lengthWritten = bufferWriter.Position;
                    }
                }
                catch (NotSupportedException)
                {
                    // Overflow is mapped to long.MaxValue so the size check below drops the
                    // message.
                    lengthWritten = long.MaxValue;
                }
            }

            //lengthWritten intentionally is the UTF8 equivalent of the string length not the number of elements
            if (lengthWritten > int.MaxValue || lengthWritten > EngineStatics.NumberSocketOfReads * EngineStatics.SocketBufferSize)
            {
                await _logger.LogWarningMessageOnce("To protect Ixnoren against memory overflow / DOS attacks, the app limits the size of data that can be received, before considering it spam. That limit has been reached from the sending side and the client side of Ixnoren will not receive this message. Please report an error through the app.");
                return;
            }
            // Safe narrowing, because the check above bounds the value by the buffer capacity.
            var intLengthWritten = Convert.ToInt32(lengthWritten);

            var bufferToSend = _preallocatedSendingBuffer;
            var finalLength = intLengthWritten;
            if (_useCompression)
            {
                using (Stream destStream = new MemoryStream(_preallocatedCompressionBuffer))
                {
                    // leaveOpen keeps destStream usable after the gzip stream is disposed, which
                    // flushes the compressed tail, so its Position then gives the compressed
                    // length.
                    using (var zipStream = new GZipStream(destStream, CompressionLevel.Optimal, leaveOpen: true))
                    {
                        zipStream.Write(_preallocatedSendingBuffer, 0, intLengthWritten);
                    }

                    finalLength = Convert.ToInt32(destStream.Position);
                }

                bufferToSend = _preallocatedCompressionBuffer;
            }

            // Chunk count example: if SocketBufferSize were 4096 and finalLength 10000, this gives
            // 1 + 2 = 3 sends of 4096, 4096 and 1808 bytes. An exact multiple such as 8192 gives 3
            // sends, the last of length 0, which only marks end of message.
            var numberOfSends = 1 + (finalLength / EngineStatics.SocketBufferSize);
            for (int i = 0; i < numberOfSends; i++)
            {
                // Stops mid-message if the socket leaves Open or is disposed between chunks.
                if (Terminated())
                {
                    break;
                }

                var isLast = i == numberOfSends - 1;
                var msgLength = isLast ? finalLength % EngineStatics.SocketBufferSize : EngineStatics.SocketBufferSize;

                var toBeSent = new ArraySegment<byte>(bufferToSend, i * EngineStatics.SocketBufferSize, msgLength);
                // Gzip output goes out as Binary frames and plain JSON as Text.
                var messageType = _useCompression ? WebSocketMessageType.Binary : WebSocketMessageType.Text;
                // endOfMessage is true only on the last chunk, so the client reassembles all
                // chunks into one message.
                await _webSocket!.SendAsync(toBeSent, messageType, isLast, CancellationToken.None);
            }

            // Zeroes only the spans used by this message, leaving the shared arrays blank for the
            // next send.
            Array.Clear(_preallocatedSendingBuffer, 0, intLengthWritten);
            if (_useCompression)
            {
                Array.Clear(_preallocatedCompressionBuffer, 0, finalLength);
            }
        }
        
        protected async Task SendPongReply()
        {
            // No pong is queued unless the socket is Open.
            if (_webSocket?.State != WebSocketState.Open)
            {
                return;
            }
            var pong = new SWSocketMessage
            {
                PingPong = "pong"
            };
            await Send(pong);
        }

        private bool Terminated()
        {
            // A null socket also counts as terminated, since null is not equal to Open.
            return _disposed || _webSocket?.State != WebSocketState.Open;
        }

        public async Task LogErrorMessageAndSendToClient(string message, SWSocketMessage sm)
        {
            _logger?.Error(message, nameof(LogErrorMessageAndSendToClient));
            // Echoes the id of the request that caused the error.
            await CreateErrorMessageAndSendItBack(sm.MessageId, message);
        }

        /// <summary>
        /// The error message gets its own new id in SendInternal; the request's id travels in
        /// OriginalMessageId.
        /// </summary>
        public async Task CreateErrorMessageAndSendItBack(uint originalMessageId, string message)
        {
            var error = new ErrorResponse();
            error.OriginalMessageId = originalMessageId;
            error.Message = message;
            var swSocketMessage = new SWSocketMessage();
            swSocketMessage.ErrorResponse = error;
            await Send(swSocketMessage);
        }

        public virtual void Dispose()
        {
            // Set first so OnSocketMessage and Send return early while the rest is torn down.
            _disposed = true;
            _pingTimer?.Dispose();
            // Nulling the timer stops a running callback from re-arming it in its finally block.
            _pingTimer = null;

            _webSocket?.Dispose();
            _webSocket = null;

            // Disposes every manager created on this connection before the buffers that carry
            // their output are released.
            _publicSubscriptionManagers.ValuesList.ForEach(x => x.Dispose());
            _privateSubscriptionManagers.ValuesList.ForEach(x => x.Dispose());
            _botSubscriptionManagers.ValuesList.ForEach(x => x.Dispose());
            _algoSubscriptionManagers.ValuesList.ForEach(x => x.Dispose());

            _bufferManager.DisposeOfBuffer(_incomingMessageBuffer);
            _bufferManager.DisposeOfBuffer(_outgoingMessageBuffer);
        }
    }
}
