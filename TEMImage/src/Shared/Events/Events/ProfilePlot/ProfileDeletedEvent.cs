namespace TEMImage.Shared.Events.Events.ProfilePlot;

/// <summary>
/// Published when a profile has been permanently deleted from the database.
/// Contains profile identification and name for downstream tree/map/plot update.
/// </summary>
public sealed class ProfileDeletedEvent(
    long profileId,
    string? profileName = null) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Profile ID that was deleted.</summary>
    public long ProfileId { get; } = profileId;

    /// <summary>Profile name for tree display updates.</summary>
    public string? ProfileName { get; } = profileName;
}
