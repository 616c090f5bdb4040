namespace TEMImage.Shared.Events.Events.ProfilePlot;

/// <summary>
/// Published when user requests to open a profile's plots.
/// Contains profile identification for the plot service to construct plots.
/// </summary>
public sealed class ProfileOpenRequestedEvent(
    long profileId,
    string profileName) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Profile ID to open.</summary>
    public long ProfileId { get; } = profileId;

    /// <summary>Profile name for plot titles and logging.</summary>
    public string ProfileName { get; } = profileName;
}
