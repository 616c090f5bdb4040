using System.Collections.Generic;
using TEMImage.Features.Projects.Domain.ValueObjects;

namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Persistence port for the user-chosen top-to-bottom order of items in each
/// Project-List's control tree: DB projects, lines per project, model nodes,
/// grid sets per model node, profiles and basemaps.
/// <para>
/// The "top-to-bottom" terminology matches the on-screen tree: earlier items
/// are rendered higher up.
/// </para>
/// </summary>
public interface IListOrderRepository
{
    /// <summary>
    /// Persists the relative top-to-bottom order of projects in the Project-List.
    /// </summary>
    Task SaveProjectOrderAsync(IReadOnlyList<int> projectIdsTopDown, CancellationToken ct = default);

    /// <summary>
    /// Persists the relative top-to-bottom order of lines assigned inside
    /// a single DB project.
    /// </summary>
    Task SaveLineOrderAsync(long projectId, IReadOnlyList<long> lineIdsTopDown, CancellationToken ct = default);

    /// <summary>
    /// Persists the relative top-to-bottom order of model-node roots in the
    /// Project-List, keyed by inversion run id.
    /// </summary>
    Task SaveModelNodeOrderAsync(IReadOnlyList<long> inversionRunIdsTopDown, CancellationToken ct = default);

    /// <summary>
    /// Persists the relative top-to-bottom order of grid sets under a single
    /// model-node root.
    /// </summary>
    Task SaveGridSetOrderAsync(long inversionRunId, IReadOnlyList<long> gridSetIdsTopDown, CancellationToken ct = default);

    /// <summary>
    /// Persists the relative order of profiles displayed in the Profiles folder
    /// nodes and in the bar plot X axis.
    /// </summary>
    Task SaveProfileOrderAsync(IReadOnlyList<long> profileIdsTopDown, CancellationToken ct = default);

    /// <summary>
    /// Persists the relative top-to-bottom order of basemaps in the Project-List.
    /// </summary>
    Task SaveBasemapOrderAsync(IReadOnlyList<BasemapOrderEntry> entries, CancellationToken ct = default);

    /// <summary>
    /// Loads the saved basemap order for the project list tree.
    /// </summary>
    Task<IReadOnlyList<BasemapOrderEntry>> LoadBasemapOrderAsync(CancellationToken ct = default);
}
