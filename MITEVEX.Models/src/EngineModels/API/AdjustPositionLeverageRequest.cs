/*
 * Request body that sets the leverage of one position, found by its id, from camelCase JSON keys.
 */
using Newtonsoft.Json;

namespace MITEVEX.Models.EngineModels.API
{
    public class AdjustPositionLeverageRequest
    {
        [JsonProperty("positionId")]
        public string PositionId { get; set; }
    
        [JsonProperty("leverage")]
        public decimal Leverage { get; set; }
    }
}
