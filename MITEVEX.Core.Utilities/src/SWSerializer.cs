using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Core.Utilities
{
    /// <summary>
    /// The one JSON (System.Text.Json) entry point of the program: settings files, persisted algos,
    /// exchange messages and the NewDelhi API all go through it. Passing null options uses the
    /// shared defaults: property names match case-insensitively, numbers may arrive as strings, and
    /// public fields are included. Serialize and Deserialize also read as extension methods
    /// (request.Serialize(), json.Deserialize&lt;T&gt;()).
    /// </summary>
    public static class SWSerializer
    {
        public static JsonSerializerOptions DefaultOptions { get; } = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            IncludeFields = true,
        };

        private static readonly JsonSerializerOptions _ignoreNullOptions = new(DefaultOptions)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public static string Serialize<T>(this T value, JsonSerializerOptions? options = null) =>
            JsonSerializer.Serialize(value, options ?? DefaultOptions);

        public static T? Deserialize<T>(this string json, JsonSerializerOptions? options = null) =>
            JsonSerializer.Deserialize<T>(json, options ?? DefaultOptions);

        public static object? Deserialize(string json, Type type, JsonSerializerOptions? options = null) =>
            JsonSerializer.Deserialize(json, type, options ?? DefaultOptions);

        /// <summary>
        /// Serializes the runtime type of the value, leaving out null members.
        /// </summary>
        public static string SerializeIgnoreNull(object value) =>
            JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), _ignoreNullOptions);

        public static void SerializeIgnoreNull(Utf8JsonWriter writer, object value, Type type) =>
            JsonSerializer.Serialize(writer, value, type, _ignoreNullOptions);

        /// <summary>
        /// The first property called propertyName, searched depth first through objects and arrays:
        /// strings come back unquoted, other values as their JSON text. Null when none is found.
        /// </summary>
        public static string? ExtractValue(JsonElement element, string propertyName)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var property in element.EnumerateObject())
                    {
                        if (property.NameEquals(propertyName))
                        {
                            return property.Value.ValueKind == JsonValueKind.String
                                ? property.Value.GetString()
                                : property.Value.GetRawText();
                        }
                    }
                    foreach (var property in element.EnumerateObject())
                    {
                        var found = ExtractValue(property.Value, propertyName);
                        if (found != null)
                            return found;
                    }
                    break;
                case JsonValueKind.Array:
                    foreach (var item in element.EnumerateArray())
                    {
                        var found = ExtractValue(item, propertyName);
                        if (found != null)
                            return found;
                    }
                    break;
            }

            return null;
        }
    }
}
