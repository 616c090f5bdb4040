/*
 * Holds the developer-only import setting, read through IImportSettings and described by
 * attributes for the application settings system.
 */
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.FileImport.Settings;

[AppSettingsFeature(
    FeatureName = "Import settings",
    Description = "Settings used when importing projects and files",
    DeveloperSetting = true)]
public class ImportSettings : IImportSettings
{
    /// <summary>
    /// Defaults to 0.03 A when no other value has been set.
    /// </summary>
    [AppSettingValue(
        Description = "Minimum current in Amps(A) for the datastack to not be considered noise"
    )]
    public double MinimumCurrentThreshold { get; set; } = 0.03;
}
