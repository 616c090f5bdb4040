/*
 * Four event names in the matching namespace, with the same names and order as
 * SimExchangeEventType.
 */
namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;
public enum EventType
{
    connect,
    subscribe,
    unsubscribe,
    update
}
