using MITEVEX.Models.DTO.Private;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

/// <summary>
/// What closing a position with an algo starts from: the position, its account and instrument,
/// the saved configuration, the signed quantity to trade (opposite to the position) and the
/// instrument's minimum order value as a quantity.
/// </summary>
public class ClosePositionWithAlgoParameters
{
    public SWPositionDTO Position { get; set; }
    public ApiKeyDTO ApiKey { get; set; }
    public AccountInstrumentDTO AccountInstrument { get; set; }
    public ClosePositionWithAlgoConfiguration ClosePositionWithAlgoConfiguration { get; set; }
    public decimal Quantity { get; set; }
    public decimal MinValueInDefaultQuantityCurrency { get; set; }
}

/// <summary>
/// Adds the clip sizes and chase distance an AdaptiveChase close needs.
/// </summary>
public class ClosePositionWithAdaptiveChaseParameters : ClosePositionWithAlgoParameters
{
    public decimal MinOrderSize { get; set; }
    public decimal MaxOrderSize { get; set; }
    public decimal ChaseDistance { get; set; }
}
