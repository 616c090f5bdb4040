/*
 * Request body that switches an instrument's margin mode at account level, bound from camelCase
 * JSON keys.
 */
using Newtonsoft.Json;

namespace MITEVEX.Models.EngineModels.API
{
    public class AdjustAccountInstrumentMarginModeRequest
    {
        [JsonProperty("symbolSW")]
        public string SymbolSW { get; set; }
        [JsonProperty("newMarginMode")]
        public MarginMode NewMarginMode { get; set; }
    }
}
