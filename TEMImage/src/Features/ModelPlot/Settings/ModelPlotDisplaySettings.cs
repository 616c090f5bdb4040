using TEMImage.Shared.ApplicationSettings.Attributes;
using System.Text.Json.Serialization;
using TEMImage.Shared.ApplicationSettings.Converters;
using TEMImage.Shared.Types;

namespace TEMImage.Features.ModelPlot.Settings;

/// <summary>
/// Hidden display state for the model-plot menu: color map kind, color-scale range
/// and flip flag. Kept separate from <see cref="ModelPlotSettings"/> and excluded from preferences.
/// </summary>
[AppSettingsFeature(FeatureName = "Model Plot Display",
    Description = "Persisted model plot display state.",
    ExcludeFromPreferences = true)]
public sealed class ModelPlotDisplaySettings
{
    public bool IsColorMapFlipped { get; set; }

    /// <summary>
    /// The custom converter controls how the enum is written to and read from the settings file.
    /// </summary>
    [JsonConverter(typeof(ColorMapKindJsonConverter))]
    public ColorMapKind SelectedColorMap { get; set; }

    /// <summary>
    /// Defaults give a 1 to 1000 color range; Min is expected to stay below Max.
    /// </summary>
    public double ColorScaleMin { get; set; } = 1d;

    public double ColorScaleMax { get; set; } = 1000d;
}
