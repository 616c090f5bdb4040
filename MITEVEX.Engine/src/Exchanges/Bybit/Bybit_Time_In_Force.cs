/*
 * Bybit time-in-force choices; GTC is zero, so an unset field means GTC.
 */
namespace MITEVEX.Engine.Exchanges.Bybit.Request;

public enum Bybit_Time_In_Force
{
    GTC, 
    IOC, 
    FOK, 
    PostOnly
}
