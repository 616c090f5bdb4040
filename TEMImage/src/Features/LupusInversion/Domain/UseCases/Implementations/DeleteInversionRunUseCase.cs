/*
 * Deletes an inversion run through the repository and reports the outcome as a boolean, logging a
 * failure instead of throwing it.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations
{
    /// <summary>
    /// Use case implementation for deleting inversion runs and all associated results
    /// </summary>
    public class DeleteInversionRunUseCase : IDeleteInversionRunUseCase
    {
        private ILupusInversionRepository _repository;
        private ILogger<DeleteInversionRunUseCase> _logger;

        public DeleteInversionRunUseCase(ILupusInversionRepository repository, ILogger<DeleteInversionRunUseCase> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// Any exception from the repository, cancellation included, is logged and turned into
        /// false, so callers must check the result to learn whether the deletion happened.
        /// </summary>
        public async Task<bool> ExecuteAsync(long inversionRunId, CancellationToken ct = default)
        {
            try
            {
                await _repository.DeleteInversionRunAsync(inversionRunId, ct);
                _logger.LogInformation("Successfully deleted inversion run {InversionRunId}", inversionRunId);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete inversion run {InversionRunId}", inversionRunId);
                return false;
            }
        }
    }
}
