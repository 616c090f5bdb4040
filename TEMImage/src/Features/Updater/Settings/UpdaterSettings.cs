/*
 * Declares the updater's settings and registers them with the application settings system through
 * attributes. The class itself, the package ID bypass and the channel are marked as developer
 * settings.
 */
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.Updater.Settings;

[AppSettingsFeature(FeatureName = "Updater", Description = "Settings for the application updater", DeveloperSetting = true)]
public class UpdaterSettings
{
    public const string DefaultUpdateFetchDomain = "https://updates.example/software/";

    [AppSettingValue(DisplayName = "Bypass package ID validation",
        Description = "Allow updates whose package ID differs from the selected update source.",
        DeveloperSetting = true)]
    public bool BypassPackageIdValidation { get; set; } = false;

    /// <summary>
    /// Starts at DefaultUpdateFetchDomain; the constant is public, so the same default can be
    /// referenced outside this class.
    /// </summary>
    [AppSettingValue(DisplayName = "Update fetch domain", Description = "The domain or local path to fetch updates from" )]
    public string UpdateFetchDomain { get; set; } = DefaultUpdateFetchDomain;


    [AppSettingValue(DisplayName = "channel", Description = "The channel to fetch updates from" ,DeveloperSetting = true)]
    public string Channel { get; set; } = string.Empty;
}
