/*
 * Order kinds for the quantity orderbook: market, limit or algo template.
 */
namespace MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;

public enum QuantityOrderbookOrderKind
{
    Market,
    Limit,
    AlgoTemplate
}
