/*
 * Bundles one server's configuration, request signer, HTTP requestor, optional socket guarded by a
 * single-holder semaphore, latency profile and connection state; IsHealthy is true only while
 * Status is Connected.
 */
using System;
using System.Threading;
using MITEVEX.Engine.Exchanges.ClientSide;
using MITEVEX.Engine.NewDelhi;

namespace MITEVEX.Engine.Exchanges
{
    public class ServerConnection : IDisposable
    {
        public IServerConfig Config { get; init; } = null!;
        public INewDelhiRequestSigner RequestSigner { get; init; } = null!;
        public NewDelhiHttpRequestor HttpRequestor { get; init; } = null!;
        public ClientSideBosSocket? BosSocket { get; internal set; }
        internal readonly SemaphoreSlim BosSocketSemaphore = new(1, 1);
        public ServerLatencyProfile LatencyProfile { get; } = new();

        public ServerConnectionStatus Status { get; internal set; }
        public string? LastError { get; internal set; }
        public DateTime ConnectedAt { get; internal set; }
        public DateTime LastHealthCheck { get; internal set; }
        public bool IsHealthy => Status == ServerConnectionStatus.Connected;

        private bool _disposed;

        public void Dispose()
        {
            // A repeat call returns at once; otherwise Status becomes Disconnected and the socket
            // and the semaphore are each disposed with exceptions swallowed, so a failure in the
            // first still lets the second run.
            if (_disposed) return;
            _disposed = true;
            Status = ServerConnectionStatus.Disconnected;
            try { BosSocket?.Dispose(); } catch { }
            try { BosSocketSemaphore.Dispose(); } catch { }
        }
    }
}
