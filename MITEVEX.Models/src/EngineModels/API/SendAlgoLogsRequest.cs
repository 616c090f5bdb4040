/*
 * Record carrying the free-text user description sent with a request for algo logs, under the JSON
 * key "userDescription".
 */
using Newtonsoft.Json;

namespace MITEVEX.Models.EngineModels.API
{
    public record SendAlgoLogsRequest
    {
        private string _userDescription;
        
        [JsonProperty("userDescription")]
        public string UserDescription { get => _userDescription; set => _userDescription = value; }
    }
}
