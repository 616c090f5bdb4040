/*
 * Loads every inversion run through the model-node data contract and projects each one to an
 * option holding its id and name, keeping the order the contract returns.
 */
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;
using TEMImage.Shared.Contracts.LupusInversion;

namespace TEMImage.Features.MeanResistivityMaps.Service;

public sealed class InversionRunOptionsProvider : IInversionRunOptionsProvider
{
    private readonly IModelNodeDataContract _modelNodeDataContract;

    public InversionRunOptionsProvider(IModelNodeDataContract modelNodeDataContract)
    {
        _modelNodeDataContract = modelNodeDataContract;
    }

    public async Task<IReadOnlyList<InversionRunOption>> GetOptionsAsync(CancellationToken ct = default)
    {
        // The cancellation token goes straight to the data contract, and ConfigureAwait(false)
        // lets the projection run without returning to the caller's context.
        var runs = await _modelNodeDataContract.GetAllInversionRunsAsync(ct).ConfigureAwait(false);
        return runs
            .Select(r => new InversionRunOption(r.InversionRunId, r.InversionRunName))
            .ToList();
    }
}
