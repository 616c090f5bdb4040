using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// An instrument as one account can trade it: the instrument plus the account's margin, leverage
/// and position settings.
/// </summary>
public interface IAccountInstrument : ISWInstrument
{
    string ApiKeyUniqueId { get; }
    bool AccountInstrumentTradeable { get; }
    bool HedgeMode { get; }
    PositionMode PositionMode { get; }
    bool CanAdjustHedgeMode { get; }
    decimal? MaxPositionQuantity { get; }
    decimal? MaxPositionValue { get; }
    string MaxPositionValueCurrency { get; }
    MarginMode MarginMode { get; }
    AdjustmentLevel MarginModeAdjustmentLevel { get; }
    decimal? CrossMarginLeverage { get; }
    decimal? IsolatedMarginLeverage { get; }
    AdjustmentLevel CrossMarginLeverageAdjustmentLevel { get; }
    AdjustmentLevel IsolatedMarginLeverageAdjustmentLevel { get; }
}
