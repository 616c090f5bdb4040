/*
 * Declares the single language choice offered among the application settings; the feature and
 * value attributes supply its name, description and icon.
 */
using TEMImage.Lang;
using TEMImage.Shared.ApplicationSettings.Attributes;
using TEMImage.Shared.ApplicationSettings.Interfaces;

namespace TEMImage.Shared.Localization.Settings;

[AppSettingsFeature(FeatureName = "Language", Description = "Language and localization preferences", Icon = "🌐")]
public class LanguageSettings
{
    [AppSettingValue(DisplayName = "Language", Description = "Application display language. Requires restart to take full effect.")]
    public AppLanguage Language { get; set; }
}
