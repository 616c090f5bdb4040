/*
 * Keeps one connection per configured server, keyed by NewDelhiId and REST base URL, and picks
 * which connection should carry each exchange's requests. GetOrCreateConnection builds connections
 * one key at a time: it obtains a request signer, then initializes and verifies an HTTP requestor,
 * and stores the result in place of any older entry, which it disposes. Once
 * ConnectToAllConfiguredServers has tried every server, a background loop measures latency every
 * 30 seconds and moves each connection between Connected, Degraded and Error by counting
 * consecutive failures. Status changes go to registered callbacks, and routing reads the health
 * flag and latency profile that the loop keeps current.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.ClientSide;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System.Collections.Concurrent;
using System.Diagnostics;


namespace MITEVEX.Engine.Exchanges
{
    public class ServerConnectionManager : IDisposable
    {
        private readonly ILogger _logger;
        private readonly PrivateRestLogger _privateRestLogger;
        private readonly ExchangeServicePackage _exchangeServicePackage;
        private readonly SWFunnel _swFunnel;
        private readonly RoutingPreferences _routingPreferences;
        private readonly TimeProvider _timeProvider;

        /// <summary>
        /// Live connections keyed by GetConnectionKey. An entry is replaced only after its
        /// replacement has connected successfully, so a failed rebuild leaves the old, unhealthy
        /// entry in place.
        /// </summary>
        private readonly SWConcDictionary<string, ServerConnection> _connections = new();

        private readonly SemaphoreSlim _masterSemaphore = new(1, 1);
        /// <summary>
        /// One single-slot semaphore per connection key, created on first use and kept until
        /// Dispose. Builds for different servers can run at the same time, but two builds for the
        /// same key cannot.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _perServerSemaphores = new();

        private CancellationTokenSource? _healthCheckCts;
        private Task? _healthCheckTask;
        /// <summary>
        /// Guards starting the loop and disposal, so a loop cannot be started after Dispose has
        /// run.
        /// </summary>
        private readonly object _healthCheckLock = new();
        private const int HealthCheckIntervalSeconds = 30;
        private const int HealthCheckTimeoutMs = 10000;
        /// <summary>
        /// Failure thresholds count consecutive failed checks per key. At 30 seconds per round,
        /// Degraded comes after about one minute of failures and Error after about two and a half
        /// minutes.
        /// </summary>
        private const int MaxConsecutiveFailuresBeforeDegraded = 2;
        private const int MaxConsecutiveFailuresBeforeError = 5;

        private bool _disposed;
        private readonly ConcurrentHashSet<Func<ServerConnectionEvent, Task>> _connectionEventSubscribers = new();

        /// <summary>
        /// Public entry point that uses the system clock. The internal overload accepts any
        /// TimeProvider, which is what the health loop's delay waits on.
        /// </summary>
        public ServerConnectionManager(
            ILogger logger,
            PrivateRestLogger privateRestLogger,
            ExchangeServicePackage exchangeServicePackage,
            SWFunnel swFunnel,
            RoutingPreferences? routingPreferences = null)
            : this(logger, privateRestLogger, exchangeServicePackage, swFunnel, routingPreferences, TimeProvider.System) { }

        internal ServerConnectionManager(
            ILogger logger,
            PrivateRestLogger privateRestLogger,
            ExchangeServicePackage exchangeServicePackage,
            SWFunnel swFunnel,
            RoutingPreferences? routingPreferences,
            TimeProvider timeProvider)
        {
            _logger = logger;
            _privateRestLogger = privateRestLogger;
            _exchangeServicePackage = exchangeServicePackage;
            _swFunnel = swFunnel;
            // A null preference falls back to a default RoutingPreferences instance, so routing
            // code never checks it for null.
            _routingPreferences = routingPreferences ?? new RoutingPreferences();
            _timeProvider = timeProvider;
        }

        public async Task ConnectToAllConfiguredServers()
        {
            List<Task> tasks = new();

            // Every configured server is attempted in parallel. Each attempt goes through
            // GetOrCreateConnection, so servers that are already connected and healthy are reused
            // rather than rebuilt.
            foreach (IServerConfig config in ServerConfiguration.ServerConfigs)
            {
                tasks.Add(GetOrCreateConnection(config));
            }

            // The health loop starts only after every connection attempt has finished. If any
            // attempt throws, the loop is still started and WhenAll's exception is rethrown.
            try
            {
                await Task.WhenAll(tasks);
            }
            finally
            {
                StartHealthCheckLoop();
            }
        }

        public async Task<ServerConnection> GetOrCreateConnection(IServerConfig serverConfig)
        {
            string key = GetConnectionKey(serverConfig);

            // Fast path without the lock: a healthy cached connection is returned at once. An
            // unhealthy or missing one falls through to a rebuild.
            if (_connections.TryGetValue(key, out ServerConnection? existing) && existing.IsHealthy)
            {
                return existing;
            }

            SemaphoreSlim serverSemaphore = GetOrCreateServerSemaphore(key);
            await serverSemaphore.WaitAsync();
            try
            {
                // Checked again under the semaphore. A caller that waited while another caller
                // built this connection gets that caller's result instead of building a second
                // one.
                if (_connections.TryGetValue(key, out existing) && existing.IsHealthy)
                {
                    return existing;
                }

                ServerConnection newConnection = await CreateConnection(serverConfig);
                // Any connection still stored under the key, usually the unhealthy one that
                // triggered the rebuild, is disposed before it is overwritten.
                if (_connections.TryGetValue(key, out ServerConnection? oldConnection) && oldConnection != newConnection)
                {
                    oldConnection.Dispose();
                }
                _connections[key] = newConnection;
                return newConnection;
            }
            catch (Exception ex)
            {
                await _logger.Error($"Failed to establish connection to server {serverConfig.FriendlyName} ({serverConfig.BaseAddress}): {ex.Message}", nameof(GetOrCreateConnection));
                await RaiseConnectionEvent(new ServerConnectionEvent
                {
                    ServerConfig = serverConfig,
                    Status = ServerConnectionStatus.Error,
                    Message = ex.Message,
                });
                throw;
            }
            finally
            {
                serverSemaphore.Release();
            }
        }

        private async Task<ServerConnection> CreateConnection(IServerConfig serverConfig)
        {
            await _logger.Info($"Establishing connection to server: {serverConfig.FriendlyName} ({serverConfig.BaseAddress})");

            // The signer is prepared first because both the requestor and any socket created later
            // by GetBosSocket sign their requests with it.
            INewDelhiRequestSigner signer = await _exchangeServicePackage.NewDelhiConnectionAuthenticator.PrepareAsync(serverConfig);
            NewDelhiHttpRequestor httpRequestor = new(_privateRestLogger, _exchangeServicePackage, serverConfig, signer);

            try
            {
                await httpRequestor.Init();
                await httpRequestor.VerifyConnection();
            }
            catch
            {
                httpRequestor.Dispose();
                throw;
            }

            ServerConnection connection = new()
            {
                Config = serverConfig,
                RequestSigner = signer,
                HttpRequestor = httpRequestor,
                Status = ServerConnectionStatus.Connected,
                ConnectedAt = DateTime.UtcNow,
                LastHealthCheck = DateTime.UtcNow,
            };

            // The Connected event is raised before the connection is stored in the dictionary,
            // which only happens once this method returns.
            await RaiseConnectionEvent(new ServerConnectionEvent
            {
                ServerConfig = serverConfig,
                Status = ServerConnectionStatus.Connected,
                Message = "Connected successfully.",
            });

            await _logger.Info($"Connection established to server: {serverConfig.FriendlyName}.");
            return connection;
        }

        public async Task DisconnectServer(string friendlyNameOrKey)
        {
            // Matches the text against connection keys without regard to case, either as the whole
            // key or as any substring of it. Only the first key the enumeration yields is
            // disconnected.
            string? key = _connections.Keys.FirstOrDefault(k =>
                k.Equals(friendlyNameOrKey, StringComparison.OrdinalIgnoreCase) ||
                k.Contains(friendlyNameOrKey, StringComparison.OrdinalIgnoreCase));

            if (key is null)
            {
                await _logger.Warn($"Cannot disconnect server '{friendlyNameOrKey}': not found.");
                return;
            }

            // TryRemove can still fail if another caller removed the key after it was found. In
            // that case the method does nothing, and only the caller that actually removed the
            // entry raises the event and disposes it.
            if (_connections.TryRemove(key, out ServerConnection? connection))
            {
                await _logger.Info($"Disconnecting from server: {connection.Config.FriendlyName}");
                await RaiseConnectionEvent(new ServerConnectionEvent
                {
                    ServerConfig = connection.Config,
                    Status = ServerConnectionStatus.Disconnected,
                    Message = "Disconnected by user request",
                });
                connection.Dispose();
            }
        }

        public async Task DisconnectAll()
        {
            // The keys are copied into a list before removal begins. Unlike DisconnectServer, this
            // raises no Disconnected events.
            List<string> keys = _connections.Keys.ToList();
            foreach (string key in keys)
            {
                if (_connections.TryRemove(key, out ServerConnection? connection))
                {
                    connection.Dispose();
                }
            }

            await _logger.Info("All server connections closed.");
        }

        /// <summary>
        /// Creates the connection's socket lazily, with a double check around the connection's own
        /// semaphore. Concurrent first callers all receive the same instance, and later callers
        /// skip the lock entirely.
        /// </summary>
        public async Task<ClientSideBosSocket> GetBosSocket(ServerConnection connection)
        {
            if (connection.BosSocket is not null)
            {
                return connection.BosSocket;
            }

            await connection.BosSocketSemaphore.WaitAsync();
            try
            {
                if (connection.BosSocket is not null)
                {
                    return connection.BosSocket;
                }

                connection.BosSocket = new ClientSideBosSocket(_exchangeServicePackage, _swFunnel, connection.Config, connection.RequestSigner);
                return connection.BosSocket;
            }
            finally
            {
                connection.BosSocketSemaphore.Release();
            }
        }

        public ServerConnection GetBestServerForExchange(ExchangeName exchange)
        {
            // An override applies only while its target connection exists and is healthy.
            // Otherwise a warning is logged and the automatic selection below is used.
            if (_routingPreferences.ExchangeServerOverrides.TryGetValue(exchange, out string? overrideFriendlyName))
            {
                ServerConnection? overrideConnection = FindConnectionByFriendlyName(overrideFriendlyName);
                if (overrideConnection is not null && overrideConnection.IsHealthy)
                {
                    return overrideConnection;
                }

                _logger.Warn(
                    $"Routing override for {exchange} targets server '{overrideFriendlyName}' which is not healthy. " +
                    $"Falling back to automatic routing."
                ).Wait();
            }

            List<ServerConnection> candidates = _connections.Values.Where(c => c.IsHealthy).ToList();

            // With no healthy connection, unhealthy ones are still offered rather than failing. An
            // exception is thrown only when there are no connections at all.
            if (candidates.Count == 0)
            {
                candidates = _connections.Values.ToList();
                if (candidates.Count == 0)
                {
                    throw new Exception($"No server connections available to route {exchange} requests.");
                }
            }

            if (candidates.Count == 1)
            {
                return candidates[0];
            }

            if (_routingPreferences.UseLatencyBasedRouting)
            {
                // Chooses the candidate with the lowest total latency for this exchange. OrderBy
                // is stable, so when latencies tie, the earlier connection in enumeration order
                // wins.
                return candidates.OrderBy(c => c.LatencyProfile.GetTotalLatency(exchange)).First();
            }

            return candidates.First();
        }

        /// <summary>
        /// Prefers a healthy connection but will return an unhealthy one. It throws only when no
        /// connections exist.
        /// </summary>
        public ServerConnection GetAnyHealthyConnection()
        {
            var healthy = _connections.Values.FirstOrDefault(c => c.IsHealthy);
            if (healthy is not null) return healthy;

            var anyConnection = _connections.Values.FirstOrDefault();
            if (anyConnection is not null) return anyConnection;

            throw new Exception("No server connections available.");
        }

        public List<ServerConnection> GetAllHealthyServers()
        {
            return _connections.Values.Where(c => c.IsHealthy).ToList();
        }

        public ServerConnection? FindConnectionByFriendlyName(string friendlyName)
        {
            return _connections.Values.FirstOrDefault(c =>
                c.Config.FriendlyName.Equals(friendlyName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Compares base addresses with ordinal, case-sensitive equality, so two spellings of the
        /// same address do not match.
        /// </summary>
        public bool FindConnectionByAddress(string baseAddress, out ServerConnection? serverConnection)
        {
            serverConnection = _connections.Values.FirstOrDefault(c => c.Config.BaseAddress == baseAddress);
            return serverConnection is not null;
        }

        public List<ServerConnectionStatusDTO> GetConnectionStatuses()
        {
            // IpAddress holds the host part of the base address, without scheme, port or path. new
            // Uri throws if a stored base address is not an absolute URI.
            return _connections.Values.Select(c => new ServerConnectionStatusDTO
            {
                FriendlyName = c.Config.FriendlyName,
                IpAddress = new Uri(c.Config.BaseAddress).Host,
                Status = c.Status,
                ClientToServerRttMs = c.LatencyProfile.ClientToServerRttMs,
                ConnectedAt = c.ConnectedAt,
                LastHealthCheck = c.LastHealthCheck,
                LastError = c.LastError,
            }).ToList();
        }

        private void StartHealthCheckLoop()
        {
            lock (_healthCheckLock)
            {
                // Does nothing after Dispose, or while a previous loop task is still running, so
                // repeated ConnectToAllConfiguredServers calls do not stack loops.
                if (_disposed || (_healthCheckTask is not null && !_healthCheckTask.IsCompleted))
                {
                    return;
                }

                // A loop that has finished leaves its token source behind, and that source is
                // disposed before a fresh one is created for the new loop.
                _healthCheckCts?.Dispose();
                _healthCheckCts = new CancellationTokenSource();
                CancellationToken token = _healthCheckCts.Token;
                _healthCheckTask = Task.Run(() => HealthCheckLoop(token));
            }
        }

        private async Task HealthCheckLoop(CancellationToken ct)
        {
            // Failure counts live only for the lifetime of this loop and are keyed by connection
            // key. A connection rebuilt under the same key therefore keeps its previous count
            // until its next successful check.
            ConcurrentDictionary<string, int> consecutiveFailures = new();

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The first check runs one interval after the loop starts, not immediately.
                    // Cancelling during the wait ends the loop cleanly.
                    await Task.Delay(TimeSpan.FromSeconds(HealthCheckIntervalSeconds), _timeProvider, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Each round works on a snapshot of the connections and checks them all in
                // parallel. Connections added or removed mid-round are picked up on the next
                // round.
                await Task.WhenAll(_connections.Values.ToList().Select(async conn =>
                {
                    string key = GetConnectionKey(conn.Config);
                    try
                    {
                        await PerformHealthCheck(conn);
                        consecutiveFailures[key] = 0;

                        // Any successful check resets the count and, if the connection was
                        // Degraded or Error, restores it to Connected, clears LastError and raises
                        // a Recovered event.
                        if (conn.Status != ServerConnectionStatus.Connected)
                        {
                            conn.Status = ServerConnectionStatus.Connected;
                            conn.LastError = null;
                            await _logger.Info($"Server {conn.Config.FriendlyName} recovered to healthy state.");
                            await RaiseConnectionEvent(new ServerConnectionEvent
                            {
                                ServerConfig = conn.Config,
                                Status = ServerConnectionStatus.Connected,
                                Message = "Recovered",
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        int failures = consecutiveFailures.AddOrUpdate(key, 1, (_, v) => v + 1);
                        conn.LastError = ex.Message;

                        // Checked in this order: failure 1 changes nothing. Failure 2 moves
                        // Connected to Degraded. Failures 3 and 4 stay Degraded, because the
                        // Degraded branch needs Connected. Failure 5 moves to Error. Failure 6 and
                        // later raise nothing more, because the status is already Error.
                        if (failures >= MaxConsecutiveFailuresBeforeError && conn.Status != ServerConnectionStatus.Error)
                        {
                            conn.Status = ServerConnectionStatus.Error;
                            await _logger.Error($"Server {conn.Config.FriendlyName} marked as Error after {failures} consecutive health check failures: {ex.Message}", nameof(HealthCheckLoop));
                            await RaiseConnectionEvent(new ServerConnectionEvent
                            {
                                ServerConfig = conn.Config,
                                Status = ServerConnectionStatus.Error,
                                Message = $"Health check failed {failures} times: {ex.Message}",
                            });
                        }
                        else if (failures >= MaxConsecutiveFailuresBeforeDegraded && conn.Status == ServerConnectionStatus.Connected)
                        {
                            conn.Status = ServerConnectionStatus.Degraded;
                            await _logger.Warn($"Server {conn.Config.FriendlyName} marked as Degraded after {failures} consecutive health check failures.");
                            await RaiseConnectionEvent(new ServerConnectionEvent
                            {
                                ServerConfig = conn.Config,
                                Status = ServerConnectionStatus.Degraded,
                                Message = $"Health check failed {failures} times: {ex.Message}",
                            });
                        }
                    }
                })).WithAggregatedExceptions();
            }
        }

        private async Task PerformHealthCheck(ServerConnection connection)
        {
            // The check timestamp is set before measuring, so LastHealthCheck records attempts as
            // well as successes.
            connection.LastHealthCheck = DateTime.UtcNow;
            await MeasureLatency(connection);
        }

        private async Task MeasureLatency(ServerConnection connection)
        {
            // The round trip is timed around the whole latency request, so the figure includes the
            // server's time spent building its reply, not only network transit.
            Stopwatch sw = Stopwatch.StartNew();
            List<RttStats>? exchangeLatencies = await connection.HttpRequestor.GetExchangeLatencies();
            sw.Stop();
            connection.LatencyProfile.ClientToServerRttMs = sw.Elapsed.TotalMilliseconds;

            // A null reply still updates the client-to-server round trip but leaves every
            // per-exchange latency at its previous value.
            if (exchangeLatencies is not null)
            {
                foreach (RttStats stats in exchangeLatencies)
                {
                    connection.LatencyProfile.UpdateExchangeLatency(stats.ExchangeName, stats.P50Ms);
                }
            }
        }

        /// <summary>
        /// Returns false if this same delegate is already registered. Equal delegates, meaning the
        /// same method on the same target, count as duplicates.
        /// </summary>
        public bool SubscribeToConnectionEvents(Func<ServerConnectionEvent, Task> callback)
        {
            return _connectionEventSubscribers.Add(callback);
        }

        public bool UnsubscribeFromConnectionEvents(Func<ServerConnectionEvent, Task> callback)
        {
            return _connectionEventSubscribers.TryRemove(callback);
        }

        private async Task RaiseConnectionEvent(ServerConnectionEvent evt)
        {
            // Subscribers are awaited one at a time. A subscriber that throws is logged and
            // skipped, so it cannot stop later subscribers or the caller's state change.
            foreach (Func<ServerConnectionEvent, Task> subscriber in _connectionEventSubscribers)
            {
                try
                {
                    await subscriber(evt);
                }
                catch (Exception ex)
                {
                    await _logger.Error($"Error in connection event subscriber: {ex.Message}", nameof(RaiseConnectionEvent));
                }
            }
        }

        public async Task<bool> TryReconnect(string friendlyName)
        {
            ServerConnection? existing = FindConnectionByFriendlyName(friendlyName);
            if (existing is null)
            {
                await _logger.Warn($"Cannot reconnect to '{friendlyName}': no previous connection found.");
                return false;
            }

            // A healthy server counts as a success without being touched.
            if (existing.IsHealthy)
            {
                await _logger.Info($"Server '{friendlyName}' is already healthy, no reconnection needed.");
                return true;
            }

            try
            {
                await _logger.Info($"Attempting to reconnect to server: {friendlyName}");
                IServerConfig config = existing.Config;
                string key = GetConnectionKey(config);
                // The old entry is removed and disposed before the rebuild. If the rebuild fails,
                // no entry remains under this name, so later TryReconnect calls for it return
                // false.
                if (_connections.TryRemove(key, out ServerConnection? oldConnection))
                {
                    oldConnection.Dispose();
                }
                await GetOrCreateConnection(config);
                return true;
            }
            catch (Exception ex)
            {
                await _logger.Error($"Reconnection to '{friendlyName}' failed: {ex.Message}", nameof(TryReconnect));
                return false;
            }
        }

        public async Task ReconnectUnhealthy()
        {
            // The configurations are captured up front. Each TryReconnect then looks the server up
            // by friendly name and runs in parallel with the others.
            List<IServerConfig> unhealthy = _connections.Values.Where(c => !c.IsHealthy).Select(c => c.Config).ToList();
            if (unhealthy.Count == 0)
            {
                await _logger.Info("All servers are healthy, no reconnection needed.");
                return;
            }

            await _logger.Info($"Reconnecting {unhealthy.Count} unhealthy server(s)...");
            await Task.WhenAll(unhealthy.Select(config => TryReconnect(config.FriendlyName))).WithAggregatedExceptions();
        }

        public async Task ReconnectAll()
        {
            await _logger.Info("Performing full reconnection of all servers.");
            // The configurations are captured before DisconnectAll empties the dictionary. Only
            // servers that had a connection are rebuilt, not everything listed in
            // ServerConfiguration.
            List<IServerConfig> configs = _connections.Values.Select(c => c.Config).ToList();
            await DisconnectAll();
            // Servers are rebuilt one after another. A failure is logged and the loop moves on, so
            // one bad server does not stop the others.
            foreach (IServerConfig config in configs)
            {
                try
                {
                    await GetOrCreateConnection(config);
                }
                catch (Exception ex)
                {
                    await _logger.Error($"Failed to reconnect to {config.FriendlyName}: {ex.Message}", nameof(ReconnectAll));
                }
            }
            await _logger.Info("Full reconnection complete.");
        }

        /// <summary>
        /// Joins NewDelhiId and the REST base URL with a pipe, so the same id reached through two
        /// different URLs yields two separate connections.
        /// </summary>
        private string GetConnectionKey(IServerConfig config)
        {
            return $"{config.NewDelhiId}|{NewDelhiStatics.GetApiRestBaseUrl(config)}";
        }

        private SemaphoreSlim GetOrCreateServerSemaphore(string key)
        {
            return _perServerSemaphores.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        }

        public IReadOnlyCollection<ServerConnection> GetAllConnections()
        {
            return _connections.Values.ToList().AsReadOnly();
        }

        /// <summary>
        /// Counted from a fresh enumeration on each read, so the value can change between two
        /// reads.
        /// </summary>
        public int ConnectedServerCount => _connections.Values.Count(c => c.IsHealthy);

        public int TotalServerCount => _connections.Count;

        public void Dispose()
        {
            // Setting the flag under the same lock as StartHealthCheckLoop prevents a new loop
            // from starting afterwards. Cancelling the token ends the loop at its next delay or
            // condition check; Dispose does not wait for it.
            lock (_healthCheckLock)
            {
                if (_disposed) return;
                _disposed = true;
                _healthCheckCts?.Cancel();
                _healthCheckCts?.Dispose();
            }

            // Connections are disposed but not removed one by one, and no Disconnected events are
            // raised.
            foreach (ServerConnection connection in _connections.Values)
            {
                connection.Dispose();
            }
            _connections.Clear();

            foreach (SemaphoreSlim semaphore in _perServerSemaphores.Values)
            {
                semaphore.Dispose();
            }
            _perServerSemaphores.Clear();
            _masterSemaphore.Dispose();
        }
    }

    /// <summary>
    /// Snapshot of one connection's state, produced by GetConnectionStatuses for reporting.
    /// </summary>
    public class ServerConnectionStatusDTO
    {
        public string FriendlyName { get; set; }
        public string IpAddress { get; set; }
        public ServerConnectionStatus Status { get; set; }
        /// <summary>
        /// Round-trip time in milliseconds from the most recent latency measurement.
        /// </summary>
        public double ClientToServerRttMs { get; set; }
        public DateTime ConnectedAt { get; set; }
        public DateTime LastHealthCheck { get; set; }
        public string? LastError { get; set; }
    }
}
