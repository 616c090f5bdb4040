/*
 * Groups the theme preference with two nested settings objects, the marker and line colour
 * defaults and the live GPS cursor look, under one feature that allows restoring defaults. Clone
 * gives the copy its own nested objects, so editing a copy never changes the settings it came
 * from.
 */
using System;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Shared.UI.Settings;

[AppSettingsFeature(
    FeatureName = "Appearance",
    Description = "Theme and visual preferences",
    Icon = "🎨",
    AllowRestoreDefaults = true)]
public class AppearanceSettings : ICloneable
{
    [AppSettingValue(
        DisplayName = "Theme",
        Description = "Use the device setting (default), or force Light/Dark mode")]
    public ThemePreference Theme { get; set; }

    [AppSettingsCategory(
        CategoryNameKey = "AppearanceSettings_Defaults_CategoryName",
        DescriptionKey = "AppearanceSettings_Defaults_CategoryDescription")]
    public MarkerAndLineDefaultsSettings Defaults { get; set; } = new();

    [AppSettingsCategory(
        CategoryNameKey = "LiveGpsCursorAppearance_CategoryName",
        DescriptionKey = "LiveGpsCursorAppearance_CategoryDescription")]
    public LiveGpsCursorAppearanceSettings LiveGpsCursor { get; set; } = new();

    /// <summary>
    /// Theme is assigned as is, while each nested object is copied through its own Clone. Both
    /// nested properties must be non-null when this runs.
    /// </summary>
    public object Clone() => new AppearanceSettings
    {
        Theme = Theme,
        Defaults = (MarkerAndLineDefaultsSettings)Defaults.Clone(),
        LiveGpsCursor = (LiveGpsCursorAppearanceSettings)LiveGpsCursor.Clone(),
    };
}
