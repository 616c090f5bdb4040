namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>
/// Published when the user requests to draw a new project line from the context menu.
/// Subscribed by MapView.axaml.cs to enter line-drawing mode on the map.
/// </summary>
public sealed class StartDrawingLineRequestedEvent(int projectUid, double searchRadiusMeters) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Project UID for which to draw a new line.</summary>
    public int ProjectUid { get; } = projectUid;

    /// <summary>Search radius in metres to snap stations to the drawn line.</summary>
    public double SearchRadiusMeters { get; } = searchRadiusMeters;
}
