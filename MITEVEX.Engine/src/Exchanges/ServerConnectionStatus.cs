/*
 * Connection states for an exchange server link; Connecting is the default.
 */
namespace MITEVEX.Engine.Exchanges;

public enum ServerConnectionStatus
{
    Connecting, Connected, Degraded, Disconnected, Error
}
