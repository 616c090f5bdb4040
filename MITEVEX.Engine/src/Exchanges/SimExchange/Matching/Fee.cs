namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;

/// <summary>
/// Fee rates as fractions of the traded notional: the maker pays MakerRate, the taker TakerRate.
/// A negative rate is a rebate.
/// </summary>
public record Fee(decimal MakerRate, decimal TakerRate)
{
    public decimal MakerFee(Price price, Quantity quantity) => price.Value * quantity.Value * MakerRate;
    public decimal TakerFee(Price price, Quantity quantity) => price.Value * quantity.Value * TakerRate;
}
