/*
 * Holds the selected project id and a generation counter, and replays the current selection onto a
 * given scoped event bus.
 */
using TEMImage.Shared.Events.Interfaces;

namespace TEMImage.Shared.Contracts.Projects;

public interface IActiveProjectService
{
    int CurrentProjectId { get; }
    long CurrentGeneration { get; }
    void Select(int projectId);
    void Clear();
    void ReplayCurrentSelection(IEventSystem scopedBus);
}
