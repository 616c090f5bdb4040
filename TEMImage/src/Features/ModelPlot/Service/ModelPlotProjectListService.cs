/*
 * Adapts the shared project list contract to the model plot feature by mapping each project to a
 * ProjectListItem of its Id and Name, both for a one-time fetch and for change notifications.
 */
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.Projects;
using TEMImage.Shared.Types;

namespace TEMImage.Features.ModelPlot.Service;

public class ModelPlotProjectListService : IModelPlotProjectListService
{
    private readonly IProjectListContract _projectListContract;

    public ModelPlotProjectListService(IProjectListContract projectListContract)
    {
        _projectListContract = projectListContract;
    }

    public async Task<IReadOnlyList<ProjectListItem>> GetAllProjectsAsync()
    {
        var projects = await _projectListContract.GetAllProjectsAsync();
        return projects.Select(p => new ProjectListItem(p.Id, p.Name)).ToList();
    }

    public IDisposable SubscribeToProjectListChanges(Action<IReadOnlyList<ProjectListItem>> handler)
    {
        // A null handler throws here, before any subscription is made with the contract; the
        // returned IDisposable is the one the contract gives back.
        ArgumentNullException.ThrowIfNull(handler);
        return _projectListContract.SubscribeToProjectListChanges(projects =>
            handler(projects.Select(p => new ProjectListItem(p.Id, p.Name)).ToList()));
    }
}
