namespace MITEVEX.Models.EngineModels;

/// <summary>
/// What sweeping the book for a quantity would give: the volume-weighted average price and the
/// signed size that the book could fill (equal to the quantity asked for when the book is deep
/// enough).
/// </summary>
public record EstimatedMarketFill
{
    public decimal? AveragePrice { get; init; }
    public decimal FilledSize { get; init; }

    /// <summary>
    /// How far the average price lies from the best price, as a fraction of the best price (0.001
    /// is 10 basis points); null when nothing would fill.
    /// </summary>
    public decimal? Slippage { get; init; }
}
