/*
 * Holds the current project selection and a generation counter, and raises a selection-changed
 * event on the shared bus for each real change. Select and Clear update both values under one lock
 * and increment the generation. ReplayCurrentSelection sends the current state to a given scoped
 * bus.
 */
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.Projects;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Interfaces;

namespace TEMImage.Features.Projects.Service;

public sealed class ActiveProjectService : IActiveProjectService, IActiveProject
{
    private readonly IEventSystem _events;

    public ActiveProjectService(IEventSystem events)
    {
        _events = events;
    }

    // Anyone may Select/Clear, so the fields and both transitions sit behind a lock:
    // the id, the generation, and the event carry one coherent transition.
    private readonly object _gate = new();

    public int CurrentProjectId { get; private set; }

    public long CurrentGeneration { get; private set; }

    public void Select(int projectId)
    {
        // Zero or a negative id means no project, so it is handled as a clear.
        if (projectId <= 0) { Clear(); return; }

        long generation;
        lock (_gate)
        {
            // Selecting the project that is already current does nothing: the generation stays the
            // same and no event is raised.
            if (CurrentProjectId == projectId) { return; }
            CurrentProjectId = projectId;
            generation = ++CurrentGeneration;
        }
        // The event is raised after the lock is released, so handlers never run while holding it.
        // The captured generation identifies which transition this event reports.
        _events.Raise(new ProjectSelectionChangedEvent([projectId], generation));
    }

    public void Clear()
    {
        long generation;
        lock (_gate)
        {
            if (CurrentProjectId == 0) { return; }
            CurrentProjectId = 0;
            generation = ++CurrentGeneration;
        }
        _events.Raise(new ProjectSelectionChangedEvent([], generation));
    }

    public void ReplayCurrentSelection(IEventSystem scopedBus)
    {
        int id;
        long generation;
        lock (_gate)
        {
            id = CurrentProjectId;
            generation = CurrentGeneration;
        }
        // When no project is selected, nothing is replayed.
        if (id > 0)
        {
            scopedBus.Raise(new ProjectSelectionChangedEvent([id], generation));
        }
    }
}
