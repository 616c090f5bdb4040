using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.ValueObjects;

namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

/// <summary>
/// Read/write use case powering cross-session persistence of the
/// Project-List tree order.
/// The presenter calls <see cref="SaveProjectOrderAsync"/> or
/// <see cref="SaveLineOrderAsync"/> from its drag-and-drop reorder handlers
/// and calls <see cref="SaveBasemapOrderAsync"/> when the user
/// re-orders basemap nodes via drag/drop.
/// </summary>
public interface IReorderListItemsUseCase
{
    /// <summary>
    /// Each list goes top to bottom; earlier ids are shown higher in the tree.
    /// </summary>
    Task SaveProjectOrderAsync(IReadOnlyList<int> projectIdsTopDown, CancellationToken ct = default);

    /// <summary>
    /// Line order is kept per project.
    /// </summary>
    Task SaveLineOrderAsync(long projectId, IReadOnlyList<long> lineIdsTopDown, CancellationToken ct = default);

    /// <summary>
    /// Model nodes are keyed by inversion run id.
    /// </summary>
    Task SaveModelNodeOrderAsync(IReadOnlyList<long> inversionRunIdsTopDown, CancellationToken ct = default);

    /// <summary>
    /// Grid set order is kept separately under each model node.
    /// </summary>
    Task SaveGridSetOrderAsync(long inversionRunId, IReadOnlyList<long> gridSetIdsTopDown, CancellationToken ct = default);

    /// <summary>
    /// The same order is also used for the bar plot X axis.
    /// </summary>
    Task SaveProfileOrderAsync(IReadOnlyList<long> profileIdsTopDown, CancellationToken ct = default);

    /// <summary>
    /// Saved basemap order is read back with LoadBasemapOrderAsync.
    /// </summary>
    Task SaveBasemapOrderAsync(IReadOnlyList<BasemapOrderEntry> entries, CancellationToken ct = default);

    /// <summary>Loads the saved basemap order for the project list tree.</summary>
    Task<IReadOnlyList<BasemapOrderEntry>> LoadBasemapOrderAsync(CancellationToken ct = default);
}
