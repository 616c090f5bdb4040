/*
 * Holds one row's buy and sell figures as a mutable struct; every field is nullable so a missing
 * value stays distinct from zero.
 */
namespace MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;

internal struct QuantityRowSnapshot
{
    public decimal? BuyPrice;
    public decimal? SellPrice;
    public decimal? BuySlippage;
    public decimal? SellSlippage;
    public decimal? BuyWorstPrice;
    public decimal? SellWorstPrice;
    public decimal? Spread;
    public double? BuyDepth;
    public double? SellDepth;
}
