using System.Text.Json;
using System.Text.Json.Serialization;
using TEMImage.Features.BooleanFiltering.Settings;
using TEMImage.Features.DataStacking.Settings;
using TEMImage.Shared.ApplicationSettings.Attributes;
using TEMImage.Shared.ApplicationSettings.Interfaces;

namespace TEMImage.Shared.Processing;

/// <summary>
/// The settings of a TEM image processing. All settings are taken from the application settings and
/// may be overwritten per processing.
/// </summary>
public sealed class ProcessingSettings
{
    public FilterSettings Filtering { get; set; } = new();

    public StackingSettings Stacking { get; set; } = new();
}

/// <inheritdoc/>
public class ProcessingSettingsProvider : IProcessingSettingsProvider
{
    private readonly IAppSettings _appSettings;

    public ProcessingSettingsProvider(IAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    /// <inheritdoc/>
    public ProcessingSettings BuildFromApplicationSettings(double? distanceThresholdOverride = null)
    {
        // Settings come from the application settings; an override below changes only the stacking
        // threshold.
        var filtering = _appSettings.GetFeatureSetting<FilterSettings>().Value;
        var stacking = _appSettings.GetFeatureSetting<StackingSettings>().Value;
        // The override goes into a copy, as the object returned by the settings may be shared with
        // other holders.
        if (distanceThresholdOverride is not null)
            stacking = new StackingSettings
            {
                MinRawPerStation = stacking.MinRawPerStation,
                MinDistanceThreshold = distanceThresholdOverride.Value,
                MinimumRelativeError = stacking.MinimumRelativeError,
            };

        return new ProcessingSettings
        {
            Filtering = filtering,
            Stacking = stacking,
        };
    }
}

/// <summary>
/// Serializes processing settings snapshots.
/// </summary>
public static class ProcessingSettingsSerializer
{
    /// <summary>
    /// Enums are written by name, so reordering enum members does not change how stored snapshots
    /// read back. Read-only properties are left out because they cannot be set on load.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        IgnoreReadOnlyProperties = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(ProcessingSettings settings) => JsonSerializer.Serialize(settings, Options);

    /// <returns>
    /// The deserialized settings; <c>null</c> when the json is empty.
    /// </returns>
    /// <exception cref="JsonException">When the json is malformed.</exception>
    public static ProcessingSettings? Deserialize(string? json)
    {
        // Null, empty or whitespace means no snapshot and gives null rather than an exception.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        // The JSON literal "null" deserializes to null; it is treated as malformed rather than as
        // no snapshot.
        var settings = JsonSerializer.Deserialize<ProcessingSettings>(json, Options)
            ?? throw new JsonException("Processing settings snapshot deserialized to null.");

        // An explicit null section in the JSON overrides the property defaults, so both sections
        // are checked after loading.
        if (settings.Filtering is null || settings.Stacking is null)
            throw new JsonException("Processing settings snapshot is missing its filtering or stacking section.");

        return settings;
    }
}
