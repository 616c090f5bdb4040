/*
 * JSON converter that writes a ColorMapKind as its enum name and reads it from a case-insensitive
 * name or a defined integer, falling back to Jet rather than throwing on anything it cannot map.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.ApplicationSettings.Converters;

/// <summary>
/// Serialises colour-map enum values as self-describing names.
/// </summary>
public sealed class ColorMapKindJsonConverter : JsonConverter<ColorMapKind>
{
    public override ColorMapKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Enum.TryParse also accepts numeric strings such as "99", so IsDefined is needed to
        // reject values outside the enum.
        if (reader.TokenType == JsonTokenType.String &&
            Enum.TryParse<ColorMapKind>(reader.GetString(), ignoreCase: true, out ColorMapKind named) &&
            Enum.IsDefined(named))
        {
            return named;
        }

        if (reader.TokenType == JsonTokenType.Number &&
            reader.TryGetInt32(out int numeric) &&
            Enum.IsDefined((ColorMapKind)numeric))
        {
            return (ColorMapKind)numeric;
        }

        return ColorMapKind.Jet;
    }

    public override void Write(
        Utf8JsonWriter writer,
        ColorMapKind value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
