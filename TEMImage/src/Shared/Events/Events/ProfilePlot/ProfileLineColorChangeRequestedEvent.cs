namespace TEMImage.Shared.Events.Events.ProfilePlot;

/// <summary>
/// Published when the user requests to change a profile's line color.
/// Carries profile identification so downstream handlers can locate and modify the profile.
/// Subscribed by MapView.axaml.cs.
/// </summary>
public sealed class ProfileLineColorChangeRequestedEvent(
    long profileId,
    string profileName) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Profile ID whose color to change.</summary>
    public long ProfileId { get; } = profileId;

    /// <summary>Profile name for tree display updates.</summary>
    public string ProfileName { get; } = profileName;
}
