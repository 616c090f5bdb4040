using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.ValueObjects;

namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Projects-owned read-side port for the Project-List tab's model-node branch.
/// Exposes the model-node roots together with the inversion runs nested under
/// each root, and relays change notifications so the tab rebuilds itself when
/// a new inversion completes.
/// </summary>
public interface IProjectModelNodeData
{
    /// <summary>
    /// Read-only view used to populate the model-node group and their
    /// nested inversions.
    /// </summary>
    Task<IReadOnlyList<InversionRunSummary>> GetAllAsync(CancellationToken ct = default);

    /// <summary>Number of models for the given inversion run.</summary>
    Task<int> GetModelCountAsync(long inversionRunId, CancellationToken ct = default);

    /// <summary>
    /// Renames a model node (inversion session). Returns true when a row was updated.
    /// </summary>
    Task<bool> RenameAsync(long inversionRunId, string newName, CancellationToken ct = default);

    /// <summary>
    /// Emits a zero-arg signal whenever the underlying data changes.
    /// Consumers should re-call <see cref="GetAllAsync"/> in response.
    /// </summary>
    IDisposable SubscribeToChanges(Action handler);
}
