/*
 * Public Bybit socket topics, named in the exact casing that ToString yields.
 */
namespace MITEVEX.Engine.Exchanges.Bybit;

public enum Bybit_Public_Socket_Topics
{
    orderbook, 
    publicTrade, 
    tickers,
    kline
}
