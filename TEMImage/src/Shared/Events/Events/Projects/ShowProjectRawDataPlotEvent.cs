namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>
/// Published when the user requests the project raw data plot tab from the project context menu.
/// Subscribed by BottomDockLayoutService to request the project-level stack data plot tab.
/// </summary>
public sealed class ShowProjectRawDataPlotEvent(int projectUid) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>Project UID whose raw-data plot to show.</summary>
    public int ProjectUid { get; } = projectUid;
}
