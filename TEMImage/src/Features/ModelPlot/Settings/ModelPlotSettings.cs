/*
 * Declares the model-plot setting shown in preferences. Its default can be restored.
 */
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.ModelPlot.Settings;

[AppSettingsFeature(FeatureName = "Model Plot",
    Description = "Settings for model plot visualization and rendering quality",
    Icon = "🗺️",
    AllowRestoreDefaults = true)]
public class ModelPlotSettings
{
    /// <summary>
    /// Stored as a fraction from 0 to 1 and shown multiplied by 100. The default 0.5 displays as
    /// 50%, and each slider step of 0.01 is 1%.
    /// </summary>
    [AppSettingValue(DisplayName = "DOI Visibility",
        Description = "Adjusts how visible the layers under the DOI are in the model plot. 0% = layers hidden (overlay matches background), 100% = layers fully visible (transparent overlay).",
        UseSlider = true,
        Minimum = 0.0,
        Maximum = 1.0,
        SliderStep = 0.01,
        SliderDisplayMultiplier = 100.0,
        SliderDisplayFormat = "0'%'")]
    public double DoiOverlayTransparency { get; set; } = 0.5;
}
