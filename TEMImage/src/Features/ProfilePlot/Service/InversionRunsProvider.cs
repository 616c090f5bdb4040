using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Features.ProfilePlot.Domain.ValueObjects;
using TEMImage.Shared.Contracts.LupusInversion;

namespace TEMImage.Features.ProfilePlot.Service;

/// <summary>
/// Adapts the lupus-inversion <c>IModelNodeDataContract</c> (whose DTO lives in the shared
/// contracts assembly) into the profile feature's own <see cref="InversionRunInfo"/> value object.
/// </summary>
public sealed class InversionRunsProvider : IInversionRunsProvider
{
    private readonly IModelNodeDataContract _modelNodeDataContract;

    public InversionRunsProvider(IModelNodeDataContract modelNodeDataContract)
    {
        _modelNodeDataContract = modelNodeDataContract;
    }

    /// <summary>
    /// Result order follows the contract's order; an empty run list yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<InversionRunInfo>> GetAllAsync(CancellationToken ct = default)
    {
        var runs = await _modelNodeDataContract.GetAllInversionRunsAsync(ct).ConfigureAwait(false);
        // Copies only the id and name, so callers in this feature never depend on the shared DTO
        // type.
        return runs
            .Select(r => new InversionRunInfo(r.InversionRunId, r.InversionRunName))
            .ToList();
    }
}
