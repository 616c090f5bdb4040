/*
 * Describes one server status change with an optional message; its properties are init-only, and
 * Timestamp defaults to the UTC time of creation.
 */
using System;
using MITEVEX.Engine.NewDelhi;

namespace MITEVEX.Engine.Exchanges
{
    public class ServerConnectionEvent
    {
        public IServerConfig ServerConfig { get; init; } = null!;
        public ServerConnectionStatus Status { get; init; }
        public string? Message { get; init; }
        public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    }
}
