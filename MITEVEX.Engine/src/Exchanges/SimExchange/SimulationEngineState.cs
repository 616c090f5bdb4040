/*
 * Simulation engine states; an unset value reads as Ready, member zero.
 */
namespace MITEVEX.Engine.Exchanges.SimExchange;
public enum SimulationEngineState
{
    Ready, Running, Stopped
}
