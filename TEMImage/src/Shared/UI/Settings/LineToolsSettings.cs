/*
 * Holds three distance thresholds in meters for line tools, each starting from a public constant.
 * The feature is flagged to stay out of the preferences pages.
 */
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Shared.UI.Settings;

[AppSettingsFeature(
    FeatureNameKey = "Settings_LineToolsSettings_FeatureName",
    DescriptionKey = "Settings_LineToolsSettings_FeatureDescription",
    Icon = "📏",
    ExcludeFromPreferences = true)]
public class LineToolsSettings
{
    /// <summary>
    /// Being const, these values are compiled into any code that reads them, so changing one needs
    /// that code rebuilt.
    /// </summary>
    public const double DefaultMinLineLengthMeters = 50.0;
    public const double DefaultManualSearchRadiusMeters = 25.0;
    public const double DefaultLagDisplacementBufferMeters = 0.3;

    /// <summary>
    /// The lower bound of 1 lives only on the attribute; the auto-property itself accepts any value
    /// assigned in code.
    /// </summary>
    [AppSettingValue(
        DisplayNameKey = "Settings_LineToolsSettings_MinLineLengthMeters_DisplayName",
        DescriptionKey = "Settings_LineToolsSettings_MinLineLengthMeters_Description",
        Minimum = 1)]
    public double MinLineLengthMeters { get; set; } = DefaultMinLineLengthMeters;

    [AppSettingValue(
        DisplayNameKey = "Settings_LineToolsSettings_ManualSearchRadiusMeters_DisplayName",
        DescriptionKey = "Settings_LineToolsSettings_ManualSearchRadiusMeters_Description",
        Minimum = 1)]
    public double ManualSearchRadiusMeters { get; set; } = DefaultManualSearchRadiusMeters;

    /// <summary>
    /// Unlike the two settings above, this one allows 0, so a zero buffer is within the declared
    /// range.
    /// </summary>
    [AppSettingValue(
        DisplayNameKey = "Settings_LineToolsSettings_LagDisplacementBufferMeters_DisplayName",
        DescriptionKey = "Settings_LineToolsSettings_LagDisplacementBufferMeters_Description",
        Minimum = 0)]
    public double LagDisplacementBufferMeters { get; set; } = DefaultLagDisplacementBufferMeters;
}
