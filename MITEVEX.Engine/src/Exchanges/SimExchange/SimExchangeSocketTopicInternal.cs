/*
 * Internal simulated exchange socket topics, lowercase as ToString yields them.
 */
namespace MITEVEX.Engine.Exchanges.SimExchange;

public enum SimExchangeSocketTopicInternal
{
    orders, 
    bbo, 
    price,
    book,
    trades,
    candles
}
