/*
 * Keeps its own copy of an order book's bid and offer levels and identity fields, with a revision
 * so work can be skipped when nothing changed. Update pulls a feed snapshot in and bumps Revision
 * only on a real change. CopyTo clones into another instance and records which source and revision
 * the copy came from.
 */
using System.Runtime.InteropServices;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Orderbook.Infrastructure;

internal readonly record struct OrderbookLevel(decimal? Price, decimal Size);

/// <summary>
/// Depth levels copied by value out of the held feed snapshot, without any unit conversion.
/// </summary>
internal sealed class OwnedOrderbookDepth
{
    public List<OrderbookLevel> Bids { get; } = [];
    public List<OrderbookLevel> Offers { get; } = [];

    private OwnedOrderbookDepth? _source;
    private long _sourceRevision;

    public ExchangeName ExchangeName { get; private set; }
    public ExchangeSite ExchangeSite { get; private set; }
    public string SymbolSW { get; private set; }
    public string SymbolExchange { get; private set; }
    public CurrencyType CurrencyType { get; private set; }
    public DateTime DateTimeUTC { get; private set; }
    public long Revision { get; private set; }

    /// <summary>
    /// The non-short-circuiting | makes both Copy calls run, so bids and offers are always both
    /// refreshed. Revision == 0 forces the first call to report a change. DateTimeUTC is stored but
    /// never counts as a change.
    /// </summary>
    public bool Update(OrderBookSnapshot snapshot)
    {
        var changed = Copy(snapshot.Bids, Bids) | Copy(snapshot.Offers, Offers) |
            Revision == 0 ||
            ExchangeName != snapshot.ExchangeName ||
            ExchangeSite != snapshot.ExchangeSite ||
            SymbolSW != snapshot.SymbolSW ||
            SymbolExchange != snapshot.SymbolExchange ||
            CurrencyType != snapshot.CurrencyType;
        ExchangeName = snapshot.ExchangeName;
        ExchangeSite = snapshot.ExchangeSite;
        SymbolSW = snapshot.SymbolSW;
        SymbolExchange = snapshot.SymbolExchange;
        CurrencyType = snapshot.CurrencyType;
        DateTimeUTC = snapshot.DateTimeUTC;

        if (changed)
            Revision++;
        return changed;
    }

    public void CopyTo(OwnedOrderbookDepth target)
    {
        // Skips the copy when the target already holds this source at this revision.
        if (ReferenceEquals(target._source, this) && target._sourceRevision == Revision)
            return;

        target.Bids.Clear();
        target.Bids.AddRange(Bids);
        target.Offers.Clear();
        target.Offers.AddRange(Offers);
        target.ExchangeName = ExchangeName;
        target.ExchangeSite = ExchangeSite;
        target.SymbolSW = SymbolSW;
        target.SymbolExchange = SymbolExchange;
        target.CurrencyType = CurrencyType;
        target.DateTimeUTC = DateTimeUTC;
        target._source = this;
        target._sourceRevision = Revision;
        target.Revision++;
    }

    /// <summary>
    /// Compares level by level and rewrites the target only on a difference. Example: 3 remote
    /// levels against 5 local ones differ in length, so the target is cut to 3 and overwritten.
    /// </summary>
    private static bool Copy(List<OrderBookEntry> source, List<OrderbookLevel> target)
    {
        var remote = CollectionsMarshal.AsSpan(source);
        var local = CollectionsMarshal.AsSpan(target);
        var unchanged = remote.Length == local.Length;
        for (var i = 0; unchanged && i < remote.Length; i++)
            unchanged = remote[i].Price == local[i].Price && remote[i].Size == local[i].Size;
        if (unchanged)
            return false;

        target.EnsureCapacity(remote.Length);
        CollectionsMarshal.SetCount(target, remote.Length);
        // Resizing can reallocate the backing array, so the span is taken again.
        local = CollectionsMarshal.AsSpan(target);
        for (var i = 0; i < local.Length; i++)
            local[i] = new(remote[i].Price, remote[i].Size);
        return true;
    }
}
