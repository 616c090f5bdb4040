/*
 * Simulated trend direction; Upwards is zero and so the default.
 */
namespace MITEVEX.Engine.Exchanges.SimExchange;
public enum SimulatedTrend
{
    Upwards,
    Sideways,
    Downwards
}
