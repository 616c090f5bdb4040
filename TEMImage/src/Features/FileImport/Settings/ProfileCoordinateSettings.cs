/*
 * Declares the developer settings for profile coordinate calculation, read through
 * IProfileCoordinateSettings, with display names and descriptions given by attributes.
 */
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.FileImport.Settings;

[AppSettingsFeature(
    FeatureName = "Profile coordinate",
    Description = "Settings used when calculating the profile coordinates",
    DeveloperSetting = true)]
public class ProfileCoordinateSettings : IProfileCoordinateSettings
{
    /// <summary>
    /// Minimum speed and minimum distance both default to 0.1, in m/s and m as their display names
    /// state.
    /// </summary>
    [AppSettingValue(
        DisplayName = "Minimum speed (m/s)",
        Description = "Minimum speed before the distance is added to the profile coordinate")]
    public double MinimumSpeed { get; set; } = 0.1;

    [AppSettingValue(
        DisplayName = "Minimum distance (m)",
        Description = "Minimum distance before it is added to the profile coordinate")]
    public double MinimumDistance { get; set; } = 0.1;

    /// <summary>
    /// Per its description, a distance above this 2 m default is added even when the speed or
    /// minimum distance check would reject it.
    /// </summary>
    [AppSettingValue(
        DisplayName = "Maximum distance threshold(m)", 
        Description = "The Maximum distance from the last used profile coordinate, if it exceedes this the distance is added regardless of speed/or minimum distance")]
    public double MaxDistanceThreshold { get; set; } = 2;
}
