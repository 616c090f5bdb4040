/*
 * JSON converter for Avalonia Color that writes "#AARRGGBB" strings and reads either any string
 * Color.TryParse accepts or an object with A, R, G and B numbers. Any other token, or an object
 * lacking one of the four channels, ends in a JsonException.
 */
using Avalonia.Media;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TEMImage.Shared.ApplicationSettings.Converters;

/// <summary>
/// Serializes Avalonia colours as ARGB hexadecimal strings.
/// </summary>
public sealed class AvaloniaColorConverter : JsonConverter<Color>
{
    public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            string? value = reader.GetString();
            if (!string.IsNullOrWhiteSpace(value) && Color.TryParse(value, out Color color))
            {
                return color;
            }

            throw new JsonException($"'{value}' is not a valid colour value.");
        }

        if (reader.TokenType == JsonTokenType.StartObject)
        {
            using JsonDocument document = JsonDocument.ParseValue(ref reader);
            JsonElement root = document.RootElement;
            // All four channels must be present; each must be a JSON number that fits in a byte,
            // since GetByte throws on anything else.
            if (root.TryGetProperty("A", out JsonElement a) &&
                root.TryGetProperty("R", out JsonElement r) &&
                root.TryGetProperty("G", out JsonElement g) &&
                root.TryGetProperty("B", out JsonElement b))
            {
                return Color.FromArgb(a.GetByte(), r.GetByte(), g.GetByte(), b.GetByte());
            }
        }

        throw new JsonException("A colour setting must be a hexadecimal string.");
    }

    /// <summary>
    /// Alpha is always written first, e.g. opaque red becomes "#FFFF0000", so a round trip keeps
    /// transparency.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options) =>
        writer.WriteStringValue($"#{value.A:X2}{value.R:X2}{value.G:X2}{value.B:X2}");
}
