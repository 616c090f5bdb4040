/*
 * Loads the results of an inversion run, given project, run id, name and start time. The outcome
 * is returned as an Error value.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

public interface ILoadInversionResultsUseCase
{
    Task<Error> TryLoadInversionResultsAsync(long projectId,
        long inversionRunId,
        string inversionName,
        DateTime startTime,
        CancellationToken ct = default);
}
