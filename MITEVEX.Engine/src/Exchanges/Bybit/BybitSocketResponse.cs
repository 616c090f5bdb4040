using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Models.EngineModels;
using System.Net.WebSockets;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    /// <summary>
    /// One shape for every private-stream message: data pushes, subscribe/unsubscribe/auth
    /// acknowledgements and pong replies. Absent fields stay null, zero or false.
    /// </summary>
    public class BybitSocketResponse
    {
        // should be present in responses
        [JsonPropertyName("id")]
        public string? Id { get; set; }
        [JsonPropertyName("creationTime")]
        public long? CreationTime { get; set; }

        // variable fields depending on requests
        [JsonPropertyName("data")]
        public object? Data { get; set; }

        // indicates whether is a snapshot or delta
        [JsonPropertyName("type")]
        public string? Type { get; set; }

        // event timestamp
        [JsonPropertyName("ts")]
        public long Timestamp { get; set; }

        // cross sequence, unique across symbols
        // for public topics
        [JsonPropertyName("cs")]
        public long CrossSequence { get; set; }

        [JsonPropertyName("topic")]
        public string? Topic { get; set; }

        // for subscribe/unsubscribe success/failure
        [JsonPropertyName("success")]
        public bool Success { get; set; }
        /// <summary>
        /// Acknowledgement text.
        /// </summary>
        [JsonPropertyName("ret_msg")]
        public string? RetMsg { get; set; }
        /// <summary>
        /// Echo of the request's req_id, which the socket sets to the topic, so acknowledgements
        /// can be matched to subscriptions.
        /// </summary>
        [JsonPropertyName("req_id")]
        public string? ReqId { get; set; }
        /// <summary>
        /// Operation being acknowledged, such as "subscribe", "unsubscribe", "auth" or "ping".
        /// </summary>
        [JsonPropertyName("op")]
        public string? Op { get; set; }
        [JsonPropertyName("conn_id")]
        public string? ConnId { get; set; }
    }
}
