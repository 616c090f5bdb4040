/*
 * Turns the projects returned by the injected project list contract into selection items that
 * carry only each project's id and name.
 */
using TEMImage.Shared.Contracts.Projects;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.UI;

namespace TEMImage.Shared.Services.ProjectSelection;

public sealed class ProjectSelectionService : IProjectSelectionService
{
    private readonly IProjectListContract _projectListContract;

    public ProjectSelectionService(IProjectListContract projectListContract)
    {
        _projectListContract = projectListContract;
    }

    public async Task<IReadOnlyList<ProjectSelectionItem>> GetAllProjectsAsync()
    {
        var projects = await _projectListContract.GetAllProjectsAsync();
        // A null or empty result from the contract gives an empty array rather than null, so
        // callers can always enumerate it.
        if (projects is null || projects.Count == 0)
        {
            return Array.Empty<ProjectSelectionItem>();
        }

        return projects
            .Select(p => new ProjectSelectionItem
            {
                ProjectId = p.Id,
                ProjectName = p.Name
            })
            .ToList();
    }
}
