/*
 * Simulated throughput setting; Low is zero and the default value.
 */
namespace MITEVEX.Engine.Exchanges.SimExchange;
public enum SimulatedThroughput
{
    Low, Medium, High
}
