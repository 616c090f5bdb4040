/*
 * Deletes inversion runs through the inversion job manager port and logs what it reports as
 * deleted. An empty input list returns an empty list without calling the port. On any exception
 * the failure is logged with the requested ids and an empty list is returned, so an empty result
 * means either nothing was deleted or the call failed.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Projects.Domain.UseCases.Implementations;

public sealed class DeleteModelNodesUseCase : IDeleteModelNodesUseCase
{
    private readonly IInversionJobManagerPort _inversionJobManager;
    private readonly ILogger<DeleteModelNodesUseCase> _logger;

    public DeleteModelNodesUseCase(
        IInversionJobManagerPort inversionJobManager,
        ILogger<DeleteModelNodesUseCase> logger)
    {
        _inversionJobManager = inversionJobManager;
        _logger = logger;
    }

    public async Task<IReadOnlyList<long>> ExecuteAsync(
        IReadOnlyList<long> inversionRunIds,
        CancellationToken ct = default)
    {
        if (inversionRunIds.Count is 0)
            return [];

        try
        {
            // The port's returned ids, not the input list, are logged and passed back to the
            // caller.
            IReadOnlyList<long> deletedIds = await _inversionJobManager.DeleteInversionRunsAsync(inversionRunIds, ct);
            _logger.LogInformation(
                "Deleted {Count} model nodes: {InversionRunIds}",
                deletedIds.Count,
                string.Join(", ", deletedIds));
            return deletedIds;
        }
        catch (Exception ex)
        {
            // Cancellation through ct is caught here too, so it also ends as an empty list rather
            // than a thrown exception.
            _logger.LogError(ex,
                "Failed to delete inversion runs {InversionRunIds}",
                string.Join(", ", inversionRunIds));
            return [];
        }
    }
}
