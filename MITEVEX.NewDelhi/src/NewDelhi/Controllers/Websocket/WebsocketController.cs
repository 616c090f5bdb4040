/*
 * Upgrades GET requests on the ws route to a WebSocket and hands the accepted socket, with the
 * injected engine services, to an EngineSideWebSocket. That object listens until the client leaves
 * or the host begins stopping. Process-wide counters number each connection and track how many are
 * open. The opening and closing of each connection are logged, the closing with its duration and
 * close status. Non-WebSocket requests get 400, and exceptions are logged and answered with 500.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Diagnostics;
using System.Net;
using MITEVEX.Models;
using MITEVEX.Models.DTO.System;
using System.Threading.Tasks;
using MITEVEX.Models.Interfaces;
using System.Net.WebSockets;
using MITEVEX.Core.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Algos.Execution;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Algos.Bots;
using MITEVEX.Engine.NewDelhi;

namespace MITEVEX.NewDelhi.Controllers.Websocket
{
    [ApiController]
    public class WebsocketController : ControllerBase
    {
        private readonly ILogger _logger;
        private IBufferManager _bufferManager;
        private readonly SubWay _subWay;
        private readonly ExchangeServicePackage _exchangeServicePackage;
        private readonly AlgosServicePackage _algosServicePackage;
        private readonly ExecutionAlgoManager _executionAlgoManager;
        private readonly BotServicePackage _botsServicePackage;
        private readonly BotFather _botFather;
        /// <summary>
        /// Static, so the sequence number and active count are shared by every request's controller
        /// instance; they change only through Interlocked because connections open and close on
        /// concurrent threads.
        /// </summary>
        private static long _connectionCounter;
        private static int _activeConnections;

        public WebsocketController(ILogger logger, IBufferManager bufferManager, SubWay subWay, ExchangeServicePackage exchangeServicePackage, AlgosServicePackage algosServicePackage, ExecutionAlgoManager executionAlgoManager, BotServicePackage botsServicePackage, BotFather botFather)
        {
            _logger = logger;
            _bufferManager = bufferManager;
            _subWay = subWay;
            _exchangeServicePackage = exchangeServicePackage;
            _algosServicePackage = algosServicePackage;
            _executionAlgoManager = executionAlgoManager;
            _botsServicePackage = botsServicePackage;
            _botFather = botFather;
        }

        [HttpGet]
        [Route("ws")]
        public async Task<ActionResult> Get()
        {
            try
            {
                if (!HttpContext.WebSockets.IsWebSocketRequest)
                {
                    return BadRequest("Needs to be a websocket request.");
                }

                string remoteEndPoint = GetRemoteEndPoint();
                // Compression is on by default and turned off only in debug builds, as reported by
                // BuildConfigStatics.IsDebug.
                bool enabledCompression = true;
                if (BuildConfigStatics.IsDebug == true)
                {
                    enabledCompression = false;
                }


                using (var serverSocket = await HttpContext.WebSockets.AcceptWebSocketAsync())
                {
                    long connectionNumber = Interlocked.Increment(ref _connectionCounter);
                    int activeConnectionsAtOpen = Interlocked.Increment(ref _activeConnections);
                    Stopwatch connectionStopwatch = Stopwatch.StartNew();

                    await _logger.Info($"Websocket: Connection #{connectionNumber} opened from {remoteEndPoint}. Active connections: {activeConnectionsAtOpen}.");
                    try
                    {
                        using (EngineSideWebSocket engineSideSocket = new EngineSideWebSocket(serverSocket, enabledCompression, _logger, _bufferManager, _subWay, _exchangeServicePackage, _algosServicePackage, _executionAlgoManager, _botsServicePackage, _botFather))
                        {
                            // A socket that is not open after accepting is treated as an error;
                            // the finally still logs the close and decrements the count before the
                            // outer catch logs the exception.
                            if (serverSocket.State != WebSocketState.Open) { throw new Exception("Unable to open websocket"); }
                            // The host stopping ends the read loop, so Stop API need not wait for the client to leave.
                            await engineSideSocket.StartListening(HttpContext.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
                        }
                    }
                    finally
                    {
                        // Done in finally so the active count is decremented once for every
                        // increment, even when listening throws.
                        int activeConnectionsAtClose = Interlocked.Decrement(ref _activeConnections);
                        // CloseStatus is null when no close handshake happened, so the log shows
                        // None; a description, if present, is appended in parentheses.
                        string closeStatus = serverSocket.CloseStatus?.ToString() ?? "None";
                        if (!string.IsNullOrWhiteSpace(serverSocket.CloseStatusDescription))
                        {
                            closeStatus += $" ({serverSocket.CloseStatusDescription})";
                        }

                        // Elapsed is shown as days.hours:minutes:seconds, so 26 hours, 3 minutes
                        // and 4 seconds prints as 1.02:03:04.
                        await _logger.Info($"Websocket: Connection #{connectionNumber} from {remoteEndPoint} closed after {connectionStopwatch.Elapsed:d\\.hh\\:mm\\:ss}. Close status: {closeStatus}. Active connections: {activeConnectionsAtClose}.");
                    }

                    // The response was taken over by the WebSocket, so an empty result is
                    // returned.
                    return new EmptyResult();
                }

            }
            catch (Exception e)
            {
                await _logger.Error(e, "Get");
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Formats the client address with its port for logs, turning IPv4-mapped IPv6 addresses
        /// into plain IPv4 form, and returns "unknown address" when the connection has no remote
        /// address.
        /// </summary>
        private string GetRemoteEndPoint()
        {
            IPAddress? remoteIpAddress = HttpContext.Connection.RemoteIpAddress;
            if (remoteIpAddress == null)
            {
                return "unknown address";
            }

            if (remoteIpAddress.IsIPv4MappedToIPv6)
            {
                remoteIpAddress = remoteIpAddress.MapToIPv4();
            }

            return new IPEndPoint(remoteIpAddress, HttpContext.Connection.RemotePort).ToString();
        }
    }
}
