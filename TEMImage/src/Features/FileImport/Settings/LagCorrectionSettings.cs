/*
 * Declares the developer lag correction settings, read through ILagCorrectionSettings, with
 * descriptions and bounds supplied by attributes.
 */
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.FileImport.Settings;

[AppSettingsFeature(
    FeatureName = "Lag correction",
    Description = "Settings used when calculating the correct position of reciever coil, applicable for tTEM",
    DeveloperSetting = true)]
public class LagCorrectionSettings : ILagCorrectionSettings
{

    /// <summary>
    /// Has no initializer, so the margin starts at zero meters.
    /// </summary>
    [AppSettingValue(
        Description = "A correction in meters to configure extra margin on the burn in distance."
    )]
    public double CorrectionMarginInMeters { get; set; }

    [AppSettingValue(
        Description = "Speed needed before we assume instrument is moving, if below this we set the segment distance to 0"
    )]
    public double HoldSpeed { get; set; } = 0.4;

    /// <summary>
    /// The default of 30 lies inside the declared bounds of 10 to 60. The other two values declare
    /// no bounds.
    /// </summary>
    [AppSettingValue(
        Description = "The maximum gap there can be between two point before we will no longer try to interpolate between them",
        Minimum = 10,
        Maximum = 60)]
    public double MaxInterpolationGap { get; set; } = 30;
}
