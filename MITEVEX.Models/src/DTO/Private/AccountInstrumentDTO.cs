using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// An instrument as one account can trade it (see IAccountInstrument).
/// </summary>
public record AccountInstrumentDTO : SWInstrumentDTO, IAccountInstrument, IGetDTO<AccountInstrumentDTO>
{
    public string ApiKeyUniqueId { get; set; }
    /// <summary>
    /// An account trades its instruments unless its venue marks one otherwise.
    /// </summary>
    public bool AccountInstrumentTradeable { get; set; } = true;
    public bool HedgeMode { get; set; }
    public PositionMode PositionMode { get; set; }
    public bool CanAdjustHedgeMode { get; set; }
    public decimal? MaxPositionQuantity { get; set; }
    public decimal? MaxPositionValue { get; set; }
    public string MaxPositionValueCurrency { get; set; }
    public MarginMode MarginMode { get; set; }
    public AdjustmentLevel MarginModeAdjustmentLevel { get; set; }
    public decimal? CrossMarginLeverage { get; set; }
    public decimal? IsolatedMarginLeverage { get; set; }
    public AdjustmentLevel CrossMarginLeverageAdjustmentLevel { get; set; }
    public AdjustmentLevel IsolatedMarginLeverageAdjustmentLevel { get; set; }

    public new AccountInstrumentDTO GetDTO() => this with { };
}
