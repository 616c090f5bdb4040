using MITEVEX.Core.Utilities;
using MITEVEX.ViewModels.ViewModels.Orderbook.Infrastructure;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;

namespace MITEVEX.ViewModels.ViewModels.Orderbook;

using EngineOrderbookSnapshot = MITEVEX.Models.EngineModels.OrderBookSnapshot;

/// <summary>
/// Publishes order book input (market depth snapshots and display settings) through
/// a single-slot worker. At most one pending projection is retained. Bounded
/// coalescing limits repeated filtering, grouping, allocation, and observer
/// notification work for rapid update streams. No intermediate projection is
/// required to be applied. <see cref="PreparedOrderbookSnapshot.Version"/> increases
/// monotonically in preparation order. Call invalidation methods only from the order
/// collection owner thread, because they observe that collection directly.
/// </summary>
internal sealed class OrderbookSnapshotPublisher : IDisposable
{
    private readonly OrderSnapshotModel _orders;
    private readonly OrderbookPublication<OrderbookDisplaySettings, MarketDepth> _publication;
    private long _version;
    // Cache only decimal exponent (scale) changes. Ordinary price updates must
    // not rescan the depth to rediscover an unchanged scale.
    private int? _maxPriceDecimals;

    /// <summary>
    /// Initializes a publisher that prepares depth on
    /// <paramref name="preparationScheduler"/> and passes completed snapshots to
    /// <paramref name="apply"/> on <paramref name="uiScheduler"/>. If
    /// <paramref name="detectPriceDecimals"/> is true, discovers the maximum price
    /// precision during the first preparation with both bids and offers and reuses it
    /// afterwards.
    /// </summary>
    /// <remarks>
    /// Collection views remain bound to storage owned by the preparation worker and
    /// must be replaced atomically on the observer thread.
    /// </remarks>
    public OrderbookSnapshotPublisher(OrderSnapshotModel orders, OrderbookDisplaySettings settings, IScheduler preparationScheduler, IScheduler uiScheduler, Action<PreparedOrderbookSnapshot> apply, bool detectPriceDecimals = false)
    {
        _orders = orders;
        // The callbacks are: preparing the workspace, handing the prepared snapshot to apply, and
        // copying changed depth into the workspace.
        _publication = new OrderbookPublication<OrderbookDisplaySettings, MarketDepth>(
            settings,
            preparationScheduler,
            uiScheduler,
            (depth, options, workspace) =>
            {
                // Detection runs once, and only when both sides have levels. Until then, or when
                // it is disabled, zero decimals are published.
                if (detectPriceDecimals && _maxPriceDecimals is null && workspace.Bids.Count is not 0 && workspace.Offers.Count is not 0)
                {
                    _maxPriceDecimals = workspace.Bids.Concat(workspace.Offers).Select(x => NumberUtils.GetDecimals(x.Price)).Max();
                }
                var result = PrepareMarket(workspace, orders.PrepareSnapshot(), options, _maxPriceDecimals ?? 0);
                // The snapshot instance is reused, so only the version distinguishes successive
                // publications.
                result.Version = ++_version;
            },
            workspace => apply(workspace.Snapshot!),
            (depth, workspace) =>
            {
                // An unchanged source and revision keeps the copied and grouped lists, so grouping
                // is not repeated.
                if (!ReferenceEquals(workspace.Source, depth) || workspace.Revision != depth.Revision)
                {
                    Copy(depth.Bids, workspace.Bids);
                    Copy(depth.Offers, workspace.Offers);
                    workspace.Source = depth;
                    workspace.Revision = depth.Revision;
                    // Forces PrepareMarket to regroup the newly copied levels.
                    workspace.Prepared = false;
                }
            });
        // Detached in Dispose. The handler must stay the same method group for the removal to
        // match.
        orders.Changed += Invalidate;
    }

    /// <summary>
    /// Replaces owned order book storage with a full snapshot, then queues one depth
    /// publication.
    /// </summary>
    public void SetMarket(EngineOrderbookSnapshot snapshot) => _publication.SetMarket(snapshot);

    /// <summary>
    /// Applies display settings and queues one depth publication.
    /// </summary>
    public void SetSettings(OrderbookDisplaySettings settings)
    {
        _publication.SetSettings(settings);
    }

    /// <summary>
    /// Discards retained market depth. A later full snapshot starts a new session.
    /// </summary>
    public void ResetMarket()
    {
        _publication.ResetMarket();
    }

    /// <summary>
    /// Requests a fresh snapshot from the current order collections. Repeated
    /// requests are coalesced, permitting intermediate snapshots to be skipped.
    /// </summary>
    public void Invalidate()
    {
        _publication.Invalidate();
    }

    /// <summary>
    /// Stops listening for order changes and disposes the publication worker.
    /// </summary>
    public void Dispose()
    {
        _orders.Changed -= Invalidate;
        _publication.Dispose();
    }

    // Owned market storage and projections, reused between preparations.
    private sealed class MarketDepth
    {
        public OwnedOrderbookDepth? Source;
        public bool Prepared;
        public decimal? Grouping, PriceStepSize;
        public PreparedOrderbookSnapshot? Snapshot;

