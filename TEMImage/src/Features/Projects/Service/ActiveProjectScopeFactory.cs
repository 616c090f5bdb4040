/*
 * Builds an active-project service for one scoped event bus, passing it the shared authority's
 * current project id and generation so the scope begins from the shared selection.
 */
using TEMImage.Shared.Contracts.Projects;
using TEMImage.Shared.Events.Interfaces;

namespace TEMImage.Features.Projects.Service;

public sealed class ActiveProjectScopeFactory : IActiveProjectScopeFactory
{
    private readonly IActiveProjectService _authority;

    public ActiveProjectScopeFactory(IActiveProjectService authority)
    {
        _authority = authority;
    }

    public IActiveProjectService CreateScope(IEventSystem scopedBus)
    {
        return new ScopedActiveProjectService(scopedBus, _authority.CurrentProjectId, _authority.CurrentGeneration);
    }
}
