/*
 * Simulated volatility setting; Low is zero and the default.
 */
namespace MITEVEX.Engine.Exchanges.SimExchange;
public enum SimulatedVolatility
{
    Low, Medium, High
}
