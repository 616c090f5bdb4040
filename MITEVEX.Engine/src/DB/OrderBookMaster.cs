using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.DB
{
    /// <summary>
    /// One stored order book: a row of the OrderBookMaster table.
    /// </summary>
    public class OrderBookMaster
    {
        public int Id { get; set; }
        public ExchangeName ExchangeName { get; set; }
        public string Symbol { get; set; } = string.Empty;
        public int OrderBookSize { get; set; }
        public CurrencyType CurrencyType { get; set; }
        public DateTime DateTimeUTC { get; set; }
    }
}
