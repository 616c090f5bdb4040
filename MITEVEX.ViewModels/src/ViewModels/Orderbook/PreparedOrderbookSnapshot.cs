namespace MITEVEX.ViewModels.ViewModels.Orderbook;

/// <summary>
/// A depth projection whose contained collections are reusable storage.
/// Query it synchronously or copy its aggregate fields before the next snapshot.
/// </summary>
internal sealed record PreparedOrderbookSnapshot(
    OrderCollectionSnapshot Orders,
    OrderbookDisplaySettings Settings,
    IReadOnlyList<OrderbookItem> Bids,
    IReadOnlyList<OrderbookItem> Offers,
    decimal? Spread,
    decimal? SpreadInBasisPoints,
    int MaxPriceDecimals,
    decimal MaxOfferSize)
{
    /// <summary>
    /// Setters are internal because the publisher overwrites one reused instance on each
    /// preparation instead of allocating a new record.
    /// </summary>
    public OrderCollectionSnapshot Orders { get; internal set; } = Orders;

    public OrderbookDisplaySettings Settings { get; internal set; } = Settings;

    /// <summary>
    /// Bids and Offers refer to either the raw or the grouped lists, depending on the active
    /// grouping.
    /// </summary>
    public IReadOnlyList<OrderbookItem> Bids { get; internal set; } = Bids;

    public IReadOnlyList<OrderbookItem> Offers { get; internal set; } = Offers;

    public decimal? Spread { get; internal set; } = Spread;

    public decimal? SpreadInBasisPoints { get; internal set; } = SpreadInBasisPoints;

    public int MaxPriceDecimals { get; internal set; } = MaxPriceDecimals;

    public decimal MaxOfferSize { get; internal set; } = MaxOfferSize;

    /// <summary>
    /// Gets this publisher's monotonically increasing version number.
    /// </summary>
    public long Version { get; internal set; }
}
