/*
 * Adds the adaptive chase settings to the shared algo parameters: order size bounds, a post-only
 * flag, the chase distance, and optional limit, would-fill and activation prices and a lockout
 * period.
 */
using MITEVEX.Models.EngineModels.Algos.Execution;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class AdaptiveChaseParams : ExecutionAlgoParameters
{
    /// <summary>
    /// JsonPropertyName keeps each JSON key equal to the property name even when the serializer
    /// options set a naming policy such as camelCase.
    /// </summary>
    [JsonPropertyName("MaxOrderSize")]
    public decimal MaxOrderSize { get; set; }

    [JsonPropertyName("MinOrderSize")]
    public decimal MinOrderSize { get; set; }

    [JsonPropertyName("PostOnly")]
    public bool PostOnly { get; set; }

    [JsonPropertyName("ChaseDistance")]
    public decimal ChaseDistance { get; set; }

    [JsonPropertyName("LimitPrice")]
    public decimal? LimitPrice { get; set; }

    [JsonPropertyName("WouldFillPrice")]
    public decimal? WouldFillPrice { get; set; }

    [JsonPropertyName("ActivationPrice")]
    public decimal? ActivationPrice { get; set; }

    [JsonPropertyName("LockoutPeriod")]
    public TimeSpan? LockoutPeriod { get; set; }
}
