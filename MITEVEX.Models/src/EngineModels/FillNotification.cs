/*
 * Describes one fill of an order on an exchange: the order and composite ids, the symbol in both
 * forms, side, filled quantity and its unit.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels;

public class FillNotification
{
    public ExchangeName ExchangeName { get; set; }
    public string OrderId { get; set; }
    public string CompositeId { get; set; }
    public string SymbolExchange { get; set; }
    public string SymbolSW { get; set; }
    public BuySell BuySell { get; set; }
    public decimal FilledQuantity { get; set; }
    public string QuantityExchangeUnit { get; set; }

    /// <summary>
    /// Prints the absolute quantity, so a negative FilledQuantity still reads as a positive amount
    /// after the BuySell value.
    /// </summary>
    public override string ToString()
    { return BuySell.ToString() + " " +Math.Abs(FilledQuantity) + " " + QuantityExchangeUnit + " of " + SymbolExchange + " on " + ExchangeName.ToString() ; }
}
