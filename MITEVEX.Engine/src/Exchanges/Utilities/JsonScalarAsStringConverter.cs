using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// Reads a JSON string, number or boolean as its text, as the exchange sends some flags either way.
    /// </summary>
    public class JsonScalarAsStringConverter : JsonConverter<string>
    {
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.True => "true",
            JsonTokenType.False => "false",
            JsonTokenType.Null => null,
            _ => JsonDocument.ParseValue(ref reader).RootElement.GetRawText(),
        };

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value);
    }
}
