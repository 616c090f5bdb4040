using MITEVEX.Models.DTO.Public;

namespace MITEVEX.Models.EngineModels;

/// <summary>
/// A change to a full order book: a snapshot or deltas (OBUpdateType) for one symbol; a delta level
/// with size 0 removes the price.
/// </summary>
public class SWOrderBookUpdate
{
    public SWOrderBookUpdate() { }

    public SWOrderBookUpdate(OrderbookUpdateType obUpdateType)
    {
        OBUpdateType = obUpdateType;
    }

    /// <summary>
    /// A whole book sent as a snapshot update, the baseline later updates change.
    /// </summary>
    public SWOrderBookUpdate(OrderBookSnapshot snapshot)
    {
        OBUpdateType = OrderbookUpdateType.Snapshot;
        BobId = snapshot.BobId;
        SymbolSW = snapshot.SymbolSW;
        Bids = snapshot.Bids.ToList();
        Offers = snapshot.Offers.ToList();
    }

    public int BobId { get; set; }
    public string SymbolSW { get; set; }
    public OrderbookUpdateType OBUpdateType { get; set; }
    public List<OrderBookEntry> Bids { get; set; } = new();
    public List<OrderBookEntry> Offers { get; set; } = new();
    public long? Checksum { get; set; }
}
