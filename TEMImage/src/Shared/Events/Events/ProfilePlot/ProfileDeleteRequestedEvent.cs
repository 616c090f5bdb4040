namespace TEMImage.Shared.Events.Events.ProfilePlot;

/// <summary>
/// Published when the user confirms deletion of a profile from the tree.
/// Subscribers: MapViewModel (executes persistence delete).
/// </summary>
public sealed class ProfileDeleteRequestedEvent(
    long profileId,
    string profileName) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Profile ID to delete.</summary>
    public long ProfileId { get; } = profileId;

    /// <summary>Profile name for downstream tree/map removal.</summary>
    public string ProfileName { get; } = profileName;
}
