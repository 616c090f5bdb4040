using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// A pending change to one instrument parameter. NewValue stays text whatever the parameter is,
    /// so convert it according to Parameter. EffectiveTime counts milliseconds and is null when
    /// absent.
    /// </summary>
    public class OKX_UpcomingChange
    {
        /// <summary>
        /// Parameter type
        /// </summary>
        [JsonPropertyName("param")]
        public string Parameter { get; set; }
        /// <summary>
        /// New value to take effect
        /// </summary>
        [JsonPropertyName("newValue")]
        public string NewValue { get; set; }
        /// <summary>
        /// Effective time，Unix timestamp format in milliseconds, e.g. 1597026383085
        /// </summary>
        [JsonPropertyName("effTime")]
        public long? EffectiveTime { get; set; }
    }
}
