/*
 * Maps HyperLiquid account abstraction modes to and from JSON strings; the converter is named on
 * the enum, so serialization needs no extra options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.HyperLiquid;

/// <summary>
/// Serialized as strings through JsonStringEnumConverter rather than as numbers.
/// </summary>
[JsonConverter(typeof(AbstractionStateJsonConverter))]
public enum AbstractionState
{
    [JsonPropertyName("default")] Default,
    [JsonPropertyName("unifiedAccount")] UnifiedAccount,
    [JsonPropertyName("portfolioMargin")] PortfolioMargin,
    [JsonPropertyName("dexAbstraction")] DexAbstraction,
    [JsonPropertyName("disabled")] Disabled
}

internal sealed class AbstractionStateJsonConverter : JsonStringEnumConverter
{
    /// <summary>
    /// CamelCase lowercases the first letter, so UnifiedAccount is written as unifiedAccount,
    /// matching the listed names.
    /// </summary>
    public AbstractionStateJsonConverter() : base(JsonNamingPolicy.CamelCase) { }
}
