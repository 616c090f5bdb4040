/*
 * Result of a position mode change, naming the symbol and the mode.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.EngineModels.GeneralFeedback;

public class SWPositionModeFeedback : SWGeneralFeedback
{
    public string? SymbolSW { get; set; }
    public PositionMode PositionMode { get; set; }
}
