namespace TEMImage.Shared.Events.Events.ProfilePlot;

/// <summary>
/// Published when a profile's map polyline visibility has been changed.
/// Subscribed by MapView.axaml.cs and other subscribers that need visibility-specific update behavior.
/// </summary>
public sealed class ProfileMapVisibilityChangedEvent(
    long profileId,
    string profileName,
    bool isVisible,
    bool zoomToLine = false) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Profile ID whose visibility changed.</summary>
    public long ProfileId { get; } = profileId;

    /// <summary>Profile name for tree display updates.</summary>
    public string ProfileName { get; } = profileName;

    /// <summary>New visibility state.</summary>
    public bool IsVisible { get; } = isVisible;

    /// <summary>True when visibility was toggled via the show-all checkbox and the map should zoom to show all lines.</summary>
    public bool ZoomToLine { get; } = zoomToLine;
}
