/*
 * Declares the developer-only settings group for the online elevation service; its one value is
 * the lookup address, and the attributes give the names and descriptions shown in settings.
 */
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.DigitalElevationModel.Settings;

[AppSettingsFeature(FeatureName = "Online elevation", Description = "The online elevation service", DeveloperSetting = true)]
public class OnlineElevationSettings
{
    /// <summary>The Open-Elevation lookup address that positions are posted to.</summary>
    [AppSettingValue(DisplayName = "Open-Elevation address", Description = "The lookup address of the Open-Elevation service")]
    public string OpenElevationAddress { get; set; } = "https://api.open-elevation.com/api/v1/lookup";
}
