/*
 * Passes both operations straight through to the injected use case; it adds nothing beyond fixing
 * one argument of ReprocessAsync.
 */
using TEMImage.Features.Reprocessing.Domain.UseCases.Interfaces;
using TEMImage.Shared.Contracts.Reprocessing;
using TEMImage.Shared.Processing;

namespace TEMImage.Features.Reprocessing.Service;

/// <summary>
/// Thin adapter exposing the reprocess/restack use cases across the feature
/// boundary.
/// </summary>
public sealed class ReprocessProjectContractAdapter : IReprocessProjectContract
{
    private readonly IReprocessProjectUseCase _useCase;

    public ReprocessProjectContractAdapter(IReprocessProjectUseCase useCase)
    {
        _useCase = useCase;
    }

    /// <summary>
    /// The use case's third argument is always null here, so callers of this contract have no way
    /// to supply it.
    /// </summary>
    public Task ReprocessAsync(long projectId, ProcessingSettings settings, CancellationToken ct = default)
        => _useCase.ReprocessAsync(projectId, settings, null, ct);

    public Task RestackAfterLineAssignmentAsync(
        long projectId,
        ProcessingSettings fallbackSettings,
        CancellationToken ct = default)
        => _useCase.RestackAfterLineAssignmentAsync(projectId, fallbackSettings, ct);
}
