/*
 * Forwards a request to show the mean resistivity maps progress dialog for an inversion run, with
 * an optional grid set id, to the shared contract and returns its boolean result.
 */
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.MeanResistivityMaps;

namespace TEMImage.Features.Projects.Service;

public sealed class MeanResistivityMapsProgressDialogPortAdapter(
    IMeanResistivityMapsProgressDialogContract contract) : IMeanResistivityMapsProgressDialogPort
{
    public Task<bool> ShowProgressDialogAsync(long inversionRunId, long? gridSetId = null, CancellationToken ct = default)
        => contract.ShowProgressDialogAsync(inversionRunId, gridSetId, ct);
}
