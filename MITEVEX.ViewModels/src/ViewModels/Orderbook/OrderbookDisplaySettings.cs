/*
 * Display settings; grouping applies only when positive and different from PriceStepSize.
 */
namespace MITEVEX.ViewModels.ViewModels.Orderbook;

internal sealed record OrderbookDisplaySettings(
    decimal? Grouping,
    decimal? PriceStepSize,
    int BuyDepth,
    int SellDepth);
