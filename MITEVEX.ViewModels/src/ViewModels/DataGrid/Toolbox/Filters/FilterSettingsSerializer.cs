using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

/// <summary>
/// Serializes filter settings dictionaries for persistence.
/// </summary>
internal static class FilterSettingsSerializer
{
    /// <summary>
    /// Every value goes under this one key, so a settings dictionary holds exactly one filter's
    /// selection.
    /// </summary>
    public const string SelectedKey = "Selected";
    
    /// <summary>
    /// Enums are written by name, for example "Days7". Integer values are still accepted when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Serializes a value to the "Selected" key in the settings dictionary.
    /// </summary>
    public static void Save<T>(IDictionary<string, string> settings, T value)
    {
        settings[SelectedKey] = JsonSerializer.Serialize(value, Options);
    }

    /// <summary>
    /// Deserializes a value from the "Selected" key in the settings dictionary.
    /// </summary>
    public static T? Load<T>(IReadOnlyDictionary<string, string> settings)
    {
        // A missing, empty or whitespace entry, malformed JSON, or an unsupported type all yield
        // default instead of throwing. For a nullable enum, default is null.
        if (!settings.TryGetValue(SelectedKey, out var json) || string.IsNullOrWhiteSpace(json))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
        catch (JsonException)
        {
            return default;
        }
        catch (NotSupportedException)
        {
            return default;
        }
    }
}
