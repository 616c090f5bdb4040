using MITEVEX.Core.Utilities;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// Common shape of socket replies. Event replies carry Event, Code and Message, while pushed
    /// data carries Argument and Action. Code is null when the reply has none, so a missing code is
    /// not the same as 0.
    /// </summary>
    public class OKX_WebSocket_Response_Base
    {
        /// <summary>
        /// Event type
        /// </summary>
        [JsonPropertyName("event")]
        public string Event { get; set; }
        /// <summary>
        /// Error code
        /// </summary>
        [JsonPropertyName("code")]
        public int? Code { get; set; }
        /// <summary>
        /// Error message
        /// </summary>
        [JsonPropertyName("msg")]
        public string Message { get; set; }
        /// <summary>
        /// Subscribed channel name
        /// </summary>
        [JsonPropertyName("arg")]
        public OKX_WebSocket_Subscription Argument { get; set; }
        /// <summary>
        /// Data operation（Full, Partial）
        /// </summary>
        [JsonPropertyName("action")]
        public string Action { get; set; }
    }
    /// <summary>
    /// Data is null when the message has no data field, as in plain event replies. T must match the
    /// JSON shape of data, so an array needs a list or array type.
    /// </summary>
    public class OKX_WebSocket_Response_Base_WithData<T> : OKX_WebSocket_Response_Base
    {
        /// <summary>
        /// Subscribed data
        /// </summary>
        [JsonPropertyName("data")]
        public T Data { get; set; }
    }
}
