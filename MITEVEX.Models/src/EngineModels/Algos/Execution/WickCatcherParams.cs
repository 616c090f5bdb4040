using MITEVEX.Models.EngineModels.Algos.Execution;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

/// <summary>
/// Non-nullable StalkDistance and PriceSensitivity default to 0 when absent.
/// </summary>
public class WickCatcherParams : ExecutionAlgoParameters
{
    /// <summary>
    /// For scale algo's this this is OrderQuantity / NumberOfClips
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

    public decimal? LimitPrice { get; set; }

    public decimal StalkDistance { get; set; }

    public decimal PriceSensitivity { get; set; }

    /// <summary>
    /// Stored as whole seconds.
    /// </summary>
    public long TimeIntervalSeconds { get; set; }
}
