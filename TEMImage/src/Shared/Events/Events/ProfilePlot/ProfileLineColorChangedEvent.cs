namespace TEMImage.Shared.Events.Events.ProfilePlot;

/// <summary>
/// Published when a profile's line color has been changed and persisted.
/// Subscribed by MapView.axaml.cs.
/// </summary>
public sealed class ProfileLineColorChangedEvent(
    long profileId,
    string profileName,
    int colorArgb) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Profile ID whose line color changed.</summary>
    public long ProfileId { get; } = profileId;

    /// <summary>Profile name for downstream tree/map updates.</summary>
    public string ProfileName { get; } = profileName;

    /// <summary>New line color in packed 0xAARRGGBB format.</summary>
    public int ColorArgb { get; } = colorArgb;
}
