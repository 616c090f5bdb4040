namespace TEMImage.Shared.Events.Events.Map;

/// <summary>
/// Published when the user finishes drawing a project line on the map.
/// Carries the target project, the drawn polyline and the search radius
/// used to find stations along the line.
/// </summary>
public sealed class DrawnLineCompletedEvent(
    int projectUid,
    IReadOnlyList<(double X, double Y)> utmPolyline,
    double searchRadiusMeters) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Target project UID.</summary>
    public int ProjectUid { get; } = projectUid;

    /// <summary>Drawn-line polyline in UTM metre space.</summary>
    public IReadOnlyList<(double X, double Y)> UtmPolyline { get; } = utmPolyline;

    /// <summary>Search radius in metres.</summary>
    public double SearchRadiusMeters { get; } = searchRadiusMeters;
}
