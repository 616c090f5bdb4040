using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.HyperLiquid;

/// <summary>
/// Serialized as strings through JsonStringEnumConverter rather than as numbers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AbstractionState
{
    [JsonPropertyName("default")] Default,
    [JsonPropertyName("unifiedAccount")] UnifiedAccount,
    [JsonPropertyName("portfolioMargin")] PortfolioMargin,
    [JsonPropertyName("dexAbstraction")] DexAbstraction,
    [JsonPropertyName("disabled")] Disabled
}
