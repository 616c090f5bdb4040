/*
 * Converts the dashboard kind stored in JSON to a DashboardType and back. Reading accepts a short
 * name, a view-model class name or a full type name, compared case-insensitively, and ignores any
 * text after the first comma. Writing always emits the full type name, which Parse also accepts,
 * so a written value reads back as the same member.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

[JsonConverter(typeof(DashboardTypeJsonConverter))]
public enum DashboardType
{
    Dma,
    InstrumentLink,
    TaskManager
}

public static class DashboardTypeExtensions
{
    public static DashboardType Parse(string value)
    {
        // Keeps only the trimmed text before the first comma. For example, "Dma, X" becomes "Dma"
        // and parses as Dma.
        var typeName = value.Split(',', 2)[0].Trim();

        if (Is(typeName, "Dma", "DMAViewModel", "MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel"))
        {
            return DashboardType.Dma;
        }

        // Names for both InstrumentLinkDashboardViewModel and UserDashboardViewModel map to
        // InstrumentLink, so either stored form loads.
        if (Is(
            typeName,
            "InstrumentLink",
            "InstrumentLinkDashboardViewModel",
            "UserDashboardViewModel",
            "MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardViewModel",
            "MITEVEX.ViewModels.ViewModels.Dashboards.UserDashboardViewModel"))
        {
            return DashboardType.InstrumentLink;
        }

        if (Is(typeName, "TaskManager", "TaskManagerDashboardViewModel", "MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerDashboardViewModel"))
        {
            return DashboardType.TaskManager;
        }

        // The message shows the whole input, including any text after the comma.
        throw new ArgumentException($"Unknown dashboard type: {value}");
    }

    private static bool Is(string value, params string[] knownValues)
    {
        // Ordinal case-insensitive comparison, so "dma" and "DMA" both match "Dma".
        return knownValues.Any(knownValue => value.Equals(knownValue, StringComparison.OrdinalIgnoreCase));
    }

    public static string ToLegacyString(this DashboardType type)
    {
        // Each defined member maps to one full type name. A numeric value outside the enum throws.
        return type switch
        {
            DashboardType.Dma => "MITEVEX.ViewModels.ViewModels.DMA.DMAViewModel",
            DashboardType.InstrumentLink => "MITEVEX.ViewModels.ViewModels.Dashboards.InstrumentLinkDashboardViewModel",
            DashboardType.TaskManager => "MITEVEX.ViewModels.ViewModels.TaskManager.TaskManagerDashboardViewModel",
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }
}

public class DashboardTypeJsonConverter : JsonConverter<DashboardType>
{
    public override DashboardType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var stringValue = reader.GetString();
            if (!string.IsNullOrEmpty(stringValue))
            {
                return DashboardTypeExtensions.Parse(stringValue);
            }
        }

        // Non-string tokens and null or empty strings end here. An unknown non-empty string
        // escapes as the ArgumentException from Parse instead.
        throw new JsonException($"Unable to parse DashboardType from token: {reader.TokenType}");
    }

    public override void Write(Utf8JsonWriter writer, DashboardType value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToLegacyString());
    }
}
