/*
 * Supplies the project list to the Data Plot feature from the shared project list contract. Each
 * entry is converted to a ProjectListItem holding its id and name, both on a one-off fetch and on
 * every change notification.
 */
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.Projects;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Service;

public class DataPlotProjectListService : IDataPlotProjectListService
{
    private readonly IProjectListContract _projectListContract;

    public DataPlotProjectListService(IProjectListContract projectListContract)
    {
        _projectListContract = projectListContract;
    }

    public async Task<IReadOnlyList<ProjectListItem>> GetAllProjectsAsync()
    {
        var list = await _projectListContract.GetAllProjectsAsync();
        return list.Select(p => new ProjectListItem(p.Id, p.Name)).ToList();
    }

    public IDisposable SubscribeToProjectListChanges(Action<IReadOnlyList<ProjectListItem>> handler)
    {
        // The null check runs before subscribing, and the subscription returned by the contract is
        // handed back unchanged.
        ArgumentNullException.ThrowIfNull(handler);
        return _projectListContract.SubscribeToProjectListChanges(
            projects => handler(projects.Select(p => new ProjectListItem(p.Id, p.Name)).ToList()));
    }
}
