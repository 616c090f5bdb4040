/*
 * JSON converter that stores an NLog LogLevel as its name string, writing a null level as the Off
 * level's name.
 */
using NLog;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TEMImage.Shared.ApplicationSettings.Converters;

/// <summary>JSON converter for NLog <see cref="LogLevel"/> values.</summary>
public class NLogLevelConverter : JsonConverter<LogLevel>
{
    public override LogLevel Read(
        ref Utf8JsonReader reader,
        Type objectType,
        JsonSerializerOptions options) =>
        LogLevel.FromString(reader.GetString());

    public override void Write(
        Utf8JsonWriter writer,
        LogLevel value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(value?.Name ?? LogLevel.Off.Name);
}
