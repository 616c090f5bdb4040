/*
 * Declares a developer-only settings group for plot bounds with a single spike filter threshold,
 * which defaults to 3.5.
 */
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.PlotBounds.Settings;

[AppSettingsFeature(FeatureName = "Plot Bounds",
    Description = "Developer tuning for calculated plot axis bounds.",
    DeveloperSetting = true)]
public sealed class PlotBoundsSettings
{
    [AppSettingValue(DisplayName = "Spike filter threshold (MAD / modified Z)", DeveloperSetting = true)]
    public double SpikeFilterThreshold { get; set; } = 3.5;
}
