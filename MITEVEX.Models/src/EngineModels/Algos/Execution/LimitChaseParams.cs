using MITEVEX.Models.EngineModels.Algos.Execution;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

/// <summary>
/// Limit chase settings. Nullable sizes and prices may be absent.
/// </summary>
public class LimitChaseParams : ExecutionAlgoParameters
{
    /// <summary>
    /// For scale algo's this is OrderQuantity / NumberOfClips
    /// For limit chase this must be the value used
    /// If greater than MaxOrderSize then min clip will be used
    /// </summary>
    [JsonPropertyName("MinOrderSize")]
    public decimal? MinOrderSize { get; set; }

    /// <summary>
    /// If greater than MaxOrderSize then min clip will be used
    /// </summary>
    [JsonPropertyName("MaxOrderSize")]
    public decimal? MaxOrderSize { get; set; }

    /// <summary>
    /// Without JsonPropertyName, its wire name follows the serializer options' naming policy on the
    /// System.Text.Json path.
    /// </summary>
    public decimal? LimitPrice { get; set; }

    /// <summary>
    /// Keep the absolute price distance to the best prevailing price
    /// </summary>
    [JsonPropertyName("ChaseDistance")]
    public decimal? ChaseDistance { get; set; }

    public decimal? MinChaseSize { get; set; }

    /// <summary>
    /// Stored as whole seconds.
    /// </summary>
    public long TimeIntervalSeconds { get; set; }
}
