namespace TEMImage.Shared.Events.Events.ProfilePlot;

/// <summary>
/// Published when user requests to close a profile's plots (data and preview).
/// Contains profile identification and name for confirmation dialog.
/// </summary>
public sealed class ProfileCloseRequestedEvent(
    long profileId,
    string profileName) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Profile ID to close.</summary>
    public long ProfileId { get; } = profileId;

    /// <summary>Profile name for confirmation dialog.</summary>
    public string ProfileName { get; } = profileName;
}
