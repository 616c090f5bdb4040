using TEMImage.Features.DataStacking.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.DataStacking.Settings;

/// <summary>
/// The stacking thresholds in the application settings; restoring defaults rebuilds this class,
/// so the initializers are the defaults.
/// </summary>
[AppSettingsFeature(
    FeatureNameKey = "Settings_StackingSettings_FeatureName",
    DescriptionKey = "Settings_StackingSettings_FeatureDescription",
    AllowRestoreDefaults = true)]
public class StackingSettings : IStackingSettings
{
    [AppSettingValue(
        DisplayNameKey = "Settings_StackingSettings_MinRawPerStation_DisplayName",
        Minimum = 1)]
    public int MinRawPerStation { get; set; } = 1;

    [AppSettingValue(
        DisplayNameKey = "Settings_StackingSettings_MinDistanceThreshold_DisplayName",
        DescriptionKey = "Settings_StackingSettings_MinDistanceThreshold_Description",
        Minimum = 0)]
    public double MinDistanceThreshold { get; set; } = 10;

    /// <summary>Null means no minimum relative error is set.</summary>
    [AppSettingValue(
        DisplayNameKey = "Settings_StackingSettings_MinimumRelativeError_DisplayName",
        DescriptionKey = "Settings_StackingSettings_MinimumRelativeError_Description")]
    public double? MinimumRelativeError { get; set; }
}
