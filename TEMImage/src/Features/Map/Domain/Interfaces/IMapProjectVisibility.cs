using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Map.Domain.Interfaces;

/// <summary>
/// The set of projects the host wants the map to render.
/// </summary>
public interface IMapProjectVisibility
{
    /// <summary>True after at least one desired-set arrival has been processed. Drives "no project loaded" empty state.</summary>
    bool IsPopulated { get; }

    /// <summary>Generation counter of the desired project set.</summary>
    long CurrentGeneration { get; }

    /// <summary>Projects the host wants to render. Empty when nothing is selected.</summary>
    IReadOnlyList<MapVisibleProject> VisibleProjects { get; }

    /// <summary>Raised when <see cref="VisibleProjects"/> or <see cref="IsPopulated"/> changes. Marshalled to the UI thread.</summary>
    event EventHandler? DesiredStateChanged;

    /// <summary>
    /// Host-side report of per-project GPS / line loading state, folded into
    /// <see cref="ProjectMapCustomization.ProjectLoadState"/> with the file-verification step.
    /// <see cref="MapProjectGpsLoadState.Loaded"/> promotes a verified project to
    /// <see cref="MapProjectLoadState.Loaded"/>; a non-Loaded state demotes a
    /// <see cref="MapProjectLoadState.Loaded"/> project back to Pending. Dedupes identical states.
    /// </summary>
    void ReportGpsLoadState(int projectId, MapProjectGpsLoadState state);
}
