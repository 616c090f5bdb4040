/*
 * SubWay builds, caches and tears down the objects the engine trades through: one shared Bob, with
 * its market data provider, for each exchange and site, and one SWExchange, with its private
 * exchange, for each API key. Creation runs through factory switches keyed on the exchange name.
 * In client-side mode each piece is instead a client-side proxy, routed to one of several servers
 * chosen by the server connection manager. Named semaphores stop concurrent callers from building
 * the same object twice. PopulateServices must run after construction and before any creation, and
 * load and reload progress reaches subscribers through buffers.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.BacktestingExchange;
using MITEVEX.Engine.Exchanges.Binance;
using MITEVEX.Engine.Exchanges.Bitget;
using MITEVEX.Engine.Exchanges.Bybit;
using MITEVEX.Engine.Exchanges.Coinbase;
using MITEVEX.Engine.Exchanges.ClientSide;
using MITEVEX.Engine.Exchanges.CoinGecko;
using MITEVEX.Engine.Exchanges.CustomBalance;
using MITEVEX.Engine.Exchanges.Deribit;
using MITEVEX.Engine.Exchanges.GateIO;
using MITEVEX.Engine.Exchanges.HyperLiquid;
using MITEVEX.Engine.Exchanges.HTX;
using MITEVEX.Engine.Exchanges.KrakenFutures;
using MITEVEX.Engine.Exchanges.KrakenSpot;
using MITEVEX.Engine.Exchanges.Lighter;
using MITEVEX.Engine.Exchanges.OKX;
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Engine.Exchanges.Trezor;
using MITEVEX.Engine.Exchanges.UPbit;
using MITEVEX.Engine.Exchanges.VALR;
using MITEVEX.Engine.Exchanges.Zerion;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.Interfaces;
using Enums = MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Logging;
using MITEVEX.Core.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges
{
    public class SubWay : IEngineSubWay, ISubWay
    {
        /// <summary>
        /// Static, so each construction of a SubWay overwrites the logger that every instance uses.
        /// </summary>
        private static ILogger _logger;
        private readonly PrivateRestLogger _privateRestLogger;
        private readonly PublicRestLogger _publicRestLogger;
        private readonly IBufferManager _bufferManager;
        private readonly RateLimitMonitor _rateLimitMonitor;
        private readonly OnlineMonitor _onlineMonitor;

        /// <summary>
        /// These services are set only by PopulateServices. The creation methods check them and
        /// throw a plain Exception if that call has not happened yet. The server connection manager
        /// is also built there, so client-side routing depends on it too.
        /// </summary>
        private ExchangeServicePackage? _exchangeServicePackage;
        private SWFunnel? _swFunnel;
        private KeyFileManager? _keyFileManager;
        private ClassificationHelper? _classificationHelper;
        private CredentialsManager _credentialsManager;
        private ServerConnectionManager? _serverConnectionManager;

        /// <summary>
        /// Central buffers fed by ReloadAll and RaiseSWExchangeLoadProgress. Their handlers, the
        /// PassAlong methods, copy each item to every current subscriber.
        /// </summary>
        private SWBuffer<ReloadAllDTO> _reloadProgressBuffer;
        private SWBuffer<SWExchangeLoadProgressDTO> _swExchangeLoadProgressBuffer;
        internal MITEVEX.Engine.Automations.AutomationManager AutomationManager;
        /// <summary>
        /// Keyed by the id from GetBobId, so one Bob serves every API key of the same exchange and
        /// site.
        /// </summary>
        private SWConcDictionary<int, Bob> _bobs = new SWConcDictionary<int, Bob>();
        /// <summary>
        /// Keyed by the API key's UniqueId. Membership here is what IsLoaded, last-loaded
        /// persistence, reload and unload all treat as a loaded account, whatever the exchange's
        /// loading status.
        /// </summary>
        private SWConcDictionary<string, SWExchangeBase> _swExchanges = new SWConcDictionary<string, SWExchangeBase>();
        /// <summary>
        /// Awaited one after another: once per newly built SWExchange in LoadKey, and once per
        /// newly cached server-side Bob in GetBobInternal. These are hash sets, so adding the same
        /// delegate twice registers it once.
        /// </summary>
        private ConcurrentHashSet<Func<ISWExchange, Task>> _swExchangeConstructedSubscribers = [];
        private ConcurrentHashSet<Func<IBob, Task>> _bobConstructedSubscribers = [];
        /// <summary>
        /// Client-side routing tables: one records which server hosts each Bob id, the other which
        /// server holds each API key's private exchange. The two can differ when a key carries its
        /// own server address.
        /// </summary>
        private SWConcDictionary<int, ServerConnection> _bobServerConnections = new SWConcDictionary<int, ServerConnection>();
        private SWConcDictionary<string, ServerConnection> _keyServerConnections = new SWConcDictionary<string, ServerConnection>();

        /// <summary>
        /// Used when BuildConfigStatics.IsDebug holds. Callbacks in these sets are invoked directly
        /// and concurrently, not through per-subscriber buffers.
        /// </summary>
        private ConcurrentHashSet<Func<ReloadAllDTO, Task>> _reloadAllProgressSubscribers_DEBUG = new ConcurrentHashSet<Func<ReloadAllDTO, Task>>();
        private ConcurrentHashSet<Func<SWExchangeLoadProgressDTO, Task>> _swExchangeLoadProgressSubscribers_DEBUG = new ConcurrentHashSet<Func<SWExchangeLoadProgressDTO, Task>>();
        /// <summary>
        /// Outside that mode, each subscriber delegate gets its own buffer, so every subscriber
        /// receives every item, in the order the central buffer hands them on.
        /// </summary>
        private SWConcDictionary<Func<ReloadAllDTO, Task>, SWBuffer<ReloadAllDTO>> _reloadAllProgressSubscribersAndBuffers = new SWConcDictionary<Func<ReloadAllDTO, Task>, SWBuffer<ReloadAllDTO>>();
        private SWConcDictionary<Func<SWExchangeLoadProgressDTO, Task>, SWBuffer<SWExchangeLoadProgressDTO>> _swExchangeLoadProgressSubscribersAndBuffers = new SWConcDictionary<Func<SWExchangeLoadProgressDTO, Task>, SWBuffer<SWExchangeLoadProgressDTO>>();
        /// <summary>
        /// Guards the get-or-add on _creationSemaphores so two callers asking for the same name get
        /// one semaphore. Named semaphores are created once and then kept in the dictionary.
        /// </summary>
        private SemaphoreSlim _uniqueSemphore = new SemaphoreSlim(1, 1);
        private SWConcDictionary<string, SemaphoreSlim> _creationSemaphores = new SWConcDictionary<string, SemaphoreSlim>();
        /// <summary>
        /// Allows one ReloadAll at a time. A second call fails immediately and does not wait.
        /// </summary>
        private SemaphoreSlim _reloadSemaphore = new SemaphoreSlim(1, 1);

        public SubWay(ILogger logger, IBufferManager bufferManager, PrivateRestLogger privateRestLogger, PublicRestLogger publicRestLogger, RateLimitMonitor rateLimitMonitor, CredentialsManager credentialsManager, OnlineMonitor onlineMonitor)
        {
            _logger = logger;
            _privateRestLogger = privateRestLogger;
            _publicRestLogger = publicRestLogger;
            _bufferManager = bufferManager;
            _rateLimitMonitor = rateLimitMonitor;
            _onlineMonitor = onlineMonitor;
            // The online monitor is given a delegate rather than a list, so each time it asks it
            // reads the names of the exchanges loaded at that moment.
            _onlineMonitor.ConfigureLoadedExchangeNamesProvider(() => GetLoadedSWExchanges().Select(exchange => exchange.SWExchangeInfo.KeyDTO.ExchangeName).ToList());
            _credentialsManager = credentialsManager;

            // Both central buffers deliver to the PassAlong methods below, which fan each item out
            // to the subscribers registered at that moment.
            _swExchangeLoadProgressBuffer = _bufferManager.CreateAllItemsBuffer<SWExchangeLoadProgressDTO>(PassAlongSWExchangeLoadProgress, name: "SubWay|SWExchangeLoadProgress");
            _reloadProgressBuffer = _bufferManager.CreateAllItemsBuffer<ReloadAllDTO>(PassAlongReloadAllProgress, name: "SubWay|ReloadAllProgress");
        }

        public void PopulateServices(ExchangeServicePackage exchangeServicePackage, KeyFileManager keyFileManager, SWFunnel swFunnel, ClassificationHelper classificationHelper)
        {
            // Call once after construction and before any Bob, market data provider or SWExchange
            // is requested; a null argument throws at once. The ServerConnectionManager created
            // here is what every client-side routing method below dereferences with '!'.
            _exchangeServicePackage = exchangeServicePackage ?? throw new ArgumentNullException(nameof(exchangeServicePackage));
            _keyFileManager = keyFileManager ?? throw new ArgumentNullException(nameof(keyFileManager));
            _swFunnel = swFunnel ?? throw new ArgumentNullException(nameof(swFunnel));
            _classificationHelper = classificationHelper ?? throw new ArgumentNullException(nameof(classificationHelper));
            _serverConnectionManager = new ServerConnectionManager(_logger, _privateRestLogger, _exchangeServicePackage, _swFunnel);
        }

        public void SubscribeToReloadAllProgress(SWSubscribeType subscribeType, Func<ReloadAllDTO, Task> callback)
        {
            // In debug builds the callback joins a plain set that PassAlongReloadAllProgress
            // invokes directly, and unsubscribing removes it from that set; the buffer path below
            // is then skipped.
            if (BuildConfigStatics.IsDebug)
#pragma warning disable CS0162 // Unreachable code detected
            {
                if (subscribeType == SWSubscribeType.Subscribe)
                {
                    _reloadAllProgressSubscribers_DEBUG.Add(callback);
                }
                else
                {
                    _reloadAllProgressSubscribers_DEBUG.TryRemove(callback);
                }
                return;
            }
#pragma warning restore CS0162 // Unreachable code detected
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                // A dedicated buffer per callback, keyed by the delegate. TryAdd keeps an existing
                // entry, so subscribing the same delegate twice leaves its first buffer in place.
                // Unsubscribing drops the entry, so later fan-outs no longer reach that callback.
                SWSingleActionBuffer<ReloadAllDTO> reloadProgressBuffer = _bufferManager.CreateAllItemsBuffer(callback, name: $"SubWay|SWExchangeLoadProgress|{callback.Target}");
                _reloadAllProgressSubscribersAndBuffers.TryAdd(callback, reloadProgressBuffer);
            }
            else
            {
                _reloadAllProgressSubscribersAndBuffers.TryRemove(callback, out _);
            }
        }

        public void SubscribeToSWExchangeLoadProgress(SWSubscribeType subscribeType, Func<SWExchangeLoadProgressDTO, Task> callback)
        {
            // Same scheme as SubscribeToReloadAllProgress, applied to per-key load progress.
            if (BuildConfigStatics.IsDebug)
#pragma warning disable CS0162 // Unreachable code detected
            {
                if (subscribeType == SWSubscribeType.Subscribe)
                {
                    _swExchangeLoadProgressSubscribers_DEBUG.Add(callback);
                }
                else
                {
                    _swExchangeLoadProgressSubscribers_DEBUG.TryRemove(callback);
                }
                return;
            }
#pragma warning restore CS0162 // Unreachable code detected
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                SWSingleActionBuffer<SWExchangeLoadProgressDTO> swExchangeLoadProgressBuffer = _bufferManager.CreateAllItemsBuffer(callback, name: $"SubWay|SWExchangeLoadProgress|{callback.Target}");
                _swExchangeLoadProgressSubscribersAndBuffers.TryAdd(callback, swExchangeLoadProgressBuffer);
            }
            else
            {
                _swExchangeLoadProgressSubscribersAndBuffers.TryRemove(callback, out _);
            }
        }

        private async Task PassAlongReloadAllProgress(ReloadAllDTO args)
        {
            //Because we support CWM mode, multiple subscribers can be subscribed at a single given time. In this circumstance we need to support processing of all except in a sequential fashion for each SWBuffer.
            //That way, all the receiving parties get 'all' the items (otherwise all but one will miss items due to the consuming nature of msg queuees).
#pragma warning disable CS0162 // Unreachable code detected
            if (BuildConfigStatics.IsDebug)
            {
                // Debug path: every registered subscriber is called for this item at once and all
                // are awaited together. WhenAllWithStallDiagnostics gets a 15-second threshold and
                // this method's name for its stall logging.
                List<(Delegate Owner, Func<Task> Action)> tasks = [];
                foreach (var subscriber in _reloadAllProgressSubscribers_DEBUG)
                {
                    tasks.Add((subscriber, () => subscriber(args)));
                }

                await tasks.WhenAllWithStallDiagnostics(_logger, "PassAlongReloadAllProgress", TimeSpan.FromSeconds(15));
                return;
            }
#pragma warning restore CS0162 // Unreachable code detected

            // Release path: the item is enqueued into each subscriber's buffer in turn, and each
            // buffer then runs its own callback on it.
            foreach (var sub in _reloadAllProgressSubscribersAndBuffers.Values)
            {
                await sub.Enqueue(args);
            }
        }

        private async Task PassAlongSWExchangeLoadProgress(SWExchangeLoadProgressDTO args)
        {
            //Because we support CWM mode, multiple subscribers can be subscribed at a single given time. In this circumstance we need to support processing of all except in a sequential fashion for each SWBuffer.
            //That way, all the receiving parties get 'all' the items (otherwise all but one will miss items due to the consuming nature of msg queuees).
#pragma warning disable CS0162 // Unreachable code detected
            if (BuildConfigStatics.IsDebug)
            {
                // Same fan-out as PassAlongReloadAllProgress, for the per-key items raised by
                // RaiseSWExchangeLoadProgress.
                List<(Delegate Owner, Func<Task> Action)> tasks = [];
                foreach (var subscriber in _swExchangeLoadProgressSubscribers_DEBUG)
                {
                    tasks.Add((subscriber, () => subscriber(args)));
                }

                await tasks.WhenAllWithStallDiagnostics(_logger, "PassAlongSWExchangeLoadProgress", TimeSpan.FromSeconds(15));
                return;
            }
#pragma warning restore CS0162 // Unreachable code detected

            foreach (var sub in _swExchangeLoadProgressSubscribersAndBuffers.Values)
            {
                await sub.Enqueue(args);
            }
        }

        public bool SubscribeToSWExchangeConstructed(Func<ISWExchange, Task> callback)
        {
            // Returns false when the delegate is already registered. A subscriber sees only
            // exchanges constructed after it registers, and no unsubscribe exists here.
            return _swExchangeConstructedSubscribers.Add(callback);
        }

        public bool SubscribeToBobConstructed(Func<IBob, Task> callback)
        {
            // Only server-side Bobs created with initAndCache raise this. Client-side Bobs do not
            // call these subscribers.
            return _bobConstructedSubscribers.Add(callback);
        }

        /// <summary>
        /// Returns the single SemaphoreSlim for a name, creating it on first request. The outer
        /// lock makes the lookup-or-add atomic. The semaphore comes back unacquired, so the caller
        /// must wait on it and release it. Callers here pass names such as "BOB -
        /// Binance|Production"; the caller-name default applies only when no name is given.
        /// </summary>
        private async Task<SemaphoreSlim> GetUniqueSemaphore([System.Runtime.CompilerServices.CallerMemberName] string semaphoreKey = "")
        {
            try
            {
                await _uniqueSemphore.WaitAsync();
                if (!_creationSemaphores.TryGetValue(semaphoreKey, out var value))
                {
                    value = new SemaphoreSlim(1, 1);
                    _creationSemaphores.TryAdd(semaphoreKey, value);
                }
                return value;
            }
            finally
            {
                _uniqueSemphore.Release();
            }
        }

        // ──────────────────────────────────────────
        // Multi-server connection routing
        // ──────────────────────────────────────────

        private ServerConnection GetOrAssignServerConnectionForBob(int bobId, Enums.ExchangeName exchangeName)
        {
            // A Bob keeps its assigned server while that connection is healthy. Otherwise the
            // manager's best server for the exchange replaces the mapping, so an unhealthy server
            // is swapped out on the next lookup.
            if (_bobServerConnections.TryGetValue(bobId, out ServerConnection? existing) && existing.IsHealthy)
            {
                return existing;
            }

            ServerConnection connection = _serverConnectionManager!.GetBestServerForExchange(exchangeName);
            _bobServerConnections[bobId] = connection;
            return connection;
        }

        /// <summary>
        /// Gets the server connection for a specific API key. After multi-server routing, the private exchange
        /// may be on a different server than the bob. Falls back to a healthy server if the key isn't mapped.
        /// </summary>
        private ServerConnection GetServerConnectionForApiKey(string apiKeyUniqueId)
        {
            if (_keyServerConnections.TryGetValue(apiKeyUniqueId, out ServerConnection? existing) && existing.IsHealthy)
            {
                return existing;
            }
            // existing is non-null only when the key was mapped, so the warning marks a mapped but
            // unhealthy server. An unmapped key falls back without logging.
            if (existing != null)
            {
                _logger.Warn($"Server connection for API key '{apiKeyUniqueId}' is unhealthy (status: {existing.Status}). Falling back to any healthy server.");
            }
            return _serverConnectionManager!.GetAnyHealthyConnection();
        }

        internal async Task<MITEVEX.Engine.Exchanges.ClientSide.IClientSideAlgoBosSocket> GetAlgoBosSocketForApiKey(string apiKeyUniqueId)
        {
            // The algo and bot sockets both come from the key's server, the same one its private
            // exchange's HTTP requests go to.
            ServerConnection serverConn = GetServerConnectionForApiKey(apiKeyUniqueId);
            return await _serverConnectionManager!.GetBosSocket(serverConn);
        }

        internal MITEVEX.Engine.Exchanges.ClientSide.NewDelhiHttpRequestor GetHttpRequestorForApiKey(string apiKeyUniqueId)
        {
            return GetServerConnectionForApiKey(apiKeyUniqueId).HttpRequestor;
        }

        internal async Task<MITEVEX.Engine.Exchanges.ClientSide.IClientSideBotBosSocket> GetBotBosSocketForApiKey(string apiKeyUniqueId)
        {
            ServerConnection serverConn = GetServerConnectionForApiKey(apiKeyUniqueId);
            return await _serverConnectionManager!.GetBosSocket(serverConn);
        }

        /// <summary>
        /// Gets an HttpRequestor for a healthy server connection (used for non-BOB operations like authentication).
        /// </summary>
        internal MITEVEX.Engine.Exchanges.ClientSide.NewDelhiHttpRequestor GetHttpRequestorForAnyHealthyServer()
        {
            return _serverConnectionManager!.GetAnyHealthyConnection().HttpRequestor;
        }

        internal List<MITEVEX.Engine.Exchanges.ClientSide.NewDelhiHttpRequestor> GetHttpRequestorForAllHealthyServers()
        {
            // One requestor per currently healthy server, for calls that must reach all of them.
            return _serverConnectionManager!.GetAllHealthyServers().Select(c => c.HttpRequestor).ToList();
        }

        // ──────────────────────────────────────────

        private SyncContext GetSyncContext(Enums.ExchangeName exchangeName, Enums.ExchangeSite site)
        {
            // BobId comes from the same GetBobId formula used to key _bobs, so the context and the
            // cached Bob carry the same id.
            SyncContext syncContext = CreateSyncContext(exchangeName);
            syncContext.BobId = GetBobId(exchangeName, site);
            return syncContext;
        }

        private SyncContext CreateSyncContext(Enums.ExchangeName exchangeName)
        {
            //The SyncContext doesn't bother with anything on ClientSide. The Sync Context never gets used on the way out. The sync context gets created and replaced by Non-Signing versions of itself from the get rate limit code for uninit'd exchanges,
            //and the response message with a server side SyncContext gets deserialised into the response and converted into a client side version of itself as it is sent back to the client.
            if (EngineStatics.ClientSide)
            {
                return new EmptySyncContext(exchangeName, _logger, _rateLimitMonitor);
            }

            // Server-side, each exchange listed gets its own sync context. Any exchange not
            // listed, such as HTX or Zerion, gets the same EmptySyncContext as client-side mode.
            switch (exchangeName)
            {
                case Enums.ExchangeName.Binance:
                    return new Exchanges.Binance.BinanceSyncContext(exchangeName, _logger, _rateLimitMonitor);
                case Enums.ExchangeName.Bybit:
                    return new Exchanges.Bybit.BybitSyncContext(exchangeName, _logger, _rateLimitMonitor);
                case Enums.ExchangeName.Coinbase_Advanced:
                    return new Exchanges.Coinbase.CoinbaseSyncContext(exchangeName, _logger, _rateLimitMonitor);
                case Enums.ExchangeName.Deribit:
                    return new Exchanges.Deribit.DeribitSyncContext(exchangeName, _logger, _rateLimitMonitor);
                case Enums.ExchangeName.Kraken_Spot:
                    return new Exchanges.KrakenSpot.KrakenSpotSyncContext(exchangeName, _logger, _rateLimitMonitor);
                case Enums.ExchangeName.OKX:
                    return new Exchanges.OKX.OKXSyncContext(exchangeName, _logger, _rateLimitMonitor);
                case Enums.ExchangeName.UPbit:
                    return new Exchanges.UPbit.UPbitSyncContext(exchangeName, _logger, _rateLimitMonitor);
                case Enums.ExchangeName.Bitget:
                    return new Exchanges.Bitget.BitgetSyncContext(exchangeName, _logger, _rateLimitMonitor);
                case Enums.ExchangeName.HyperLiquid:
                    return new Exchanges.HyperLiquid.HyperLiquidSyncContext(exchangeName, _logger, _rateLimitMonitor);
                case Enums.ExchangeName.GateIO:
                    return new Exchanges.GateIO.GateIOSyncContext(exchangeName, _logger, _rateLimitMonitor);
                case Enums.ExchangeName.Lighter:
                    return new Exchanges.Lighter.LighterSyncContext(exchangeName, _logger, _rateLimitMonitor);
                case Enums.ExchangeName.BacktestingExchange:
                    return new BacktestingSyncContext(exchangeName, _logger, _rateLimitMonitor);
                default:
                    return new EmptySyncContext(exchangeName, _logger, _rateLimitMonitor);
            }
        }

        private HttpRequestorBase GetHttpRequestor(bool forPrivateExchange, MITEVEX.Engine.Credentials.ApiKey key, IEngineSyncContext syncContext, ServerConnection? serverConnection = null)
        {
            if (forPrivateExchange)
            {
                return CreateHttpRequestor(key, syncContext, _privateRestLogger, forPrivateExchange, serverConnection);
            }

            return CreateHttpRequestor(key, syncContext, _publicRestLogger, forPrivateExchange, serverConnection);
        }

        private HttpRequestorBase CreateHttpRequestor(MITEVEX.Engine.Credentials.ApiKey key, IEngineSyncContext syncContext, Logging.RestLogger restLogger, bool forPrivateExchange, ServerConnection? serverConnection = null)
        {
            // Fails fast when PopulateServices has not run.
            if (_exchangeServicePackage == null) { throw new Exception("_exchangeServicePackage is null and should not be"); }

            if (EngineStatics.ClientSide)
            {
                // A client-side requestor needs the chosen server's config and request signer, so
                // every client-side caller must pass the connection it picked.
                if (serverConnection == null) { throw new Exception("ServerConnection is required for client-side HttpRequestor creation"); }
                return new ClientSideHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage, serverConnection.Config, serverConnection.RequestSigner);
            }

            // The forPrivateExchange flag reaches only the Binance, Bybit, OKX, Coinbase and
            // Bitget requestors. For the rest, private versus public shows only in which rest
            // logger GetHttpRequestor passed.
            switch (key.ExchangeName)
            {
                case Enums.ExchangeName.Binance:
                    return new Exchanges.Binance.BinanceSpotHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage, forPrivateExchange);
                case Enums.ExchangeName.Bybit:
                    return new Exchanges.Bybit.BybitHttpRequestor(key, syncContext, restLogger, forPrivateExchange, _exchangeServicePackage);
                case Enums.ExchangeName.Deribit:
                    return new Exchanges.Deribit.DeribitHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage);
                case Enums.ExchangeName.HTX:
                    return new Exchanges.HTX.HTXHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage);
                case Enums.ExchangeName.GateIO:
                    return new Exchanges.GateIO.GateIOHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage);
                case Enums.ExchangeName.Kraken_Spot:
                    return new Exchanges.KrakenSpot.KrakenSpotHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage);
                case Enums.ExchangeName.Trezor:
                    return new Exchanges.Trezor.TrezorHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage);
                case Enums.ExchangeName.OKX:
                    return new Exchanges.OKX.OKXHttpRequestor(key, syncContext, restLogger, forPrivateExchange, _exchangeServicePackage);
                case Enums.ExchangeName.Zerion:
                    return new Exchanges.Zerion.ZerionHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage);
                case Enums.ExchangeName.SimExchange:
                    return new Exchanges.SimExchange.SimExchangeHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage);
                case Enums.ExchangeName.BacktestingExchange:
                    return new BacktestingHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage);
                case Enums.ExchangeName.VALR:
                    return new Exchanges.VALR.VALRHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage);
                case Enums.ExchangeName.Coinbase_Advanced:
                    return new Exchanges.Coinbase.CoinbaseHttpRequestor(key, syncContext, restLogger, forPrivateExchange, _exchangeServicePackage);
                // Custom_Balance has no requestor of its own and shares CoinGecko's.
                case Enums.ExchangeName.Custom_Balance:
                case Enums.ExchangeName.CoinGecko:
                    return new Exchanges.CoinGecko.CoinGeckoHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage);
                case Enums.ExchangeName.UPbit:
                    return new Exchanges.UPbit.UPbitHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage);
                case Enums.ExchangeName.Bitget:
                    return new Exchanges.Bitget.BitgetHttpRequestor(key, syncContext, restLogger, forPrivateExchange, _exchangeServicePackage);
                case Enums.ExchangeName.HyperLiquid:
                    return new MITEVEX.Engine.Exchanges.HyperLiquid.HyperLiquidHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage);
                case Enums.ExchangeName.Lighter:
                    return new MITEVEX.Engine.Exchanges.Lighter.LighterExplorerHttpRequestor(key, syncContext, restLogger, _exchangeServicePackage);
                // An exchange with no case here throws. Because GetMarketDataProvider builds this
                // requestor first, creating a Bob for that exchange fails as well.
                default:
                    throw new Exception("Unable to locate HttpRequestor for Exchange " + key.ExchangeName.ToString());
            }
        }

        /// <summary>
        /// Builds the public market data provider that a new Bob wraps. It receives a fresh sync
        /// context and a key holding only the exchange and site, so no credentials are involved.
        /// </summary>
        private async Task<MarketDataProviderBase> GetMarketDataProvider(Enums.ExchangeName exchangeName, Enums.ExchangeSite site)
        {
            SyncContext syncContext = GetSyncContext(exchangeName, site);
            MITEVEX.Engine.Credentials.ApiKey key = new MITEVEX.Engine.Credentials.ApiKey() { ExchangeName = exchangeName, Site = site };
            if (_exchangeServicePackage == null) { throw new Exception("_exchangeServicePackage is null and should not be"); }
            if (_swFunnel == null) { throw new Exception("_swFunnel is null and should not be"); }


            HttpRequestorBase httpRequestor;

            if (EngineStatics.ClientSide)
            {
                // Client-side: all configured servers are connected first, then the Bob's server
                // is chosen. The requestor and the public socket both come from that one
                // connection, so the Bob's HTTP and socket traffic reach the same server.
                await _serverConnectionManager!.ConnectToAllConfiguredServers();
                int bobId = GetBobId(exchangeName, site);
                ServerConnection serverConn = GetOrAssignServerConnectionForBob(bobId, exchangeName);
                HttpRequestorBase clientHttpRequestor = GetHttpRequestor(false, key, syncContext, serverConnection: serverConn);
                ClientSide.IClientSidePublicBosSocket publicBobSocket = await _serverConnectionManager.GetBosSocket(serverConn);
                return new ClientSideMarketDataProvider(bobId, clientHttpRequestor, _exchangeServicePackage, publicBobSocket, this, _swFunnel);
            }
            else
            {
                // Server-side: an exchange-specific public requestor, logged by the public rest
                // logger.
                httpRequestor = GetHttpRequestor(false, key, syncContext);
            }

            //Startup code for Each MarketDataProvider is triggered in BobSuper's constructor (when the Exchange Service Implementation Object is created)
            switch (exchangeName)
            {
                case Enums.ExchangeName.Binance:
                    return new Exchanges.Binance.BinanceMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Bybit:
                    return new Exchanges.Bybit.BybitMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Deribit:
                    return new Exchanges.Deribit.DeribitMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.GateIO:
                    return new Exchanges.GateIO.GateIOMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.HTX:
                    return new Exchanges.HTX.HTXMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Kraken_Spot:
                    return new Exchanges.KrakenSpot.KrakenSpotMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.OKX:
                    return new Exchanges.OKX.OKXMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Coinbase_Advanced:
                    return new Exchanges.Coinbase.CoinbaseMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Bitget:
                    return new Exchanges.Bitget.BitgetMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.VALR:
                    return new Exchanges.VALR.VALRMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.SimExchange:
                    return new Exchanges.SimExchange.SimExchangeMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.BacktestingExchange:
                    return new BacktestingMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Custom_Balance:
                case Enums.ExchangeName.CoinGecko:
                    return new Exchanges.CoinGecko.CoinGeckoMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Zerion:
                    return new Exchanges.Zerion.ZerionMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Trezor:
                    return new Exchanges.Trezor.TrezorMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.UPbit:
                    return new Exchanges.UPbit.UPbitMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.HyperLiquid:
                    return new MITEVEX.Engine.Exchanges.HyperLiquid.HyperLiquidMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Lighter:
                    return new MITEVEX.Engine.Exchanges.Lighter.LighterMarketDataProvider(httpRequestor, _exchangeServicePackage, this, _swFunnel);
                default:
                    throw new Exception($"Unable to retrieve market data provider for {exchangeName} from SubWay");
            }
        }

        /// <summary>
        /// Packs exchange and site into one int: the exchange value plus 500 times the site value.
        /// For example, exchange value 3 on site value 1 gives 3 + 500 = 503. Ids stay distinct per
        /// pair only while exchange enum values stay below 500.
        /// </summary>
        private int GetBobId(Enums.ExchangeName exchangeName, Enums.ExchangeSite site)
        {
            return (int)exchangeName + ((int)site * 500);
        }

        public async Task<IBob> GetBob(Enums.ExchangeName exchangeName, Enums.ExchangeSite site, bool initAndCache = true)
        {
            // Returns the same object GetBobInternal caches, typed as IBob.
            return await GetBobInternal(exchangeName, site, initAndCache);
        }

        /// <summary>
        /// Double-checked creation. A cache hit returns without locking. On a miss, a semaphore
        /// named after the exchange and site serialises creation, and the cache is checked again
        /// inside it. With initAndCache false, a server-side miss builds a fresh Bob that is not
        /// initialised, cached or announced, so each such call makes a new one.
        /// </summary>
        internal async Task<Bob> GetBobInternal(Enums.ExchangeName exchangeName, Enums.ExchangeSite site, bool initAndCache = true)
        {
            int bobId = GetBobId(exchangeName, site);
            if (_bobs.TryGetValue(bobId, out Bob? exchange))
            {
                return exchange;
            }

            string uniqueString = $"BOB - {exchangeName}|{site}";
            SemaphoreSlim bobSemaphore = await GetUniqueSemaphore(uniqueString);
            try
            {
                await bobSemaphore.WaitAsync();

                //Check again incase two threads were blocked, the first one in and created the exchange, then the second one gets in and tries to recreate.
                if (_bobs.TryGetValue(bobId, out exchange))
                {
                    return exchange;
                }
                // The provider is built before the Bob, so a failure here leaves nothing cached
                // for this id.
                MarketDataProviderBase marketDataProvider = await GetMarketDataProvider(exchangeName, site);
                if (_exchangeServicePackage == null) { throw new Exception("_exchangeServicePackage is null and should not be"); }
                if (EngineStatics.ClientSide)
                {
                    // Client-side: the server first creates or returns its own Bob, and the local
                    // proxy is built from the returned BobDTO. The proxy is always initialised and
                    // cached, whatever initAndCache says, and bob-constructed subscribers are not
                    // called. It is cached under the id the server returns, while the cache checks
                    // above use the locally computed bobId.
                    MITEVEX.Models.DTO.Public.BobDTO updatedBob = await GetOrAssignServerConnectionForBob(bobId, exchangeName).HttpRequestor.CreateBobOnServerSide(bobId);
                    MITEVEX.Engine.Exchanges.ClientSide.ClientSideBob clientSideBob = new MITEVEX.Engine.Exchanges.ClientSide.ClientSideBob(updatedBob, marketDataProvider, _exchangeServicePackage);
                    await clientSideBob.Init();
                    if (!_bobs.TryAdd(updatedBob.Id, clientSideBob))
                    {
                        throw new Exception($"Unable to cache client side bob for {exchangeName} in SubWay. Please report an error from the app.");
                    }
                    return clientSideBob;
                }
                switch (exchangeName)
                {
                    case Enums.ExchangeName.BacktestingExchange:
                        exchange = new BacktestingBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.Binance:
                        exchange = new Exchanges.Binance.BinanceBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.Bitget:
                        exchange = new Exchanges.Bitget.BitgetBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.Bybit:
                        exchange = new Exchanges.Bybit.BybitBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.Coinbase_Advanced:
                        exchange = new Exchanges.Coinbase.CoinbaseBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.CoinGecko:
                        exchange = new Exchanges.CoinGecko.CoinGeckoBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.Custom_Balance:
                        exchange = new Exchanges.CustomBalance.CustomBalanceBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.Deribit:
                        // A Production Deribit Bob receives the Coinbase Advanced Bob of the same
                        // site. That recursive call takes a differently named semaphore, so
                        // holding Deribit's does not block it. On other sites coinbaseExchange
                        // stays null.
                        Exchanges.Coinbase.CoinbaseBob? coinbaseExchange = null;
                        if (site == Enums.ExchangeSite.Production)
                        {
                            coinbaseExchange = await GetBobInternal(Enums.ExchangeName.Coinbase_Advanced, site, initAndCache) as Exchanges.Coinbase.CoinbaseBob;
                        }
                        exchange = new Exchanges.Deribit.DeribitBob(bobId, marketDataProvider, _exchangeServicePackage, coinbaseExchange);
                        break;
                    case Enums.ExchangeName.Zerion:
                        exchange = new Exchanges.Zerion.ZerionBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.GateIO:
                        exchange = new Exchanges.GateIO.GateIOBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.HTX:
                        exchange = new Exchanges.HTX.HTXBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.Kraken_Futures:
                        exchange = new Exchanges.KrakenFutures.KrakenFuturesBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.Kraken_Spot:
                        exchange = new Exchanges.KrakenSpot.KrakenSpotBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.OKX:
                        exchange = new Exchanges.OKX.OKXBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.SimExchange:
                        exchange = new Exchanges.SimExchange.SimExchangeBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.Trezor:
                        exchange = new Exchanges.Trezor.TrezorBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.VALR:
                        exchange = new Exchanges.VALR.VALRBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.UPbit:
                        exchange = new Exchanges.UPbit.UPbitBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.HyperLiquid:
                        exchange = new MITEVEX.Engine.Exchanges.HyperLiquid.HyperLiquidBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    case Enums.ExchangeName.Lighter:
                        exchange = new MITEVEX.Engine.Exchanges.Lighter.LighterBob(bobId, marketDataProvider, _exchangeServicePackage);
                        break;
                    default:
                        throw new NotImplementedException("Please ask a developer to write code to instantiate Bob for this Exchange: " + exchangeName.ToString());
                }


                // Init runs before caching, so no caller receives an uninitialised Bob from _bobs.
                // Subscribers run after caching while the semaphore is still held, so a subscriber
                // that asks for this same Bob gets a cache hit instead of waiting on the lock.
                if (initAndCache)
                {
                    await exchange.Init();
                    if (!_bobs.TryAdd(bobId, exchange))
                    {
                        throw new Exception($"Unable to cache bob for {exchangeName} in SubWay. Please report an error from the app.");
                    }

                    foreach (Func<IBob, Task> subscriber in _bobConstructedSubscribers)
                    {
                        await subscriber(exchange);
                    }
                }

                return exchange;
            }
            finally
            {
                // Released in finally, so a throw anywhere during creation still frees the name
                // for the next attempt.
                bobSemaphore.Release();
            }
        }

        public List<BobDTO> GetBobDTOs()
        {
            // Builds one Production entry per permissioned full-trade exchange, with CoinGecko
            // added if missing, plus a TestNet entry for exchanges in ExchangesWithTestNets.
            // Initialised only reports whether a Bob with that id is cached, and the list is
            // sorted by id.
            List<Enums.ExchangeName> fullTradeExchanges = _credentialsManager.GetPermissionedFullTradeExchanges();
            if (!fullTradeExchanges.Contains(Enums.ExchangeName.CoinGecko)) { fullTradeExchanges.Add(Enums.ExchangeName.CoinGecko); } //cointgecko is a special takes-no-configuration exchange that everyone has access to
            List<BobDTO> dtos = new List<BobDTO>();
            foreach (Enums.ExchangeName exchangeName in fullTradeExchanges)
            {
                BobDTO dto = new BobDTO();
                dto.Id = GetBobId(exchangeName, Enums.ExchangeSite.Production);
                dto.ExchangeName = exchangeName;
                dto.ExchangeSite = Enums.ExchangeSite.Production;
                dto.Initialised = _bobs.ContainsKey(dto.Id);
                dtos.Add(dto);

                //We need to add Beats for the Test Nets for Exchanges with Test Nets (the non-exchange versions don't have test nets...- Custom Balance, CoinGecko)
                if (MITEVEX.Utilities.ExchangeUtils.ExchangesWithTestNets.Contains(exchangeName))
                {
                    BobDTO tdto = new BobDTO();
                    tdto.Id = GetBobId(exchangeName, Enums.ExchangeSite.TestNet);
                    tdto.ExchangeName = exchangeName;
                    tdto.ExchangeSite = Enums.ExchangeSite.TestNet;
                    tdto.Initialised = _bobs.ContainsKey(tdto.Id);
                    dtos.Add(tdto);
                }
            }

            return dtos.OrderBy(x => x.Id).ToList();
        }

        public void UnloadBob(Enums.ExchangeName exchangeName, Enums.ExchangeSite site)
        {
            // Removes and disposes the Bob and forgets its server assignment. The next
            // GetBobInternal therefore builds a new one and may pick a different server. Cached
            // SWExchanges are not touched here.
            int bobId = GetBobId(exchangeName, site);
            if (_bobs.TryRemove(bobId, out Bob? bob))
            {
                bob?.Dispose();
            }
            _bobServerConnections.TryRemove(bobId, out _);
        }

        public void UnloadAllBobs()
        {
            // The keys are snapshotted first, so removing entries does not disturb the loop. Each
            // Bob leaves the cache before it is disposed.
            foreach (int key in _bobs.Keys.ToList())
            {
                if (_bobs.TryRemove(key, out var bob))
                {
                    bob?.Dispose();
                }
            }
            _bobServerConnections.Clear();
        }

        private async Task<PrivateExchangeBase> GetServerSidePrivateExchange(MITEVEX.Engine.Credentials.ApiKey key, bool initAndCache)
        {
            // Ensures the key's Bob exists, creating it if needed, and gives the private requestor
            // that Bob's market data sync context. Public and private requests for one exchange
            // and site therefore share a context.
            Bob bob = await GetBobInternal(key.ExchangeName, key.Site, initAndCache);
            HttpRequestorBase httpRequestor = GetHttpRequestor(true, key, bob.MarketDataProvider.Requestor.SyncContext);
            if (_exchangeServicePackage == null) { throw new Exception("_exchangeServicePackage is null and should not be"); }
            if (_swFunnel == null) { throw new Exception("_swFunnel is null and should not be"); }

            switch (key.ExchangeName)
            {
                case Enums.ExchangeName.Binance:
                    return new Exchanges.Binance.BinancePrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Bitget:
                    return new Exchanges.Bitget.BitgetPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Bybit:
                    return new Exchanges.Bybit.BybitPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Coinbase_Advanced:
                    return new Exchanges.Coinbase.CoinbasePrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Custom_Balance:
                    if (_keyFileManager == null) { throw new Exception("_keyFileManager is null and should not be"); }
                    // Custom_Balance is built with no Bob and takes the key file manager instead.
                    return new Exchanges.CustomBalance.CustomBalancePrivateExchange(null, httpRequestor, _exchangeServicePackage, this, _keyFileManager, _swFunnel);
                case Enums.ExchangeName.Deribit:
                    return new Exchanges.Deribit.DeribitPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.GateIO:
                    return new Exchanges.GateIO.GateIOPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.HTX:
                    return new Exchanges.HTX.HTXPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Zerion:
                    return new Exchanges.Zerion.ZerionPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Kraken_Spot:
                    return new Exchanges.KrakenSpot.KrakenSpotPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.OKX:
                    return new Exchanges.OKX.OKXPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.SimExchange:
                    return new Exchanges.SimExchange.SimExchangePrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.BacktestingExchange:
                    return new BacktestingPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.VALR:
                    return new Exchanges.VALR.VALRPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Trezor:
                    return new Exchanges.Trezor.TrezorPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.UPbit:
                    return new Exchanges.UPbit.UPbitPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.HyperLiquid:
                    return new MITEVEX.Engine.Exchanges.HyperLiquid.HyperLiquidPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                case Enums.ExchangeName.Lighter:
                    return new MITEVEX.Engine.Exchanges.Lighter.LighterPrivateExchange(bob, httpRequestor, _exchangeServicePackage, this, _swFunnel);
                default:
                    throw new NotImplementedException($"Unable to retrieve private exchange for '{key.ExchangeName}' on accountName '{key.AccountName ?? "-no account name-"}' from SubWay");
            }
        }

        private async Task<ClientSide.ClientSidePrivateExchange> GetClientSidePrivateExchange(ApiKeyDTO keyDTO, bool initAndCache)
        {
            if (_exchangeServicePackage == null) { throw new Exception("_exchangeServicePackage is null and should not be"); }
            if (_swFunnel == null) { throw new Exception("_swFunnel is null and should not be"); }

            // Route to the correct server based on the key's ServerIpAddress
            ServerConnection serverConn;
            // Picks the key's server: its own ServerIpAddress when that matches a known
            // connection, otherwise the server of the key's Bob. Recording the choice below is
            // what later lets GetServerConnectionForApiKey route the key's sockets and requestors
            // there.
            if (string.IsNullOrEmpty(keyDTO.ServerIpAddress) || !_serverConnectionManager!.FindConnectionByAddress(keyDTO.ServerIpAddress, out serverConn!))
            {
                int bobId = GetBobId(keyDTO.ExchangeName, keyDTO.Site);
                serverConn = GetOrAssignServerConnectionForBob(bobId, keyDTO.ExchangeName);
            }

            // Track which server connection the key lives on (may differ from bob's)
            _keyServerConnections[keyDTO.UniqueId] = serverConn;

            Bob bob = await GetBobInternal(keyDTO.ExchangeName, keyDTO.Site, initAndCache);
            // The local key copies only the exchange, site, account name and UniqueId from the
            // DTO.
            MITEVEX.Engine.Credentials.ApiKey key = new Credentials.ApiKey() { ExchangeName = keyDTO.ExchangeName, Site = keyDTO.Site, AccountName = keyDTO.AccountName, UniqueId = keyDTO.UniqueId };
            HttpRequestorBase httpRequestor = GetHttpRequestor(true, key, bob.MarketDataProvider.Requestor.SyncContext, serverConnection: serverConn);
            ClientSide.IClientSidePrivateBosSocket privateBobSocket = await _serverConnectionManager!.GetBosSocket(serverConn);
            return new ClientSide.ClientSidePrivateExchange(bob, httpRequestor, _exchangeServicePackage, privateBobSocket, this, _swFunnel);
        }

        internal async Task<MITEVEX.Models.EngineModels.SWApiKeyValidationResultInfo> ValidateFullApiKey(Credentials.ApiKey fullKey, ValidationParameters validationParameters)
        {
            // Server-only. Builds a throwaway SWExchange with initAndCache false, so its Bob is
            // also fresh and uncached. It validates with the given parameters and disposes the
            // exchange before returning the result.
            if (EngineStatics.ClientSide) { throw new Exception("Cannot validate API key from ClientSide. Please perform this operation Server side."); }
            SWExchangeBase swExchange = await CreateServerSideSWExchange(fullKey, false);
            var res = await swExchange.ValidateApiKey(validationParameters);
            swExchange.Dispose();
            return res;
        }

        private async Task<SWExchangeBase> CreateServerSideSWExchange(MITEVEX.Engine.Credentials.ApiKey fullKey, bool initAndCache)
        {
            if (_exchangeServicePackage == null) { throw new Exception("_exchangeServicePackage is null and should not be"); }
            if (_swFunnel == null) { throw new Exception("_swFunnel is null and should not be"); }
            if (_classificationHelper == null) { throw new Exception("_classificationHelper is null and should not be"); }

            // Server-side build, second layer: the private exchange first, which ensures the Bob,
            // then the exchange-specific SWExchange wrapping it. Neither Init nor validation
            // happens here; callers do both.
            PrivateExchangeBase privateExchange = await GetServerSidePrivateExchange(fullKey, initAndCache);

            switch (fullKey.ExchangeName)
            {
                case Enums.ExchangeName.Binance:
                    return new BinanceSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.Bitget:
                    return new BitgetSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.Bybit:
                    return new BybitSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.Coinbase_Advanced:

                    return new CoinbaseSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.Custom_Balance:
                    return new CustomBalanceSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.Deribit:
                    return new DeribitSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.Zerion:
                    return new ZerionSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.GateIO:
                    return new GateIOSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.HTX:
                    return new HTXSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.Kraken_Spot:
                    return new KrakenSpotSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.OKX:
                    return new OKXSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.SimExchange:
                    return new SimExchangeSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.Trezor:
                    return new TrezorSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.VALR:
                    return new VALRSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.UPbit:
                    return new UPbitSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.HyperLiquid:
                    return new MITEVEX.Engine.Exchanges.HyperLiquid.HyperLiquidSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                case Enums.ExchangeName.Lighter:
                    return new MITEVEX.Engine.Exchanges.Lighter.LighterSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                default:
                    throw new NotImplementedException($"Unable to retrieve SW exchange {fullKey.ExchangeName} from SubWay. This Exchange needs to be added by a developer. Please log a feature request.");
            }
        }




        /// <summary>
        /// A backtest's exchange for the key, on the backtesting bob of the key's site: every
        /// instrument the bob was given trades in isolated margin at the leverage, and fills cost
        /// the brokerage rate plus the slippage. A backtest is no account, so the exchange is not
        /// cached with the loaded accounts; the caller disposes of it.
        /// </summary>
        public async Task<BacktestingSWExchange> CreateBacktestingSWExchange(MITEVEX.Engine.Credentials.ApiKey key, decimal brokerageRate, decimal slippage, decimal leverage)
        {
            // The key must name BacktestingExchange; any other exchange raises ArgumentException.
            if (key.ExchangeName != Enums.ExchangeName.BacktestingExchange) { throw new ArgumentException($"A backtest needs a {Enums.ExchangeName.BacktestingExchange} key, not {key.ExchangeName}.", nameof(key)); }
            if (_exchangeServicePackage == null) { throw new Exception("_exchangeServicePackage is null and should not be"); }
            if (_swFunnel == null) { throw new Exception("_swFunnel is null and should not be"); }
            if (_classificationHelper == null) { throw new Exception("_classificationHelper is null and should not be"); }

            // initAndCache is true, so the backtesting Bob for the key's site is initialised,
            // cached and reused by later backtests on that site. The SWExchange itself is never
            // added to _swExchanges.
            PrivateExchangeBase privateExchange = await GetServerSidePrivateExchange(key, true);
            BacktestingSWExchange swExchange = new BacktestingSWExchange(privateExchange, brokerageRate, slippage, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
            // Instruments are set before Init: one per instrument of the Bob, each tradeable and
            // isolated, with the same leverage on both the isolated and the cross setting.
            swExchange.SetupAccountInstruments(privateExchange.Bob.GetSWInstruments().Select(i => new MITEVEX.Engine.Models.Private.AccountInstrument(key.UniqueId)
            {
                SymbolSW = i.SymbolSW,
                AccountInstrumentTradeable = true,
                MarginMode = MarginMode.Isolated,
                IsolatedMarginLeverage = leverage,
                CrossMarginLeverage = leverage,
            }).ToList());
            await swExchange.Init();
            return swExchange;
        }

        private async Task<(bool Loaded, SWExchangeBase SWExchange, SWApiKeyValidationResultInfo? ValidationResult)> GetSWExchangeInternal(ApiKeyDTO keyDTO)
        {
            // Returns the cached or newly built SWExchange for a key, plus whether it counts as
            // loaded. On a cache hit, Loaded is the stored KeyValid (false when unknown), and no
            // validation result is returned.
            SWExchangeBase? swExchange = null;
            SWApiKeyValidationResultInfo? validationResult = null;

            //First lets check if this exchange already exists incase we're receiving the same call twice at once (which can happen for instance when we open the app and don't disconnect from the server, we don't' want to re-create stuff)
            if (_swExchanges.TryGetValue(keyDTO.UniqueId, out swExchange))
            {
                return (swExchange?.SWExchangeInfo?.KeyValid ?? false, swExchange, validationResult);
            }


            //Most exchanges really only need to be cached per unique ID, however some exchanges are easy to produce multiple of and doubling up on instantiating them is a waste of resources, in these cases we make and cache the object based on the Exchange rather than the unique ID
            string semaphoreKey = "";
            // Keys of these exchanges share one semaphore per exchange and site, so two accounts
            // on such an exchange are built one after the other. Every other key locks on its own
            // UniqueId. Either way, the cache below stays keyed by UniqueId.
            if (keyDTO.ExchangeName == Enums.ExchangeName.Binance || keyDTO.ExchangeName == Enums.ExchangeName.Bitget || keyDTO.ExchangeName == Enums.ExchangeName.HyperLiquid || keyDTO.ExchangeName == Enums.ExchangeName.Coinbase)
            {
                semaphoreKey = $"SWExchange-{keyDTO.ExchangeName}-{keyDTO.Site}";
            }
            else
            {
                semaphoreKey = "SWExchange-" + keyDTO.UniqueId;
            }
            SemaphoreSlim swExchangeSemaphore = await GetUniqueSemaphore(semaphoreKey);

            await swExchangeSemaphore.WaitAsync();
            try
            {
                //Check again incase two threads were blocked, the first one in and created the exchange, then the second one gets in and tries to recreate.
                if (_swExchanges.TryGetValue(keyDTO.UniqueId, out swExchange))
                {
                    return (swExchange?.SWExchangeInfo?.KeyValid ?? false, swExchange, validationResult);
                }

                if (EngineStatics.ClientSide)
                {
                    if (_exchangeServicePackage == null) { throw new Exception("_exchangeServicePackage is null and should not be"); }
                    if (_swFunnel == null) { throw new Exception("_swFunnel is null and should not be"); }
                    if (_classificationHelper == null) { throw new Exception("_classificationHelper is null and should not be"); }

                    // Ensure the private exchange is on the same server as the bob.
                    // Use the key's ServerIpAddress if available (preserves server attribution through transit).
                    ServerConnection serverConn;
                    // Client-side: the key's server is chosen and recorded, then that server must
                    // build its real SWExchange first. A false Initialised raises SWException,
                    // which LoadKey reports without retrying.
                    if (string.IsNullOrEmpty(keyDTO.ServerIpAddress) || !_serverConnectionManager!.FindConnectionByAddress(keyDTO.ServerIpAddress, out serverConn!))
                    {
                        int bobId = GetBobId(keyDTO.ExchangeName, keyDTO.Site);
                        serverConn = GetOrAssignServerConnectionForBob(bobId, keyDTO.ExchangeName);
                    }
                    _keyServerConnections[keyDTO.UniqueId] = serverConn;
                    bool bobs = (await serverConn.HttpRequestor.CreateSWExchangeOnServerSide(keyDTO.UniqueId)).Initialised;
                    if (!bobs)
                    {
                        throw new SWException("The API Key could not be loaded on Server Side Ixnoren. Please remote in to the server and validate API keys there.");
                    }
                    // The local proxy wraps a client-side private exchange bound to the recorded
                    // server.
                    ClientSide.ClientSidePrivateExchange privateExchange = await GetClientSidePrivateExchange(keyDTO, true);
                    swExchange = new ClientSide.ClientSideSWExchange(privateExchange, _exchangeServicePackage, this, _classificationHelper, _swFunnel);
                }
                else
                {
                    // Server-side: the full key is read from the key file by UniqueId. A missing
                    // key is an SWException, so LoadKey does not retry it.
                    if (_keyFileManager == null) { throw new Exception("_keyFileManager is null and should not be"); }
                    ApiKey? fullKey = _keyFileManager.GetKeys().Where(x => x.UniqueId == keyDTO.UniqueId).FirstOrDefault();
                    if (fullKey == null)
                    {
                        throw new SWException("Could not load API Key with UniqueId " + keyDTO.UniqueId + " from file. Did you change API Key files?");
                    }
                    swExchange = await CreateServerSideSWExchange(fullKey, true);


                }





                // Builder-code signing is required unless the signed-in user has OrgModeEnabled.
                // With no signed-in user it is required.
                bool isOrg = _credentialsManager.SignedInUser?.Permissions.Contains(Enums.Permission.OrgModeEnabled) ?? false;
                validationResult = await swExchange.ValidateApiKey(new ValidationParameters() { IsRequiredToSignBuilderCodes = !isOrg });


                // The exchange is cached whether or not validation passed, so a repeat call finds
                // it in the cache with its KeyValid. A failed TryAdd marks it Unloaded and throws.
                if (!_swExchanges.TryAdd(keyDTO.UniqueId, swExchange))
                {
                    swExchange?.UpdateLoadingStatus(SWExchangeLoadingStatus.Unloaded);
                    throw new Exception($"Unable to cache SWExchange for {keyDTO.ExchangeName} in SubWay. Please report an error from the app.");
                }

                // Only a valid key gets Init. Valid is the flag LoadKey checks next.
                if (validationResult.Valid)
                {
                    await swExchange.Init();
                }
                return (validationResult.Valid, swExchange, validationResult);
            }
            finally
            {
                swExchangeSemaphore.Release();
            }

        }

        public async Task<List<SWExchangeDTO>> GetSWExchangeDTOs()
        {
            if (EngineStatics.ClientSide)
            {
                return await GetSWExchangeDTOs_ClientSide();
            }
            else
            {
                return GetSWExchangeDTOs_ServerSide();
            }
        }

        private List<SWExchangeDTO> GetSWExchangeDTOs_ServerSide()
        {
            List<SWExchangeDTO> dtos = new List<SWExchangeDTO>();

            // Lists every key in the key file, marking those whose SWExchange is cached.
            foreach (MITEVEX.Engine.Credentials.ApiKey key in _keyFileManager!.GetKeys())
            {
                SWExchangeDTO dto = SWExchangeDTO.Create(key.GetApiKeyDTO(), _swExchanges.ContainsKey(key.UniqueId));
                dtos.Add(dto);
            }

            return dtos;
        }

        private async Task<List<SWExchangeDTO>> GetSWExchangeDTOs_ClientSide()
        {
            // Ensure all configured servers are connected before querying
            await _serverConnectionManager!.ConnectToAllConfiguredServers();

            // Query all healthy servers in parallel
            List<ServerConnection> serverConns = _serverConnectionManager!.GetAllHealthyServers();
            // Every healthy server is asked at once, and WithAggregatedExceptions fails the whole
            // call if any server fails. tasks[i] belongs to serverConns[i] because both follow the
            // same list order. Each DTO is stamped with its server's base address, which
            // GetSWExchangeInternal later matches with FindConnectionByAddress to route the key
            // back to that server.
            List<Task<List<SWExchangeDTO>>> tasks = serverConns.Select(conn => conn.HttpRequestor.GetSWExchangeDTOs()).ToList();
            await Task.WhenAll(tasks).WithAggregatedExceptions();

            // Aggregate results, stamping each DTO with its source server's address
            List<SWExchangeDTO> result = new List<SWExchangeDTO>();
            for (int i = 0; i < tasks.Count; i++)
            {
                var conn = serverConns[i];
                foreach (var dto in tasks[i].Result)
                {
                    dto.ServerIpAddress = conn.Config.BaseAddress;
                }
                result.AddRange(tasks[i].Result);
            }
            return result;
        }

        public bool TryGetSWExchangeInternal(ApiKeyDTO keyDTO, out SWExchangeBase swExchange)
        {
            // True only when the SWExchange is cached and fully loaded and ready. A cached
            // exchange that is still loading, or whose key failed validation, gives false.
            if (_swExchanges.TryGetValue(keyDTO.UniqueId, out swExchange) && swExchange.SWExchangeInfo.IsFullyLoadedAndReady)
            {
                return true;
            }
            return false;
        }

        public bool TryGetSWExchangeInternal(string apiKeyUniqueId, out SWExchangeBase swExchange)
        {
            // Same check, looked up by UniqueId string.
            if (_swExchanges.TryGetValue(apiKeyUniqueId, out swExchange) && swExchange.SWExchangeInfo.IsFullyLoadedAndReady)
            {
                return true;
            }
            return false;
        }

        public bool TryGetSWExchange(string apiKeyUniqueId, out ISWExchange swExchange)
        {
            // Public form of the same check. On false, the out value is whatever the cache held,
            // which may be a not-ready exchange or null, so the return value decides usability.
            if (_swExchanges.TryGetValue(apiKeyUniqueId, out SWExchangeBase? value) && value.SWExchangeInfo.IsFullyLoadedAndReady)
            {
                swExchange = value;
                return true;
            }
            swExchange = value;
            return false;
        }

        private void RaiseSWExchangeLoadProgress(ApiKeyDTO apiKeyDTO, ISWExchange? swExchange, bool isFatalError, bool isLoading)
        {
            // Queues a progress item on the central buffer without waiting for delivery.
            // isFatalError marks a load that ended in failure; isLoading is false only for items
            // raised by UnloadKey.
            _swExchangeLoadProgressBuffer.Enqueue(new SWExchangeLoadProgressDTO(apiKeyDTO, swExchange, isFatalError, isLoading));
        }

        public bool IsLoaded(string apiKeyUniqueId)
        {
            // True for any cached SWExchange, including one whose key failed validation.
            return _swExchanges.ContainsKey(apiKeyUniqueId);
        }

        public List<SWExchangeBase> GetLoadedSWExchangesBase()
        {
            // Every cached SWExchange, regardless of loading status.
            return _swExchanges.ValuesList;
        }

        public IReadOnlyList<TradingServerConnection> GetConnectedTradingServers()
        {
            // Healthy connections only, reported as id and base address. Before PopulateServices
            // there is no manager, so the list is empty.
            return _serverConnectionManager?.GetAllConnections()
                .Where(connection => connection.IsHealthy)
                .Select(connection => new TradingServerConnection(connection.Config.NewDelhiId, connection.Config.BaseAddress))
                .ToArray() ?? [];
        }

        public List<ISWExchange> GetLoadedSWExchanges()
        {
            // Every cached SWExchange regardless of status, typed as the public interface.
            return _swExchanges.Select(x => x.Value).ToList<ISWExchange>();
        }

        internal List<SWExchangeBase> GetLoadedSWExchangesInternal()
        {
            return _swExchanges.Select(x => x.Value).ToList<SWExchangeBase>();
        }

        public async Task LoadKeys(List<MITEVEX.Models.DTO.Private.ApiKeyDTO> apiKeyDTOs)
        {
            // Loads every key concurrently, and none of them writes the last-loaded list; it is
            // written once after all finish. LoadKey reports its own failures through feedback and
            // progress items.
            List<Task> loadingTasks = new List<Task>();
            foreach (ApiKeyDTO keyDTO in apiKeyDTOs)
            {
                Task loadingTask = LoadKey(keyDTO, false);
                loadingTasks.Add(loadingTask);
            }
            await Task.WhenAll(loadingTasks).WithAggregatedExceptions();
            await SetLastLoadedKeysToOpenAccounts();
        }

        public Task LoadKey(ApiKeyDTO keyDTO)
        {
            // A single-key load also refreshes the last-loaded list once it reaches Online.
            return LoadKey(keyDTO, true);
        }

        private async Task LoadKey(ApiKeyDTO keyDTO, bool updateLastLoaded)
        {
            // Runs on the thread pool with up to three attempts. Each pass starts with the cache
            // check, so a successful attempt ends on the next pass when it finds its own exchange
            // cached. An exchange that is not catered for, or a key that fails validation, stops
            // with no retry, and an SWException returns at once. Any other exception unloads the
            // attempt and retries until the third failure.
            await Task.Run(async () =>
            {
                SWExchangeBase? swExchange = null;
                int failedCount = 0;
                int maxFailAttempts = 3;
                do
                {

                    try
                    {
                        if (_swFunnel == null) { throw new Exception("_swFunnel is null and should not be"); }

                        // Already loaded: nothing to do. This is also how the loop exits after a
                        // successful attempt.
                        if (_swExchanges.TryGetValue(keyDTO.UniqueId, out SWExchangeBase? existingExchange)) { break; } //If the exchange is already loaded then skip it

                        //Skip if its an exchange that is not catered for in this mode
                        if (!_credentialsManager.GetPermissionedCateredForExchanges().Contains(keyDTO.ExchangeName))
                        {
                            await _swFunnel.AppFeedback($"The exchange: {keyDTO.ExchangeName} is currently not catered for. The account: {keyDTO.AccountName} will not be loaded.", LoggerLevel.Warning, keyDTO.ExchangeName);
                            break;
                        }

                        // First progress item for the key, raised before any exchange exists.
                        RaiseSWExchangeLoadProgress(keyDTO, swExchange, false, true);
                        await _swFunnel.AppFeedback("Ixnoren Loading Account " + keyDTO.AccountName, LoggerLevel.Info, keyDTO.ExchangeName, keyDTO);

                        //Create the exchange and validate everything
                        var result = await GetSWExchangeInternal(keyDTO);
                        bool creationSuccessful = result.Loaded;
                        swExchange = result.SWExchange;
                        SWApiKeyValidationResultInfo? validationResult = result.ValidationResult;

                        // Loaded is false when validation failed, or when a cached exchange has
                        // KeyValid false. The exchange is marked Unloaded but stays cached, and
                        // the user sees the validator's error text when there is any.
                        if (!creationSuccessful)
                        {
                            swExchange?.UpdateLoadingStatus(SWExchangeLoadingStatus.Unloaded);

                            if (!string.IsNullOrEmpty(validationResult?.Error))
                            {
                                await _swFunnel.AppFeedback("Could not validate Key for account: " + keyDTO.AccountName + ". Account will not be loaded. Please validate key and try adding again. The validation error message was: " + validationResult.Error, LoggerLevel.Warning, keyDTO.ExchangeName);
                                await _logger.Debug($"Could not validate Key for {keyDTO.ExchangeName} account: {keyDTO.AccountName}. Account will not be loaded. Please validate key and try adding again. The validation error message was: {validationResult.Error}");
                            }
                            else
                            {
                                await _swFunnel.AppFeedback("Could not validate Key for account: " + keyDTO.AccountName + ". Account will not be loaded. Please validate key and try adding again.", LoggerLevel.Warning, keyDTO.ExchangeName);
                                await _logger.Debug($"Could not validate Key for {keyDTO.ExchangeName} account: {keyDTO.AccountName}. Account will not be loaded. Please validate key and try adding again.");
                            }

                            RaiseSWExchangeLoadProgress(keyDTO, swExchange, true, true);
                            break;
                        }


                        // Order matters: status Initializing, then each constructed-subscriber
                        // awaited in turn, then Online, with a progress item after each status
                        // change. A subscriber that throws falls into the general catch and counts
                        // as a failed attempt.
                        await swExchange.UpdateLoadingStatus(SWExchangeLoadingStatus.Initializing);
                        RaiseSWExchangeLoadProgress(keyDTO, swExchange, false, true);

                        //We're ready, pass the new SWExchange on to the subscribers
                        foreach (Func<ISWExchange, Task> subscriber in _swExchangeConstructedSubscribers)
                        {
                            await subscriber(swExchange);
                        }

                        await swExchange.UpdateLoadingStatus(SWExchangeLoadingStatus.Online);
                        RaiseSWExchangeLoadProgress(keyDTO, swExchange, false, true);

                        if (updateLastLoaded)
                        {
                            await SetLastLoadedKeysToOpenAccounts(); //We will re-write the LastLoaded on ReloadAll so if the last account doesn't finish loading it doesn't matter since we write the last let list at the end).
                        }
                    }
                    catch (SWException swe)
                    {
                        // SWException path: the exchange, if one was obtained, goes Unloaded, the
                        // message is shown when non-empty, and a fatal progress item ends the load
                        // without retry.
                        if (swExchange != null)
                        {
                            await swExchange.UpdateLoadingStatus(SWExchangeLoadingStatus.Unloaded);
                        }

                        if (!string.IsNullOrEmpty(swe.Message))
                        {
                            await _swFunnel.AppFeedback("Could not load Key for account: " + keyDTO.AccountName + ". The error message was: " + swe.Message, LoggerLevel.Warning, keyDTO.ExchangeName);
                            await _logger.Debug($"Could not load Key for {keyDTO.ExchangeName} account: {keyDTO.AccountName}. The error message was: {swe.Message}");
                        }
                        else
                        {
                            await _swFunnel.AppFeedback("Could not load Key for account: " + keyDTO.AccountName + ". Please try again.", LoggerLevel.Warning, keyDTO.ExchangeName);
                            await _logger.Debug($"Could not load Key for {keyDTO.ExchangeName} account: {keyDTO.AccountName}. Please try again.");
                        }
                        RaiseSWExchangeLoadProgress(keyDTO, swExchange, true, true);
                        return; //Don't do multiple attempts for these errors
                    }
                    catch (Exception ex)
                    {
                        // Example: failures one and two each show a "Retrying" message and call
                        // UnloadKey. That removes any exchange this attempt cached, unless its
                        // status still counts as loading. The third failure goes to the final
                        // branch below.
                        failedCount++;

                        if (failedCount < maxFailAttempts)
                        {
                            await _swFunnel.AppFeedback($"Failed {failedCount} out of a maximum of {maxFailAttempts} times to load account - {keyDTO.AccountName}. Retrying...", LoggerLevel.Flow, keyDTO.ExchangeName);
                            if (swExchange != null)
                            {
                                await swExchange.UpdateLoadingStatus(SWExchangeLoadingStatus.Unloaded);
                            }
                            await UnloadKey(keyDTO); //Clean up anything we created in the current failed attempt
                        }
                        else
                        {
                            //We give a special partially loaded response for connectivity issues
                            if (ex is AggregateException ae)
                            {
                                // A partial load is allowed only when the third failure is an
                                // AggregateException holding at least one ExchangeException whose
                                // HTTP status code is in PartiallyLoadedStatusCodes. The exchange
                                // is then left PartiallyLoaded instead of Unloaded, and the
                                // progress item is not fatal.
                                bool retryAllowed = false;
                                foreach (Exception inner in ae.InnerExceptions)
                                {
                                    if (inner is ExchangeException exchangeException && exchangeException.ExchangeError != null && EngineStatics.PartiallyLoadedStatusCodes.Contains(exchangeException.ExchangeError.HttpStatusCode))
                                    {
                                        retryAllowed = true;
                                        break;
                                    }
                                }
                                if (retryAllowed)
                                {
                                    if (swExchange != null)
                                    {
                                        await swExchange.UpdateLoadingStatus(SWExchangeLoadingStatus.PartiallyLoaded);
                                    }
                                    await _swFunnel.AppFeedback($"Could only partially load account after a maximum of {maxFailAttempts} tries to load account. Leaving account as partially loaded - please tread with extreme caution.", LoggerLevel.Warning, keyDTO.ExchangeName);
                                    await _logger.Error("SubWay caught an exception when adding keys: " + ex.ToString(), "LoadKey");
                                    RaiseSWExchangeLoadProgress(keyDTO, swExchange, false, true);
                                    return;
                                }
                            }

                            //We have tried more than maxFailAttempts and still fail or it was a hard error that we shouldn't retry.
                            if (swExchange != null)
                            {
                                await swExchange.UpdateLoadingStatus(SWExchangeLoadingStatus.Unloaded);
                            }

                            if (ex is SWException)
                            {
                                await _swFunnel.AppFeedback(ex.Message + $" Failed {failedCount} out of a maximum of {maxFailAttempts} times to load account. Aborting load attempt.", LoggerLevel.Warning, keyDTO.ExchangeName);
                            }
                            else
                            {
                                await _swFunnel.AppFeedback($"Failed {failedCount} out of a maximum of {maxFailAttempts} times to load account. Aborting load attempt.", LoggerLevel.Warning, keyDTO.ExchangeName);
                            }
                            // The full exception is logged; the user has already been told the
                            // load was aborted.
                            await _logger.Error("SubWay caught an exception when adding keys: " + ex.ToString(), "LoadKey");
                            RaiseSWExchangeLoadProgress(keyDTO, swExchange, true, true);
                            return;
                        }
                    }

                } while (failedCount < maxFailAttempts);
            });
        }

        public async Task SetLastLoadedKeysToOpenAccounts()
        {
            if (_keyFileManager == null) { throw new Exception("_keyFileManager is null and should not be"); }
            // Persists the KeyDTO of each cached SWExchange, including any cached after failing
            // validation. With none cached nothing is written, so an empty state never overwrites
            // the stored list.
            List<ApiKeyDTO> loadedDTOs = _swExchanges.Select(x => x.Value.SWExchangeInfo.KeyDTO).ToList();
            if (loadedDTOs.Count > 0)
            {
                await _keyFileManager.SetLastLoaded(loadedDTOs);
            }
        }

        public async Task LoadLastLoadedAccounts()
        {
            if (_keyFileManager == null) { throw new Exception("_keyFileManager is null and should not be"); }
            // Reads the stored last-loaded keys and loads them through LoadKeys, which writes the
            // list again at the end.
            List<ApiKeyDTO> keys = _keyFileManager.GetLastLoaded();
            await _logger.Info("Loading " + keys.Count.ToString() + " accounts. Please wait...");
            await LoadKeys(keys);
            await _logger.Info("Finished loading accounts.");
        }

        public async Task UnloadAllKeys()
        {
            // Unloads each cached key on the thread pool. An error on one key is logged and the
            // rest are still attempted. Keys still loading are skipped by UnloadKey and stay
            // cached.
            await Task.Run(async () =>
            {
                try
                {
                    foreach (var key in _swExchanges.ValuesList)
                    {
                        // Continue teardown in the face of errors - don't want to leave remnant pieces
                        try
                        {
                            await UnloadKey(key.SWExchangeInfo.KeyDTO);
                        }
                        catch (Exception ex)
                        {
                            await _logger.Error(ex, nameof(UnloadAllKeys));
                        }
                    }
                }
                catch (Exception ex)
                {
                    await _logger.Error(ex, nameof(UnloadAllKeys));
                }
            });
        }

        public async Task UnloadKeys(List<ApiKeyDTO> keysToRemove)
        {
            // Keys are unloaded one after another, each awaited before the next.
            foreach (ApiKeyDTO key in keysToRemove)
            {
                await UnloadKey(key);
            }
        }

        public async Task UnloadKey(ApiKeyDTO key)
        {
            // A key that is not cached is a no-op. A key whose status counts as loading is left
            // alone with a warning. Otherwise the exchange is removed from the cache and from the
            // key's server mapping before it is disposed, so no lookup finds it once disposal
            // starts. A non-fatal progress item with isLoading false then announces the unload.
            if (_swExchanges.TryGetValue(key.UniqueId, out SWExchangeBase? swExchangeBase))
            {

                bool loading = await LogWarningIfAccountIsBusyLoading(key.AccountName, swExchangeBase.SWExchangeInfo.LoadingStatus);
                if (loading)
                {
                    return;
                }

                _swExchanges.TryRemove(key.UniqueId, out _);
                _keyServerConnections.TryRemove(key.UniqueId, out _);
                swExchangeBase.Dispose();
                RaiseSWExchangeLoadProgress(key, swExchangeBase, false, false);
            }
        }

        public async Task ReloadAll(bool afterSleep)
        {
            // WaitAsync(0) takes the lock only if it is free, so a second reload throws
            // SWException instead of queueing.
            if (!await _reloadSemaphore.WaitAsync(0))
            {
                throw new SWException("Reload in progress. Please wait for the running 'Reload All' operation to finish.");
            }

            try
            {
                // Progress goes out as InProgress, then CurrencyConverterInitialised, then
                // Finished. Any exception sends Error instead and is rethrown, and the semaphore
                // is released in finally.
                await _reloadProgressBuffer.Enqueue(new ReloadAllDTO(ReloadAllStatus.InProgress));
                await _logger.Warn(afterSleep ? "Reloading accounts after sleep." : "Reloading accounts.");
                // The key list is captured before unloading. Keys still loading are skipped by
                // UnloadKey, stay cached, and are then skipped again by LoadKey's cache check.
                List<ApiKeyDTO> apiKeysToReload = _swExchanges.Values.Select(a => a.SWExchangeInfo.KeyDTO).ToList();
                foreach (var k in apiKeysToReload)
                {
                    await UnloadKey(k);
                }

                await _logger.Info("Unloading Currency Converter.");
                if (_exchangeServicePackage == null) { throw new Exception("_exchangeServicePackage is null and should not be"); }
                // Teardown order: keys first, then the currency converter, then every Bob, so the
                // reloaded keys build fresh Bobs.
                _exchangeServicePackage.TheCurrencyConverter.Dispose();

                await _logger.Info("Unloading Bobs.");
                UnloadAllBobs();

                if (afterSleep)
                {
                    //Occasionally you can switch the computer back on, and the first few attempts at calling out to the internet all fail, its the wifi connection setting up I think.
                    // We will wait up to 10 seconds for the connection to come back online before trying to connect to the internet.
                    for (int i = 0; i < 100; i++)
                    {
                        // 100 checks spaced 100 ms apart give at most about 10 seconds of waiting.
                        // The reload continues even if the monitor never reports online.
                        await Task.Delay(100);
                        if (_onlineMonitor.OnlineAtLastCheck)
                        {
                            break;
                        }
                    }
                }

                // In ClientSide mode, reconnect all server connections (disposing old sockets)
                // before InitBackgroundAsync calls BuildAndSetSocket on each bob
                if (EngineStatics.ClientSide)
                {
                    await _logger.Info("Reconnecting server connections.");
                    await _serverConnectionManager!.ReconnectAll();
                }

                await _logger.Info("Setting up Currency Converter.");
                // The converter is re-initialised before any key loads. Its progress item is sent
                // only after Init completes.
                await _exchangeServicePackage.TheCurrencyConverter.Init();
                await _reloadProgressBuffer.Enqueue(new ReloadAllDTO(ReloadAllStatus.CurrencyConverterInitialised));
                await _logger.Info("Loading " + apiKeysToReload.Count.ToString() + " accounts.");
                await LoadKeys(apiKeysToReload);
                await _logger.Info("Finished reloading accounts.");
                await _reloadProgressBuffer.Enqueue(new ReloadAllDTO(ReloadAllStatus.Finished));
            }
            catch (Exception)
            {
                await _reloadProgressBuffer.Enqueue(new ReloadAllDTO(ReloadAllStatus.Error));
                throw;
            }
            finally
            {
                _reloadSemaphore.Release();
            }

        }

        public async Task<bool> LogWarningIfAccountIsBusyLoading(string accountName, SWExchangeLoadingStatus status)
        {
            // Initializing, Loading and Validating count as busy. Any other status returns false
            // without logging.
            var isLoading = status == SWExchangeLoadingStatus.Initializing
                            || status == SWExchangeLoadingStatus.Loading
                            || status == SWExchangeLoadingStatus.Validating;
            if (isLoading)
            {
                await _logger.Warn("Cannot unload key " + accountName + " as it is still in a loading state");
            }

            return isLoading;
        }
    }
}
