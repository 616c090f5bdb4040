using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Models;

/// <summary>
/// Reads and writes an abstract type by the concrete type's name, stored in "$type" ahead of its
/// properties, so a saved object loads back as the same class.
/// </summary>
public abstract class TypeNameJsonConverter<T> : JsonConverter<T> where T : class
{
    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        if (document.RootElement.TryGetProperty("$type", out var typeElement)
            && Type.GetType(typeElement.GetString() ?? "") is Type actualType
            && typeof(T).IsAssignableFrom(actualType) && !actualType.IsAbstract)
        {
            return (T?)document.RootElement.Deserialize(actualType, options);
        }
        throw new JsonException($"Type discriminator missing or {typeof(T).Name} type could not be loaded.");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        var type = value.GetType();
        writer.WriteStartObject();
        writer.WriteString("$type", $"{type.FullName}, {type.Assembly.GetName().Name}");
        using var document = JsonSerializer.SerializeToDocument(value, type, options);
        foreach (var property in document.RootElement.EnumerateObject())
            property.WriteTo(writer);
        writer.WriteEndObject();
    }
}
