using Newtonsoft.Json;
using MITEVEX.Models.DTO.Public;

namespace MITEVEX.Models.EngineModels.API;

/// <summary>
/// Wire names are fixed by JsonProperty.
/// </summary>
public class ChangePositionModeRequest
{
    [JsonProperty("symbolSW")]
    public string SymbolSW { get; set; }
    [JsonProperty("newPositionMode")]
    public PositionMode NewPositionMode { get; set; }

    /// <summary>
    /// True if you want to change position mode for all instruments under the respective kind.
    /// For example, all BTCUSD perps, BTCUSD Jun25, BTCUSD Sep25.
    /// </summary>
    [JsonProperty("exchangeInstrumentKindWide")]
    public bool ExchangeInstrumentKindWide { get; set; }
}
