/*
 * Request body naming a position by id and the margin amount to transfer for it.
 */
using Newtonsoft.Json;

namespace MITEVEX.Models.EngineModels.API
{
    public class TransferPositionMarginRequest
    {
        [JsonProperty("positionId")]
        public string PositionId { get; set; }
    
        [JsonProperty("amount")]
        public decimal Amount { get; set; }
    }
}
