/*
 * String ids for order ticket preview lines drawn on a chart.
 */
namespace MITEVEX.ViewModels.ViewModels.DMA.Chart;

public static class TradingViewOrderTicketPreviewLineIds
{
    public const string Limit = "ticket-limit";
    public const string ScaleUpperBound = "scale-upper-bound";
    public const string ScaleLowerBound = "scale-lower-bound";
    /// <summary>
    /// A prefix for per-level ids rather than a whole id.
    /// </summary>
    public const string ScaleLevelPrefix = "scale-level:";
}
