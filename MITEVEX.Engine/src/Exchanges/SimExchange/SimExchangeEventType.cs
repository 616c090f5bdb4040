/*
 * Simulated exchange socket event kinds; connect is zero and so the default.
 */
namespace MITEVEX.Engine.Exchanges.SimExchange;

public enum SimExchangeEventType
{
    connect,
    subscribe,
    unsubscribe,
    update
}
