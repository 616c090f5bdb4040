/*
 * Reads and edits inversion run records for the projects feature through the shared model node
 * data contract. GetAllAsync maps each row into an InversionRunSummary. Model counts, renames and
 * change subscriptions are forwarded unchanged, and the disposable from SubscribeToChanges comes
 * from the contract.
 */
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Shared.Database;

namespace TEMImage.Features.Projects.Service;

public sealed class ProjectModelNodeDataClient : IProjectModelNodeData
{
    private readonly IModelNodeDataContract _contract;

    public ProjectModelNodeDataClient(IModelNodeDataContract contract)
    {
        _contract = contract;
    }

    public async Task<IReadOnlyList<InversionRunSummary>> GetAllAsync(CancellationToken ct = default)
    {
        // ConfigureAwait(false) lets the mapping continue without returning to the caller's
        // context, so the list may be built off the UI thread.
        var rows = await _contract.GetAllInversionRunsAsync(ct).ConfigureAwait(false);
        return rows.Select(r => new InversionRunSummary(
            r.InversionRunId,
            r.InversionRunName,
            r.CreatedAt,
            r.HasModels,
            r.SortOrder)).ToList();
    }

    public Task<int> GetModelCountAsync(long inversionRunId, CancellationToken ct = default)
        => _contract.GetModelCountForInversionAsync(inversionRunId, ct);

    public Task<bool> RenameAsync(long inversionRunId, string newName, CancellationToken ct = default)
        => _contract.RenameInversionRunAsync(inversionRunId, newName, ct);

    public IDisposable SubscribeToChanges(Action handler)
        => _contract.SubscribeToInversionRunChanges(handler);
}
