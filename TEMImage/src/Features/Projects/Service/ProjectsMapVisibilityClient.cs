/*
 * Forwards Projects-side map visibility calls to the shared map contract, passing arguments
 * through unchanged except in ReplaceAll, which converts each item into a MapProjectGpsVisibility.
 * The contract's GPS load-state notifications are re-raised with this adapter as sender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Projects.Service;

public sealed class ProjectsMapVisibilityClient : IProjectsMapVisibility
{
    private readonly IMapProjectVisibilityContract _contract;

    public ProjectsMapVisibilityClient(IMapProjectVisibilityContract contract)
    {
        _contract = contract;
        // When nothing subscribes to GpsLoadStateChanged, the null-conditional invoke drops the
        // notification.
        _contract.GpsLoadStateChanged += (_, projectId) => GpsLoadStateChanged?.Invoke(this, projectId);
    }

    public void SetVisibility(
        int projectId, string projectName, CoordinateSource displayMode, bool isVisible)
    {
        _contract.SetVisibility(projectId, projectName, displayMode, isVisible);
    }

    public void SetDisplayMode(int projectId, CoordinateSource displayMode)
    {
        _contract.SetDisplayMode(projectId, displayMode);
    }

    public void ReplaceAll(IReadOnlyList<ProjectMapVisibilityItem> visibleProjects)
    {
        // ToList builds the whole projection before the contract runs, so an empty input sends an
        // empty list.
        _contract.ReplaceAll(
            visibleProjects.Select(p =>
                new MapProjectGpsVisibility(p.ProjectId, p.ProjectName, p.DisplayMode)).ToList());
    }

    public MapProjectGpsLoadState GetGpsLoadState(int projectId) =>
        _contract.GetGpsLoadState(projectId);

    public event EventHandler<int>? GpsLoadStateChanged;
}
