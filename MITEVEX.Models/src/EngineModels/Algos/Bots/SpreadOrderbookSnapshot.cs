/*
 * Adds to an order book snapshot the owning bot's id and its bid and offer spread levels.
 */
namespace MITEVEX.Models.EngineModels.Algos.Bots;

public class SpreadOrderbookSnapshot: OrderBookSnapshot
{
    public Guid BotGuid { get; set; }
    public List<SpreadOrderbookEntry> DescendingOrderedBids = new();
    public List<SpreadOrderbookEntry> AscendingOrderedOffers = new();
}
