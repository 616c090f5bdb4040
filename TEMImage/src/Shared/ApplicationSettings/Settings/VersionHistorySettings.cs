/*
 * Stores the newest version string for the VersionHistory feature, flagged to stay out of
 * preferences.
 */
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Shared.ApplicationSettings.Settings;

[AppSettingsFeature(FeatureName = "VersionHistory", ExcludeFromPreferences = true)]
public class VersionHistorySettings
{
    public string NewestVersion { get; set; }
}
