/*
 * Holds the unit used for model values, shown first (order 0) on the "Units" preferences page,
 * which it shares with map preferences.
 */
using TEMImage.Shared.ApplicationSettings.Attributes;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.UI.Settings;

[AppSettingsFeature(
    FeatureName = "Units",
    FeatureNameKey = "Settings_ModelUnitSettings_FeatureName",
    DescriptionKey = "Settings_ModelUnitSettings_FeatureDescription",
    Icon = "📐",
    PreferencesPage = "Units",
    PreferencesPageOrder = 0,
    AllowRestoreDefaults = true)]
[AppSettingSection("ModelValues", DisplayName = "Model values")]
public sealed class ModelUnitSettings
{
    [AppSettingValue(
        DisplayNameKey = "Settings_ModelUnitSettings_ModelUnit_DisplayName",
        DescriptionKey = "Settings_ModelUnitSettings_ModelUnit_Description")]
    public ModelUnit ModelUnit { get; set; }
}
