/*
 * Captures the chosen quantity row's worst prices and the book's best bid and offer for an order.
 * It lets the caller recheck before submitting that the view model is still active and its version
 * unchanged.
 */
namespace MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;

internal sealed class QuantityOrderbookTradeContext
{
    private readonly QuantityOrderbookDataViewModel _data;
    private readonly long _version;
    private readonly Func<long> _currentVersion;

    public decimal Quantity { get; }
    public decimal? BuyWorstPrice { get; }
    public decimal? SellWorstPrice { get; }
    public decimal? BestBid { get; }
    public decimal? BestOffer { get; }

    public QuantityOrderbookTradeContext(
        QuantityOrderbookDataViewModel data,
        QuantityOrderbookViewModelItem row,
        long version,
        Func<long> currentVersion)
    {
        // The row must still be in the current list and have a positive quantity.
        if (!data.IsActive || !data.OrderbookViewModelItems.Contains(row) || row.Quantity <= 0)
            throw new InvalidOperationException("Please select a current quantity orderbook row.");

        _data = data;
        _version = version;
        _currentVersion = currentVersion;
        Quantity = row.Quantity;
        BuyWorstPrice = row.BuyWorstPrice;
        SellWorstPrice = row.SellWorstPrice;
        BestBid = data.BestBid;
        BestOffer = data.BestOffer;
        // Checked once here so a context is never built from a selection that has already changed.
        EnsureCurrent();
    }

    public void EnsureCurrent()
    {
        if (_version != _currentVersion() || !_data.IsActive)
            throw new InvalidOperationException("The quantity orderbook selection changed before the order was submitted.");
    }
}
