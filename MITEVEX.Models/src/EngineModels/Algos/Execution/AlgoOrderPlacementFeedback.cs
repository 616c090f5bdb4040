/*
 * Record that groups the trade feedback an algo received for its order placements with the algo's
 * guid and a UTC timestamp.
 */
using MITEVEX.Models.EngineModels.TradingFeedback;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

public record AlgoOrderPlacementFeedback
{
    private Guid _algoGuid;

    private DateTime _dateTimeUTC;

    private List<SWTradeFeedback> _tradeFeedback;

    public AlgoOrderPlacementFeedback()
    {
        // Starting with an empty list keeps TradeFeedback non-null unless a caller assigns null.
        _tradeFeedback = new List<SWTradeFeedback>();
    }

    public Guid AlgoGuid { get => _algoGuid; set => _algoGuid = value; }

    public DateTime DateTimeUTC { get => _dateTimeUTC; set => _dateTimeUTC = value; }

    public List<SWTradeFeedback> TradeFeedback { get => _tradeFeedback; set => _tradeFeedback = value; }
}
