namespace MITEVEX.Engine.DB
{
    /// <summary>
    /// One bid or offer of a stored order book: a row of the OrderBookEntry table.
    /// </summary>
    public class DBOrderBookEntry
    {
        public int Id { get; set; }
        public int OrderBookMasterId { get; set; }
        public bool Bid { get; set; }
        public decimal Price { get; set; }
        public decimal Size { get; set; }
    }
}
