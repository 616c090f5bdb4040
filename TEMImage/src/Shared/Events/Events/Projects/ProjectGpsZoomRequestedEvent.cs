using TEMImage.Shared.Types;

namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>
/// Published when the user requests a GPS zoom on a specific project from the
/// project management tree context menu. Carries the project identity and the
/// display mode so the caller does not need to query project state from the shared project store.
/// 
/// Subscribed by MapView.axaml.cs.
/// </summary>
public sealed class ProjectGpsZoomRequestedEvent(
    int projectId,
    string projectName,
    CoordinateSource displayMode = CoordinateSource.StationStackCoordinates)
    : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>The id of the project to zoom on.</summary>
    public int ProjectId { get; } = projectId;
    /// <summary>The name of the project that was right-clicked.</summary>
    public string ProjectName { get; } = projectName;
    /// <summary>The coordinate mode determining which property to use.</summary>
    public CoordinateSource DisplayMode { get; } = displayMode;
}
