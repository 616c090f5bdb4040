/*
 * Wraps the delete-run use case behind the shared delete contract and turns its outcome into a
 * Result<bool>. A true result gives Success(true) and a false result gives a generic failure. An
 * exception is logged with the run id and returned as a failure carrying its message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Service;

public sealed class DeleteInversionProviderService : IDeleteInversionContract
{
    private readonly IDeleteInversionRunUseCase _deleteInversionRun;
    private readonly ILogger<DeleteInversionProviderService> _logger;

    public DeleteInversionProviderService(
        IDeleteInversionRunUseCase deleteInversionRun,
        ILogger<DeleteInversionProviderService> logger
    )
    {
        _deleteInversionRun = deleteInversionRun;
        _logger = logger;
    }

    public async Task<Result<bool>> DeleteInversionRunAsync(
        long inversionRunId,
        CancellationToken ct = default
    )
    {
        // The catch takes every exception, including one raised by cancelling ct, so callers never
        // see a throw. They receive a Failure whose text includes the exception message.
        try
        {
            bool success = await _deleteInversionRun.ExecuteAsync(inversionRunId, ct).ConfigureAwait(false);

            return success
                ? Result<bool>.Success(true)
                : Result<bool>.Failure("Failed to delete inversion run.");
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to delete inversion run {InversionRunId}",
                inversionRunId
            );

            return Result<bool>.Failure("Failed to delete inversion run: " + ex.Message);
        }
    }
}
