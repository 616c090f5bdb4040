/*
 * Holds the ruler distance unit, placed on the "Units" preferences page at order 1, after
 * ModelUnitSettings at order 0.
 */
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Shared.UI.Settings;

[AppSettingsFeature(
    FeatureName = "Map",
    Description = "General map preferences",
    Icon = "🗺\uFE0F",
    PreferencesPage = "Units",
    PreferencesPageOrder = 1,
    AllowRestoreDefaults = true)]
[AppSettingSection("Map", DisplayNameKey = "Settings_MapPreferencesSettings_FeatureName")]
public class MapPreferencesSettings
{
    [AppSettingValue(
        DisplayName = "Ruler distance units",
        Description = "Select how ruler distances are displayed")]
    public RulerDistanceUnit RulerDistanceUnit { get; set; }
}
