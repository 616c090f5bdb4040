/*
 * Request body that sets an account-level leverage for one instrument, bound from camelCase JSON
 * keys by Newtonsoft.
 */
using Newtonsoft.Json;

namespace MITEVEX.Models.EngineModels.API
{
    public class AdjustAccountInstrumentLeverageRequest
    {
        [JsonProperty("symbolSW")]
        public string SymbolSW { get; set; }
        [JsonProperty("leverage")]
        public decimal Leverage { get; set; }
    }
}
