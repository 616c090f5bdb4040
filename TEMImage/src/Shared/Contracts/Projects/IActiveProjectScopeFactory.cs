/*
 * Builds an active-project service bound to a given scoped event bus.
 */
using TEMImage.Shared.Events.Interfaces;

namespace TEMImage.Shared.Contracts.Projects;

public interface IActiveProjectScopeFactory
{
    IActiveProjectService CreateScope(IEventSystem scopedBus);
}
