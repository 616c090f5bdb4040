/*
 * Bybit order side; Buy is member zero and so the default.
 */
namespace MITEVEX.Engine.Exchanges.Bybit.Response;

public enum Bybit_Side
{
    Buy,
    Sell
}
