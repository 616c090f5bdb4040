using System;
using TEMImage.Shared.Contracts.Projects;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Projects.Service;

/// <summary>
/// Per-tab active project service. One instance is intended per scope,
/// alongside its own <see cref="IEventSystem"/> bus.
/// </summary>
public sealed class ScopedActiveProjectService : IActiveProjectService
{
    /// <summary>
    /// Each instance publishes only to its own tab's bus, so a selection in one tab never reaches
    /// another.
    /// </summary>
    private readonly IEventSystem _scopedEvents;
    /// <summary>
    /// Guards the id and generation together, so every generation number matches exactly one
    /// selection state.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Initializes a new instance of the <see cref="ScopedActiveProjectService"/> class.</summary>
    /// <param name="scopedEvents">
    /// The per-tab <see cref="IEventSystem"/> that receives <see cref="ProjectSelectionChangedEvent"/> publications.
    /// </param>
    /// <param name="seedProjectId">
    /// Optional starting project (0 = none).
    /// </param>
    /// <param name="seedGeneration">
    /// Starting value of the generation counter.
    /// </param>
    public ScopedActiveProjectService(IEventSystem scopedEvents, int seedProjectId, long seedGeneration)
    {
        _scopedEvents = scopedEvents;
        // Negative seeds collapse to 0, keeping the rule that 0 is the only "none" value.
        CurrentProjectId = seedProjectId > 0 ? seedProjectId : 0;
        CurrentGeneration = seedGeneration;
    }

    /// <summary>Gets the currently selected project identifier, or 0 when none is active.</summary>
    public int CurrentProjectId { get; private set; }

    /// <summary>Gets the monotonically increasing generation counter incremented on every selection change.</summary>
    public long CurrentGeneration { get; private set; }

    /// <summary>
    /// Promotes the specified project to the active selection and publishes a
    /// <see cref="ProjectSelectionChangedEvent"/> onto the per-tab event bus. No event is
    /// raised when <paramref name="projectId"/> equals the current value, so duplicate
    /// notifications are suppressed. Passing a value ≤ 0 delegates to <see cref="Clear"/>.
    /// </summary>
    /// <param name="projectId">Project identifier of the newly selected project.</param>
    public void Select(int projectId)
    {
        // Any non-positive id means "no selection". Handing it to Clear keeps the "none" path in
        // one place.
        if (projectId <= 0)
        {
            Clear();
            return;
        }

        long newGeneration;
        lock (_gate)
        {
            // Reselecting the current project leaves the generation unchanged, so listeners see no
            // spurious change.
            if (CurrentProjectId == projectId)
            {
                return;
            }

            CurrentProjectId = projectId;
            // Copied while locked so the event carries the generation of this exact change, even
            // if another thread selects right after.
            newGeneration = ++CurrentGeneration;
        }

        // Raised outside the lock so handlers that call back into this service cannot deadlock.
        // Events from racing threads may therefore arrive out of order; compare generations to
        // keep the latest.
        _scopedEvents.Raise(new ProjectSelectionChangedEvent([projectId], newGeneration));
    }

    /// <summary>
    /// Clears the selection and publishes a <see cref="ProjectSelectionChangedEvent"/>
    /// with an empty payload onto the per-tab event bus. No event is raised
    /// when the selection is already empty.
    /// </summary>
    public void Clear()
    {
        long newGeneration;
        lock (_gate)
        {
            if (CurrentProjectId == 0)
            {
                return;
            }

            CurrentProjectId = 0;
            newGeneration = ++CurrentGeneration;
        }

        // The empty array stands for an empty Optional payload, meaning "no project".
        _scopedEvents.Raise(new ProjectSelectionChangedEvent(Array.Empty<int>(), newGeneration));
    }

    /// <summary>
    /// Replays the current selection onto <paramref name="scopedBus"/> as a
    /// <see cref="ProjectSelectionChangedEvent"/>. No-op when nothing is selected.
    /// </summary>
    /// <param name="scopedBus">
    /// The per-tab event bus receiving the replayed event.
    /// </param>
    public void ReplayCurrentSelection(IEventSystem scopedBus)
    {
        // Both values are read under one lock so the replayed id and generation belong to the same
        // selection.
        int id;
        long gen;
        lock (_gate)
        {
            id = CurrentProjectId;
            gen = CurrentGeneration;
        }

        // Nothing is replayed for an empty selection, so a new bus only ever receives a positive
        // id this way.
        if (id > 0)
        {
            scopedBus.Raise(new ProjectSelectionChangedEvent([id], gen));
        }
    }
}
