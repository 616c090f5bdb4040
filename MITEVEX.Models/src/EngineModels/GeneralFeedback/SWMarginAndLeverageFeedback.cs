/*
 * Result of a margin mode, leverage or isolated margin request for one symbol. It carries the
 * position affected when one is given.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.EngineModels.GeneralFeedback;

public class SWMarginAndLeverageFeedback : SWGeneralFeedback
{
    public string? SymbolSW { get; set; }
    public MarginMode? MarginMode { get; set; }
    public decimal? Leverage { get; set; }
    public SWPositionDTO? Position { get; set; }
    public decimal? IsolatedMarginToAddOrReduce { get; set; }
    public decimal? NewIsolatedMarginAmount { get; set; }
}
