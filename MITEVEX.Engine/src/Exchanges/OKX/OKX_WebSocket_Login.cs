/*
 * Carries the four login fields (key, passphrase, timestamp and signature) under the JSON names
 * set by each attribute.
 */
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    public class OKX_WebSocket_Login
    {

        /// <summary>
        /// API key string
        /// </summary>
        [JsonPropertyName("apiKey")]
        public string ApiKey { get; set; }
        /// <summary>
        /// API key passphrase
        /// </summary>
        [JsonPropertyName("passphrase")]
        public string Passphrase { get; set; }
        /// <summary>
        /// Typed as a string, so it is written as a JSON string rather than a number.
        /// </summary>
        [JsonPropertyName("timestamp")]
        public string Timestamp { get; set; }
        /// <summary>
        /// Nothing here computes it; the caller fills it in.
        /// </summary>
        [JsonPropertyName("sign")]
        public string Sign { get; set; }

    }
}