        public List<OrderbookItem> Bids { get; } = [];
        public List<OrderbookItem> Offers { get; } = [];
        public List<OrderbookItem> GroupedBids { get; } = [];
        public List<OrderbookItem> GroupedOffers { get; } = [];
        // Reusable aggregation state for explicit display grouping.
        public Dictionary<decimal, decimal> Quantities { get; } = [];
        public List<decimal> Prices { get; } = [];
        /// <summary>
        /// Together with a null Source, this makes the first preparation always copy.
        /// </summary>
        public long Revision = -1;
    }

    private static void Copy(List<OrderbookLevel> source, List<OrderbookItem> target)
    {
        target.EnsureCapacity(source.Count);
        // Resizes in place so the list's backing array is reused. Every slot is overwritten below.
        CollectionsMarshal.SetCount(target, source.Count);
        var input = CollectionsMarshal.AsSpan(source);
        var output = CollectionsMarshal.AsSpan(target);
        decimal running = 0;
        for (var i = 0; i < input.Length; i++)
        {
            ref var item = ref input[i];
            // A null price becomes 0. Total is cumulative including this level: sizes 2, 3, 5 give
            // totals 2, 5, 10.
            output[i] = new() { Price = item.Price ?? 0, Size = item.Size, Total = running += item.Size };
        }
    }

    private static PreparedOrderbookSnapshot PrepareMarket(MarketDepth market, OrderCollectionSnapshot orders, OrderbookDisplaySettings settings, int maxPriceDecimals)
    {
        decimal? spread = default, spreadInBasisPoints = default;
        // Index 0 is taken as the best level on each side. With either side empty, both spread
        // values stay null.
        if (market.Bids.Count != 0 && market.Offers.Count != 0)
        {
            var bestBid = market.Bids[0].Price;
            var bestOffer = market.Offers[0].Price;
            spread = bestOffer - bestBid;
            var mid = (bestBid + bestOffer) / 2;
            // Bid 99 and offer 101 give spread 2, mid 100 and 200 basis points. A zero mid yields
            // null instead of dividing by zero.
            spreadInBasisPoints = mid == 0 ? null : spread / mid * 10000M;
        }
        if (!market.Prepared || market.Grouping != settings.Grouping || market.PriceStepSize != settings.PriceStepSize)
        {
            Group(market.Bids, market.GroupedBids, market, settings, true);
            Group(market.Offers, market.GroupedOffers, market, settings, false);
            market.Grouping = settings.Grouping;
            market.PriceStepSize = settings.PriceStepSize;
            market.Prepared = true;
        }
        // Same condition as the early return in Group. When false, the grouped lists may be stale
        // and are not published.
        var group = settings.Grouping is > 0 && settings.Grouping != settings.PriceStepSize;
        // An empty offer side reports zero.
        var maxOfferSize = market.Offers.Count is 0 ? 0 : market.Offers[0].Size;
        for (var i = 1; i < market.Offers.Count; i++) maxOfferSize = Math.Max(maxOfferSize, market.Offers[i].Size);
        // Constructor arguments matter only on first creation. Every field is overwritten below.
        var result = market.Snapshot ??= new(orders, settings, market.Bids, market.Offers, default, default, 0, 0);
        result.Orders = orders;
        result.Settings = settings;
        result.Bids = group ? market.GroupedBids : market.Bids;
        result.Offers = group ? market.GroupedOffers : market.Offers;
        result.Spread = spread;
        result.SpreadInBasisPoints = spreadInBasisPoints;
        result.MaxPriceDecimals = maxPriceDecimals;
        result.MaxOfferSize = maxOfferSize;
        return result;
    }

    private static void Group(List<OrderbookItem> levels, List<OrderbookItem> result, MarketDepth workspace, OrderbookDisplaySettings settings, bool isBuy)
    {
        // When grouping is off, the grouped list keeps its previous contents.
        if (settings.Grouping is not > 0 || settings.Grouping == settings.PriceStepSize) return;
        result.Clear();
        var quantities = workspace.Quantities;
        var prices = workspace.Prices;
        quantities.Clear();
        prices.Clear();
        var step = settings.Grouping!.Value;
        foreach (var level in levels)
        {
            // Zero-size levels contribute nothing and would otherwise create empty buckets.
            if (level.Size == 0) continue;
            // Bids round down and offers round up, away from the opposite side. With step 0.5, a
            // price of 100.3 becomes 100.0 as a bid and 100.5 as an offer.
            var price = (isBuy ? Math.Floor(level.Price / step) : Math.Ceiling(level.Price / step)) * step;
            if (quantities.TryGetValue(price, out var existing)) quantities[price] = existing + level.Size;
            else
            {
                quantities.Add(price, level.Size);
                // Records first-seen order, so buckets keep the input level order. Dictionary
                // enumeration order is not relied on.
                prices.Add(price);
            }
        }
        decimal running = 0;
        foreach (var price in prices) result.Add(new() { Price = price, Size = quantities[price], Total = running += quantities[price] });
    }

    /// <summary>
    /// Minimum interval between publications, as defined by the publication worker.
    /// </summary>
    public static readonly TimeSpan MinimumPublicationInterval = OrderbookPublication<OrderbookDisplaySettings, MarketDepth>.MinimumPublicationInterval;
}
