using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

/// <summary>
/// Reads a stored close-position configuration as its concrete kind, told apart by its fields: the
/// aggression levels mark an AdaptiveChase configuration, the time span a TWAP one.
/// </summary>
public class ClosePositionAlgoParamsConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType == typeof(ClosePositionWithAlgoConfiguration);

    public override bool CanWrite => false;

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;
        var item = JObject.Load(reader);
        Type concreteType = item.Property(nameof(ClosePositionWithAdaptiveChaseConfiguration.ChaseAggressionLevel), StringComparison.OrdinalIgnoreCase) != null
            ? typeof(ClosePositionWithAdaptiveChaseConfiguration)
            : typeof(ClosePositionWithTWAPConfiguration);
        return item.ToObject(concreteType, serializer);
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) =>
        throw new NotSupportedException();
}
