/*
 * Models one level of a spread order book, with the level's own and cumulative figures and the
 * proposed buy and sell legs behind it.
 */
namespace MITEVEX.Models.EngineModels.Algos.Bots;

public class SpreadOrderbookEntry
{
    public decimal SpreadPriceInQuoteCurrency { get; set; }
    public decimal SpreadPriceInBps { get; set; }
    public decimal SizeInUserCurrency { get; set; }

    public decimal AvgSpreadPriceInQuoteCurrency { get; set; }
    public decimal AvgSpreadPriceInBps { get; set; }
    public decimal CumulativeSizeInUserCurrency { get; set; }

    /// <summary>
    /// Both legs start as zero-valued trades, so callers can set Price and size without a null
    /// check.
    /// </summary>
    public ProposedTrade Buy { get; set; } = new ProposedTrade();
    public ProposedTrade Sell { get; set; } = new ProposedTrade();
}

public class ProposedTrade
{
    public ProposedTrade()
    {
        
    }

    /// <summary>
    /// Copies both decimals, so later edits to the new trade leave the source untouched.
    /// </summary>
    public ProposedTrade(ProposedTrade proposedTrade)
    {
        Price = proposedTrade.Price;
        SizeInUserCurrency = proposedTrade.SizeInUserCurrency;
    }
    public decimal Price { get; set; }
    public decimal SizeInUserCurrency { get; set; }
}
