/*
 * Controls which projects show on the map and with which CoordinateSource. It reports each
 * project's GPS load state and raises an event carrying an int when that state changes.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.Projects.Domain.Interfaces;

public interface IProjectsMapVisibility
{
    void SetVisibility(int projectId, string projectName, CoordinateSource displayMode, bool isVisible);
    void SetDisplayMode(int projectId, CoordinateSource displayMode);
    void ReplaceAll(IReadOnlyList<ProjectMapVisibilityItem> visibleProjects);
    MapProjectGpsLoadState GetGpsLoadState(int projectId);
    event EventHandler<int>? GpsLoadStateChanged;
}
