using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Shared.UI.Settings;

/// <summary>
/// Controls how survey data is divided into sections for plot display.
/// A line file takes priority; these settings are the fallback when none is present.
/// </summary>
[AppSettingsFeature(
    FeatureName = "Plotting",
    Description = "How survey data is divided into sections for browsing and plotting",
    Icon = "📐",
    DeveloperSetting = true)]
public class PlotSectioningSettings
{
    /// <summary>
    /// Minimum 1 keeps the division interval positive; the default splits a 2 km survey into four
    /// sections.
    /// </summary>
    [AppSettingValue(
        DisplayName = "Section length (m)",
        Description = "Distance interval used to divide surveys with no line file into sections for browsing and plotting",
        Minimum = 1)]
    public double SectionLengthMeters { get; set; } = 500;
}
